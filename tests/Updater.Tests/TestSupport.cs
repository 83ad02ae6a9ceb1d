using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;

// The tests share the process's environment (the XDG folders) and Program.License.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Tests
{
    /// <summary>
    /// A temporary home: ApplicationData and LocalApplicationData point into it while it lives.
    /// </summary>
    sealed class TempHome : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
        public string Config => Path.Combine(Root, ".config");
        public string Data => Path.Combine(Root, ".local", "share");
        readonly string m_oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly string m_oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public TempHome()
        {
            Directory.CreateDirectory(Config);
            Directory.CreateDirectory(Data);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        }

        /// <summary>
        /// Where InstallFileEntry stages the files of the running program (here the test host).
        /// </summary>
        public string UpgradeZip => Path.Combine(Data, Path.GetFileNameWithoutExtension(Application.ExecutablePath), "UpgradeZip");

        public string Write(string relativePath, string text)
        {
            return Write(relativePath, Encoding.UTF8.GetBytes(text));
        }

        public string Write(string relativePath, byte[] data)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// Lays out what the installer leaves: the built program in install/ and its folder in
        /// HKCU\Software\Updater\Install_Dir (Mono's registry under HOME).
        /// </summary>
        public string Install()
        {
            string install = Path.Combine(Root, "install");
            Directory.CreateDirectory(install);
            foreach (var f in new[] { "Updater.exe", "Updater.exe.config", "BouncyCastle.Crypto.dll", "ICSharpCode.SharpZipLib.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f), Path.Combine(install, f));
            }
            // the per-user copy that a start runs checks a feed that isn't there
            string config = Path.Combine(install, "Updater.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("127.0.0.1:8734", "127.0.0.1:1"));
            Write(".mono/registry/CurrentUser/software/updater/values.xml",
                "<values>\n<value name=\"Install_Dir\"\ntype=\"string\">" + install + "</value>\n</values>\n");
            return Path.Combine(install, "Updater.exe");
        }

        /// <summary>
        /// Starts the program as a user does, with HOME here, and gives what it traced.
        /// </summary>
        public string Run(string exe, string arguments)
        {
            // the Mono that runs the tests
            var info = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(exe),
            };
            info.EnvironmentVariables["HOME"] = Root;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(info))
            {
                // the output closes once the per-user copy that it starts has ended too
                var output = p.StandardOutput.ReadToEndAsync();
                if (!output.Wait(TimeSpan.FromMinutes(2)))
                {
                    p.Kill();
                    Assert.Fail("the start did not end");
                }
                p.WaitForExit();
                return output.Result;
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_oldConfig);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", m_oldData);
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 that serves Files for GET and answers every POST with 401,
    /// as the license server does to a key it refuses.
    /// </summary>
    sealed class FeedServer : IDisposable
    {
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();
        public List<string> Requests { get; } = new List<string>();
        public string Url { get; }
        readonly HttpListener m_listener = new HttpListener();

        public FeedServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            m_listener.Prefixes.Add(Url);
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext c;
                try
                {
                    c = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string path = c.Request.Url.AbsolutePath.TrimStart('/');
                string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                lock (Requests)
                {
                    Requests.Add(c.Request.HttpMethod + " " + path + " " + body);
                }
                byte[] data;
                if (c.Request.HttpMethod == "POST")
                {
                    c.Response.StatusCode = 401;
                }
                else if (Files.TryGetValue(path, out data))
                {
                    c.Response.OutputStream.Write(data, 0, data.Length);
                }
                else
                {
                    c.Response.StatusCode = 404;
                }
                c.Response.Close();
            }
        }

        /// <summary>
        /// Serves data under name and gives the enclosure attributes that sign it.
        /// </summary>
        public string Publish(string name, byte[] data)
        {
            Files[name] = data;
            return string.Format("url=\"{0}{1}\" length=\"{2}\" sparkle:dsaSignature=\"{3}\"", Url, name, data.Length, Sign(data));
        }

        public void Dispose()
        {
            m_listener.Close();
        }

        /// <summary>
        /// The value of sparkle:dsaSignature: a SHA1withDSA signature, by the development key,
        /// over the SHA-1 digest of the file.
        /// </summary>
        public static string Sign(byte[] data)
        {
            AsymmetricKeyParameter key;
            using (var reader = File.OpenText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dsa_priv.pem")))
            {
                key = (AsymmetricKeyParameter)new PemReader(reader).ReadObject();
            }
            byte[] digest = SHA1.Create().ComputeHash(data);
            var signer = SignerUtilities.GetSigner("SHA1withDSA");
            signer.Init(true, key);
            signer.BlockUpdate(digest, 0, digest.Length);
            return Convert.ToBase64String(signer.GenerateSignature());
        }
    }

    static class Feeds
    {
        /// <summary>
        /// A zip of name, text pairs; a name ending in '/' is a folder entry and its text is ignored.
        /// </summary>
        public static byte[] Zip(string password, params string[] namesAndTexts)
        {
            var memory = new MemoryStream();
            using (var zip = new ZipOutputStream(memory) { Password = password })
            {
                for (int i = 0; i < namesAndTexts.Length; i += 2)
                {
                    zip.PutNextEntry(new ZipEntry(namesAndTexts[i]));
                    if (!namesAndTexts[i].EndsWith("/"))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(namesAndTexts[i + 1]);
                        zip.Write(data, 0, data.Length);
                    }
                }
            }
            return memory.ToArray();
        }

        /// <summary>
        /// A delta (the format at the top of YYDelta.cs) that builds one file from a COPY of the
        /// installed file's bytes and ADDed text.
        /// </summary>
        public static byte[] Delta(string path, long copyOffset, long copyLength, string add)
        {
            var memory = new MemoryStream();
            using (var writer = new BinaryWriter(memory))
            {
                byte[] literal = Encoding.UTF8.GetBytes(add);
                writer.Write("YYDELTA1");
                writer.Write(1);
                writer.Write(path);
                writer.Write(2);
                writer.Write((byte)0);
                writer.Write(copyOffset);
                writer.Write(copyLength);
                writer.Write((byte)1);
                writer.Write(literal.Length);
                writer.Write(literal);
            }
            return memory.ToArray();
        }

        public static byte[] Rss(params string[] items)
        {
            return Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<rss version=\"2.0\" xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\"><channel>"
                + string.Concat(items) + "</channel></rss>");
        }

        public static string Item(string version, string pubDate, string enclosure, string children = "")
        {
            return "<item><title>Version " + version + "</title>"
                + "<sparkle:releaseNotesLink>http://127.0.0.1/notes.html</sparkle:releaseNotesLink>"
                + "<pubDate>" + pubDate + "</pubDate>"
                + "<enclosure " + enclosure + " sparkle:version=\"" + version + "\" type=\"application/octet-stream\">" + children + "</enclosure></item>";
        }
    }

    /// <summary>
    /// The program's own delegate, but for what would stop a test: the feed comes from the test's
    /// server, the user says Yes, nothing is relaunched and errors are kept instead of shown.
    /// </summary>
    class TestDelegate : SparkleDefaultDelegate, ISparkleDelegate
    {
        readonly string m_feedUrl;
        public List<string> Errors { get; } = new List<string>();

        public TestDelegate(string feedUrl)
        {
            m_feedUrl = feedUrl;
        }

        public new string URLForUpdateFile(SparkleUpdate _update) => m_feedUrl;

        public new eDownloadChoice FileEntryFound(SparkleUpdate _update, SparkleFileEntry _entry) => eDownloadChoice.InstallUpdate;

        public new string GetRelaunchApplicationName(SparkleUpdate _update, out string _commandLine)
        {
            _commandLine = null;
            return null;
        }

        public new void DownloadError(string _message) => Errors.Add(_message);

        public static SparkleUpdate NewUpdate(ISparkleDelegate _delegate)
        {
            // the constructor is private: Create() would relocate the test host
            var update = (SparkleUpdate)Activator.CreateInstance(typeof(SparkleUpdate), true);
            update.Delegate = _delegate;
            return update;
        }
    }
}
