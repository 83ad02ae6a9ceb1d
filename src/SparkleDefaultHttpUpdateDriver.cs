/*
 * Fetches an update feed, downloads the chosen update files, checks their signatures, writes them
 * out with a receipt, and relaunches the program. DownloadUpdateFile parses the feed into a
 * SparkleFile. GetBestFileEntry takes its first entry. DownloadFile fetches that entry and any
 * accepted modules in parallel through ParallelExec, giving one entry-to-stream pair per file.
 * VerifyFileSignature checks each stream against a DSA public key held in resources.
 * InstallFileEntry copies the streams into a per-user UpgradeZip folder and writes a receipt
 * naming what was written. RelaunchApp then restarts the executable elevated and ends this
 * process.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Threading;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace Updater
{
    class SparkleDefaultHTTPUpdateDriver : ISparkleUpdateDriver
    {
        /// <summary>
        /// Used only to fetch the feed; the file downloads build their own HttpWebRequest objects.
        /// The constructor sets Proxy to null, so feed requests skip any system proxy.
        /// </summary>
        private WebClient m_wc;

        public SparkleDefaultHTTPUpdateDriver()
        {
            m_wc = new WebClient();
            m_wc.Proxy = null;
        }

        // Download the update file list
        public SparkleFile DownloadUpdateFile(SparkleUpdate _update, string _urlforUpdate)
        {
            // Only a WebException is caught here, and it yields null. A feed that downloads but
            // fails to parse as XML throws out of this method.
            try
            {
                byte[] fileData = m_wc.DownloadData(new Uri(_urlforUpdate));

                MemoryStream feedStream = new MemoryStream(fileData);

                return new SparkleFile(feedStream);
            }
            catch (WebException ex)
            {
                Trace.Write(ex.ToString());
            }

            return null;
        }

        // Resolve the best file entry to deal with - the newest one, if any.
        public SparkleFileEntry GetBestFileEntry(SparkleUpdate _update, SparkleFile _file)
        {
            // Null when the feed has no items. SparkleFile sorts Entries by publish date, newest
            // first, so index 0 is the newest item.
            SparkleFileEntry entry = null;

            if (_file.Entries.Count > 0)
            {
                entry = _file.Entries[0];
            }
            
            return entry;
        }

        public delegate R Del_ParallelExec<R,T>(T _foo);

        /// <summary>
        /// Runs the delegate over every item on thread-pool threads and returns results in input
        /// order. It blocks the caller until every queue has finished.
        /// </summary>
        public static List<R> ParallelExec<R, T>(IList<T> _list, Del_ParallelExec<R, T> _delegate)
        {
            // One work queue per logical processor. Items are spread round-robin by index. With 4
            // cores and 10 items, queue 0 gets 0,4,8, queue 1 gets 1,5,9, queue 2 gets 2,6 and
            // queue 3 gets 3,7.
            int numCores = Environment.ProcessorCount;

            List<List<int>> queues = new List<List<int>>();
            for (int i = 0; i < numCores; ++i) 
            {
                queues.Add(new List<int>());
            }

            for (int j = 0; j < _list.Count; ++j) 
            {
                int nIndex = j % numCores;
                queues[nIndex].Add(j);
            }

            // Logs the index layout of each queue. This is diagnostic output only.
            int nProcessorIndex = 0;
            var sb = new StringBuilder();
            foreach (var l in queues)
            {
                sb.Length = 0;
                sb.AppendFormat("Processor Queue {0}:", nProcessorIndex);
                foreach (var li in l)
                {
                    sb.AppendFormat("{0}, ", li);
                }
                Trace.Write(sb.ToString());
                nProcessorIndex++;
            }

            int nNumProcesses = 0;
            var results = new List<R>(_list.Count);
            // Prefills results with default values so each worker can assign by index. No two
            // queues share an index, so no two threads write the same slot.
            for (int i = 0; i < _list.Count; ++i )
            {
                results.Add(Activator.CreateInstance<R>());
            }

            foreach (var l in queues)
            {
                // The counter is raised before the work item is queued, so the wait loop below
                // cannot see zero while a queue is still pending. Empty queues, which occur when
                // there are fewer items than cores, are still queued and drop the counter straight
                // away.
                Interlocked.Increment(ref nNumProcesses);

                void RunQueue(object state) {
                    var queue = (List<int>)state;
                    foreach(var i in queue)
                    {
                        results[i] = _delegate(_list[i]);
                    }

                    Interlocked.Decrement(ref nNumProcesses);
                }
                // Each queue's index list is passed as the work-item state. The local function
                // reads it back through the cast.
                ThreadPool.QueueUserWorkItem(RunQueue, l);
            }

            // Polls every 100 ms and pumps the Windows Forms message loop in between. This keeps
            // the UI responding while the calling thread waits.
            while(nNumProcesses != 0)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }

            return results;
        }

        // Download the update
        public List<KeyValuePair<SparkleFileEntry, Stream>> DownloadFile(SparkleUpdate _update, SparkleFileEntry _entry, ISparkleDelegate _delegate, DownloadDecisionDelegate _decide, bool _fForceClose)
        {

            // Collects the entries to fetch. The main entry is asked for under the fixed name
            // "Original" and each module under its dictionary key. totalSize sums their
            // EnclosureLength values for the progress percentage.
            _delegate.GetDownloadURI(_update, _entry);

            // determine which files to download
            var entriesToDownLoad = new List<SparkleFileEntry>();

            if (_decide("Original"))
            {
                entriesToDownLoad.Add(_entry);
            }
            long totalSize = _entry.EnclosureLength;
            if (_entry.Modules != null)
            {
                foreach (var kvp in _entry.Modules)
                {
                    var module = kvp.Value;
                    string sModuleName = kvp.Key;
                    if (_decide(sModuleName))
                    {
                        Trace.Write("downloading - {0}", module.EnclosureUri);
                        entriesToDownLoad.Add(module);
                        totalSize += module.EnclosureLength;
                    }
                    else
                    {
                        Trace.Write("ignoring - {0}", module.EnclosureUri);
                    }
                }
            }

            bool fError = false;
            var sbError = new StringBuilder();

            var results = new List<KeyValuePair<SparkleFileEntry, Stream>>();

            // If nothing was accepted, no download callbacks fire and an empty list is returned.
            if (entriesToDownLoad.Count > 0)
            {
                _delegate.DownloadStarting(_update);

                // totalRead is shared by all download threads and is updated with Interlocked.Add.
                // The percentage therefore reflects combined progress across every file.
                long totalRead = 0;
                int prevPercentage = 0;
                string currentVersion = _entry.EnclosureVersion;

                

                // Downloads one entry into memory with up to five attempts. It returns the entry
                // paired with its stream, or with null if the download was cancelled or failed.
                Del_ParallelExec<KeyValuePair<SparkleFileEntry, Stream>, SparkleFileEntry> download_worker = delegate(SparkleFileEntry sfe)
                {
                    MemoryStream installerStream = null;
                    int iRetry = 0;
                    bool fDone = false;
                    while (fDone == false)
                    {
                        string sModuleName = sfe.Title;
                        try
                        {
                            installerStream = new MemoryStream();
                            var request = WebRequest.Create(sfe.EnclosureUri) as HttpWebRequest;
                            // Enclosure URIs without "Original-" are fetched by a form POST
                            // carrying the license pass phrase, the version of the top-level entry
                            // and the current attempt number. "Original-" URIs get a plain GET,
                            // and "Original" is used as their name in error reports.
                            if (sfe.EnclosureUri.OriginalString.Contains("Original-") == false)
                            {

                                request.Method = "POST";
                                request.ContentType = "application/x-www-form-urlencoded";
                                request.AllowAutoRedirect = true;
                                request.AllowWriteStreamBuffering = true;
                                request.ProtocolVersion = HttpVersion.Version11;

                                string sSendData = string.Format("key={0}&channel=stable&version={1}&retry={2}", Program.License.PassPhrase, currentVersion, iRetry);

                                Trace.Write("{0}", sfe.EnclosureUri);

                                byte[] data = System.Text.Encoding.UTF8.GetBytes(sSendData);
                                request.ContentLength = data.Length;
                                using (var post = request.GetRequestStream()) 
                                {
                                    post.Write(data, 0, data.Length);
                                    post.Close();
                                }
                            }
                            else
                            {
                                sModuleName = "Original";
                            }

                            // Reads the response in 16 KB chunks, appending to the memory stream
                            // and adding to the shared byte count.
                            WebResponse response = request.GetResponse();
                            using (var stream = response.GetResponseStream()) 
                            {
                                var buffer = new byte[16384];
                                int numberOfBytesRead = stream.Read(buffer, 0, buffer.Length);

                                while (numberOfBytesRead > 0)
                                {
                                    installerStream.Write(buffer, 0, numberOfBytesRead);
                                    // other modules download on other threads
                                    Interlocked.Add(ref totalRead, numberOfBytesRead);
                                    numberOfBytesRead = stream.Read(buffer, 0, buffer.Length);

                                    // For example, 3,000,000 bytes read of 10,000,000 gives 30.
                                    // The callback fires only when the value has grown by more
                                    // than 5 points since the last report, so at most about every
                                    // 6 percent. A true return from DownloadUpdate cancels the
                                    // download: the stream is dropped and the loop ends.
                                    int percentage = (int)((float)(totalRead * 100) / (float)totalSize);
                                    if (percentage > 100)
                                    {
                                        percentage = 100;
                                    }
                                    if ((percentage - prevPercentage) > 5)
                                    {
                                        prevPercentage = percentage;
                                        if (_delegate.DownloadUpdate(_update, percentage, totalRead, totalSize))
                                        {
                                            installerStream = null;
                                            fDone = true;
                                            break;
                                        }
                                    }
                                }
                                // Reached after the end of the stream or after a cancel; either
                                // way no retry follows.
                                fDone = true;
                            }
                        }
                        catch (WebException wex)
                        {
                            HttpWebResponse resp = wex.Response as HttpWebResponse;
                            HttpStatusCode code = HttpStatusCode.OK;
                            string resptext = string.Empty;
                            if (resp != null)
                            {
                                code = resp.StatusCode;
                                // The response body is read for the log only when the status is
                                // not 5xx. Any failure while reading it is ignored.
                                if (((int)code < 500) || ((int)code >= 600))
                                {
                                    try
                                    {
                                        Stream respstream = resp.GetResponseStream();
                                        if (respstream != null)
                                        {
                                            using (StreamReader reader = new StreamReader(respstream))
                                            {
                                                resptext = reader.ReadToEnd();
                                            }
                                            respstream.Close();
                                        }
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                            }

                            // On 401 with a license loaded, the license file is deleted and the
                            // counter is set to 10. After the increment below that gives 11, so
                            // the worker gives up on this attempt instead of retrying.
                            if (code == HttpStatusCode.Unauthorized && Program.License != null)
                            {
                                File.Delete(Program.License.FileName);
                                iRetry = 10;
                            }

                            iRetry++;
                            // On the fifth failed attempt the module name is added to the shared
                            // error list, under a lock because several workers may fail at once.
                            // The stream is then returned as null.
                            if (iRetry >= 5)
                            {
                                installerStream = null;
                                fDone = true;
                                fError = true;
                                lock (sbError)
                                {
                                    sbError.AppendFormat("{0}{1}", sModuleName, Environment.NewLine);
                                }
                                Trace.Write("Too many errors - bailing - {0}, status={1} : {2}", sfe.EnclosureUri, code, wex.ToString());
                            }
                            else
                            {
                                Trace.Write("An error occurred downloading {0}, status code:={1}, {2}, : {3}", sfe.EnclosureUri, code, resptext, wex.ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any other exception follows the same five-attempt rule, without
                            // inspecting a status code.
                            iRetry++;
                            if (iRetry >= 5)
                            {
                                installerStream = null;
                                fDone = true;
                                fError = true;
                                lock (sbError)
                                {
                                    sbError.AppendFormat("{0}{1}", sModuleName, Environment.NewLine);
                                }
                                Trace.Write("Too many errors - bailing - {0} : {1}", sfe.EnclosureUri, ex.ToString());
                            }
                            else 
                            {
                                Trace.Write("An error occurred downloading {0}, : {1}", sfe.EnclosureUri, ex.ToString());
                            }
                        }
                    }
                    return new KeyValuePair<SparkleFileEntry, Stream>(sfe, installerStream);
                };

                // Results come back in the order of entriesToDownLoad. DownloadEnded is called
                // even when some files failed. DownloadError is then called with one failed module
                // name per line.
                results = ParallelExec(entriesToDownLoad, download_worker);

                _delegate.DownloadEnded(_update, _fForceClose);
                if (fError)
                {
                    _delegate.DownloadError(string.Format("The following modules could not be downloaded :{1}{1}{0}{1}Check your internet connection and restart GameMaker: Studio to retry. If problems persist, then contact http://help.example", sbError.ToString(), Environment.NewLine));
                }
            }

            return results;
        }

        /// <summary>
        /// Returns true only if every checked stream's signature verifies. It stops at the first
        /// failure and logs that file's first 1024 bytes. Pairs whose stream is not a MemoryStream,
        /// including null, are not checked.
        /// </summary>
        public bool VerifyFileSignature(SparkleUpdate _update, SparkleFileEntry _fileEntry, List<KeyValuePair<SparkleFileEntry, Stream>> _files)
        {
            bool fOk = true;
            // verify all files
            foreach (var kvp in _files)
            {
                var installerStream = kvp.Value as MemoryStream;
                if (installerStream != null)
                {
                    // The file is first hashed with SHA-1. The "SHA1withDSA" signer then hashes
                    // that 20-byte digest again. The feed's signature must therefore be over the
                    // SHA-1 of the file's SHA-1 digest, not over the raw file.
                    SHA1 hasher = SHA1.Create();
                    installerStream.Seek(0, System.IO.SeekOrigin.Begin);
                    var digest = hasher.ComputeHash(installerStream);

                    // do the actual signing check against the entire download
                    var sig = SignerUtilities.GetSigner("SHA1withDSA");
                    // Turns the PEM-wrapped key from resources into raw DER bytes by dropping the
                    // header, footer and newlines before Base64 decoding.
                    string publicKeyBase64 = System.Text.Encoding.ASCII.GetString(Properties.Resources.dsa_pub).Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----","").Replace("\n","");
                    var sigPubKey = Convert.FromBase64String(publicKeyBase64);
                    AsymmetricKeyParameter publicKey = PublicKeyFactory.CreateKey(sigPubKey);
                    var keyParameter = publicKey as DsaKeyParameters;
                    // EnclosureSignature is the Base64 text of the sparkle:dsaSignature attribute
                    // from the feed.
                    var sigToVerify = Convert.FromBase64String(kvp.Key.EnclosureSignature);
                    sig.Init(false, keyParameter);
                    sig.BlockUpdate(digest, 0, digest.Length);
                    var verified = sig.VerifySignature(sigToVerify);
                    fOk = fOk && verified;

                    if (fOk == false)
                    {
                        Trace.Write("failed to verify file {0} ", kvp.Key.EnclosureUri);
                        var sb = new StringBuilder();
                        installerStream.Seek(0, System.IO.SeekOrigin.Begin);

                        // The dump has 16 bytes per line: hex values, then a text column. In the
                        // text column printable ASCII other than backslash is shown as is and all
                        // other bytes as dots. A 1024-byte buffer splits into exactly 64 lines, so
                        // the tail loops below add nothing for this size.
                        var bytes = new byte[1024];
                        installerStream.Read(bytes, 0, bytes.Length);
                        int bytesPerLine = 16;
                        int i = 0;
                        for (i = 0; i < (bytes.Length / bytesPerLine) * bytesPerLine; i += bytesPerLine)
                        {
                            int j;
                            for (j = i; j < i + bytesPerLine; ++j) 
                            {
                                sb.AppendFormat("0x{0:x2}, ", bytes[j]);
                            }
                            sb.Append("     // ");
                            for (j = i; j < i + bytesPerLine; ++j )
                            {
                                sb.AppendFormat("{0:c}", bytes[j] >= 32 && bytes[j] < 128 && bytes[j] != 92? (char)bytes[j] : '.' );
                            }
                            sb.AppendLine();
                        }
                        for (int j = i; j < bytes.Length; ++j)
                        {
                            sb.AppendFormat("0x{0:x2}, ", bytes[j]);
                        }
                        for (int j = Math.Max(i, bytes.Length); j < ((bytes.Length+(bytesPerLine-1)) / bytesPerLine) * bytesPerLine; ++j)
                        {
                            sb.AppendFormat("      ");
                        }
                        sb.Append("     // ");
                        for (int j = i; j < bytes.Length; ++j)
                        {
                            sb.AppendFormat("{0:c}", bytes[j] >= 32 && bytes[j] < 128 && bytes[j] != 92? (char)bytes[j] : '.' );
                        }

                        Trace.Write(sb.ToString());
                        // Once one file fails, the remaining files are not checked.
                        break;
                    }
                }
            }
            return fOk;
        }

        /// <summary>
        /// Writes each downloaded stream to disk and records each written file in a receipt that is
        /// saved afterwards. Pairs with a null stream are skipped.
        /// </summary>
        public void InstallFileEntry(SparkleUpdate _update, SparkleFileEntry _fileEntry, List<KeyValuePair<SparkleFileEntry, Stream>> _files)
        {
            string appname = System.Windows.Forms.Application.ExecutablePath;
            string localAppData = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The target folder is <local app data>\<executable name without
            // extension>\UpgradeZip. It is created when absent.
            string UpdateFolder = Path.Combine(localAppData, Path.GetFileNameWithoutExtension(appname));
            string UpgradePath = Path.Combine(UpdateFolder, @"UpgradeZip");

            var receipt = new InstallReceipt();

            if (!Directory.Exists(UpgradePath))
            {
                Directory.CreateDirectory(UpgradePath);
            }

            foreach (var kvp in _files)
            {
                var fileEntry = kvp.Key;
                var downloadStream = kvp.Value;

                if (downloadStream != null)
                {
                    string original = fileEntry.EnclosureUri.OriginalString;
                    string fName = string.Empty;

                    // For "Original-" URIs the file name is everything from "Original-" onward in
                    // the URI text. For example, ".../Original-setup.zip" gives
                    // "Original-setup.zip". Other URIs use the last segment of the absolute URI.
                    if (original.Contains("Original-"))
                    {
                        var i = original.IndexOf("Original-");
                        fName = original.Substring(i);
                    }
                    else
                    {
                        fName = Path.GetFileName(fileEntry.EnclosureUri.AbsoluteUri);
                    }

                    // The base path ends in a separator so that a sibling such as "UpgradeZip2"
                    // does not pass the prefix test. Names that resolve outside the folder, for
                    // example through "..", are skipped.
                    string basePath = Path.GetFullPath(UpgradePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    string targetPath = Path.GetFullPath(Path.Combine(UpgradePath, fName));
                    if (!targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    {
                        Trace.Write("Skipping file outside the upgrade folder {0}", fileEntry.EnclosureUri);
                        continue;
                    }
                    
                    bool fDone = false;
                    int iRetry = 0;

                    // Up to five attempts, one second apart. Each attempt rewinds the stream and
                    // recreates the file from the start.
                    while (!fDone)
                    {
                        try
                        {
                            byte[] inbuffer = new byte[2048];
                            // each try writes the whole file again
                            downloadStream.Position = 0;

                            using (var outfile = File.Open(targetPath, FileMode.Create, FileAccess.ReadWrite))
                            {
                                int bytesRead;
                                while ((bytesRead = downloadStream.Read(inbuffer, 0, inbuffer.Length)) > 0)
                                {
                                    outfile.Write(inbuffer, 0, bytesRead);
                                }
                            }
                            
                            fDone = true;

                            // The entry is added to the receipt only after its file was fully
                            // written.
                            receipt.AddElement(fileEntry.Title, Path.GetFileNameWithoutExtension(fName), Path.GetExtension(fName));
                        }
                        catch (Exception ex)
                        {
                            Trace.Write("Caught Exception while InstallFileEntry {1},{2} - {0}", ex.ToString(), fileEntry, downloadStream);
                            iRetry++;
                            if (iRetry >= 5)
                            {
                                // left out of the receipt, so nothing applies the file
                                Trace.Write("Too many errors - bailing - {0}", targetPath);
                                fDone = true;
                            }
                            else
                            {
                                Thread.Sleep(1000);
                            }
                        }
                    }
                }
            }

            
            // The receipt is written even if no file was saved.
            string receiptpath = Path.Combine(UpgradePath, "install.yyreceipt");
            receipt.ToFile(receiptpath);
        }

        /// <summary>
        /// Starts the given program with the "runas" verb, which needs UseShellExecute. Windows
        /// then asks for elevation. The current process ends right after.
        /// </summary>
        public void RelaunchApp(string _appName, string _arguments)
        {
            Trace.Write("Starting application again from \"{0}\" args \"{1}\"", _appName, _arguments);

            // restart on the new version
            var startInfo = new System.Diagnostics.ProcessStartInfo();
            startInfo.FileName = _appName;
            startInfo.Arguments = _arguments;
            startInfo.UseShellExecute = true;
            startInfo.Verb = "runas"; // run as administrator
            System.Diagnostics.Process.Start(startInfo);
            Application.Exit();
            Environment.Exit(0);
        }
    }
}
