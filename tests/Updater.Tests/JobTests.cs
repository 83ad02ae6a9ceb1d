using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// What the program does, each run as a user runs it.
    /// </summary>
    public class JobTests
    {
        const string PubDate = "Sat, 19 Dec 2026 00:00:00 +0000";

        [Fact]
        public void StartFromInstallFolderAppliesStagedZipAndStartsPerUserCopy()
        {
            using (var home = new TempHome())
            {
                string exe = home.Install();
                home.Write(".local/share/Updater/UpgradeZip/Original-2.0.0.0.zip", Feeds.Zip("<ORIGINAL_ZIP_PASSWORD>",
                    "readme.txt", "2.0", "data/", null, "data/level.txt", "level one"));
                home.Write(".local/share/Updater/UpgradeZip/install.yyreceipt", "Version 2.0.0.0\tOriginal-2.0.0.0\t.zip\n");

                string output = home.Run(exe, "--YYGMParams=project=a.b 'C:\\dir\\'");

                string perUser = Path.Combine(home.Config, "Updater");
                Assert.Equal("level one", File.ReadAllText(Path.Combine(perUser, "data", "level.txt")));
                Assert.True(File.Exists(Path.Combine(perUser, "Updater.exe")));
                Assert.Contains("Version 2.0.0.0\tOriginal-2.0.0.0\t.zip", File.ReadAllText(Path.Combine(home.Data, "Updater", "install.yyreceipt")));
                Assert.Contains(string.Format("\"{0}\" --YYOriginalFilename=\"{1}\" --YYGMParams=\"project=a.b\" \"C:\\dir\\\\\"", Path.Combine(perUser, "Updater.exe"), exe), output);
                Assert.Contains("found --YYOriginalFilename=" + exe, output);
                using (var command = Registry.ClassesRoot.OpenSubKey(@"gmstudio\Shell\open\command"))
                {
                    Assert.Equal("\"" + exe + "\" \"%1\"", command.GetValue(""));
                }
            }
        }

        [Theory]
        [InlineData("nothing staged", true)]
        [InlineData("no install key", true)]
        [InlineData("a file became a folder", false)]
        public void StartFromInstallFolderStartsThePerUserCopyUnlessTheUpgradeFails(string layout, bool starts)
        {
            using (var home = new TempHome())
            {
                string exe = home.Install();
                if (layout != "nothing staged")
                {
                    home.Write(".local/share/Updater/UpgradeZip/Original-2.0.0.0.zip", Feeds.Zip("<ORIGINAL_ZIP_PASSWORD>",
                        "readme.txt", "2.0", "data/", null, "data/level.txt", "level one"));
                    home.Write(".local/share/Updater/UpgradeZip/install.yyreceipt", "Version 2.0.0.0\tOriginal-2.0.0.0\t.zip\n");
                }
                if (layout == "no install key")
                {
                    Directory.Delete(Path.Combine(home.Root, ".mono/registry/CurrentUser/software/updater"), true);
                }
                if (layout == "a file became a folder")
                {
                    home.Write(".config/Updater/data", "old data");
                    home.Write(".local/share/Updater/install.yyreceipt", "Version 1.0.0.0\tOriginal-1.0.0.0\t.zip\n");
                }

                string output = home.Run(exe, "");

                Assert.Equal(starts, output.Contains("found --YYOriginalFilename=" + exe));
            }
        }

        [Theory]
        [InlineData("signed")]
        [InlineData("changed")]
        [InlineData("unwritable")]
        public void CheckForUpdatesStagesOnlyASignedRelease(string release)
        {
            using (var home = new TempHome())
            using (var server = new FeedServer())
            {
                byte[] zip = Feeds.Zip("<ORIGINAL_ZIP_PASSWORD>", "readme.txt", "2.0");
                string enclosure = server.Publish("Original-2.0.0.0.zip", zip);
                string staged = Path.Combine(home.UpgradeZip, "Original-2.0.0.0.zip");
                if (release == "unwritable")
                {
                    Directory.CreateDirectory(staged);
                }
                if (release == "changed")
                {
                    byte[] other = (byte[])zip.Clone();
                    other[other.Length / 2] ^= 1;
                    server.Files["Original-2.0.0.0.zip"] = other;
                }
                server.Files["appcast.xml"] = Feeds.Rss(Feeds.Item("2.0.0.0", PubDate, enclosure));
                var update = TestDelegate.NewUpdate(new TestDelegate(server.Url + "appcast.xml"));

                update.Updating = true;
                update.CheckForUpdatesInBackground();
                for (int i = 0; i < 600 && update.Updating; i++)
                {
                    Thread.Sleep(100);
                }

                Assert.False(update.Updating);
                if (release == "signed")
                {
                    Assert.Equal(zip, File.ReadAllBytes(staged));
                    Assert.Contains("Original-2.0.0.0\t.zip", File.ReadAllText(Path.Combine(home.UpgradeZip, "install.yyreceipt")));
                }
                else
                {
                    Assert.False(File.Exists(staged));
                }
            }
        }

        [Fact]
        public void ResolveMissingModuleAsksOnlyForNamedModulesAndA401DropsTheLicense()
        {
            using (var home = new TempHome())
            using (var server = new FeedServer())
            {
                string modules = "<module name=\"Extras\" sparkle:version=\"1.0.0\" " + server.Publish("Extras-1.0.0.zip", new byte[] { 1 }) + " />"
                    + "<module name=\"Other\" sparkle:version=\"1.0.0\" " + server.Publish("Other-1.0.0.zip", new byte[] { 2 }) + " />";
                server.Files["appcast.xml"] = Feeds.Rss(
                    Feeds.Item("1.1.0", PubDate, server.Publish("Original-1.1.0.zip", new byte[] { 3 })),
                    Feeds.Item("1.0.0", "Mon, 01 Jun 2026 00:00:00 +0000", server.Publish("Original-1.0.0.zip", new byte[] { 4 }), modules));
                string licenseFile = home.Write("license.txt", "PASS\nExtras\n");
                var del = new TestDelegate(server.Url + "appcast.xml");

                Program.License = License.FromFile(licenseFile);
                try
                {
                    TestDelegate.NewUpdate(del).ResolveMissingModule(new[] { "EXTRAS" });
                }
                finally
                {
                    Program.License = null;
                }

                Assert.Equal(new[] { "GET appcast.xml ", "POST Extras-1.0.0.zip key=PASS&channel=stable&version=1.0.0&retry=0" }, server.Requests);
                Assert.False(File.Exists(licenseFile));
                Assert.Contains("Extras", Assert.Single(del.Errors));
            }
        }

        [Theory]
        [InlineData("game.txt", true)]
        [InlineData("missing.txt", false)]
        public void StagedDeltaExpandsAgainstInstalledFilesOrDeletesTheManifest(string file, bool applies)
        {
            using (var home = new TempHome())
            {
                string exe = home.Install();
                string manifest = home.Write("install/manifest.yymanifest", "");
                home.Write(".config/Updater/game.txt", "hello old world");
                home.Write(".local/share/Updater/install.yyreceipt", "Version 1.0.0.0\tOriginal-1.0.0.0\t.zip\n");
                home.Write(".local/share/Updater/UpgradeZip/Original-1.0.0.0-1.1.0.0.yydelta", Feeds.Delta(file, 0, 6, "new world"));
                home.Write(".local/share/Updater/UpgradeZip/install.yyreceipt", "delta\tOriginal-1.0.0.0-1.1.0.0\t.yydelta\n");

                home.Run(exe, "");

                string built = Path.Combine(home.Config, "Updater", file);
                Assert.Equal(applies, File.Exists(manifest));
                if (applies)
                {
                    Assert.Equal("hello new world", File.ReadAllText(built));
                }
                else
                {
                    Assert.False(File.Exists(built));
                }
            }
        }
    }
}
