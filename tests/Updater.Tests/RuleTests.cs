using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Org.BouncyCastle.Crypto.Digests;
using System.Text;
using Xunit;

namespace Updater.Tests
{
    /// <summary>
    /// The rules that those runs rest on.
    /// </summary>
    public class RuleTests
    {
        static SparkleFile Parse(params string[] items)
        {
            return new SparkleFile(new MemoryStream(Feeds.Rss(items)));
        }

        static readonly string NewestWithDeltasAndModule = Feeds.Item("1.1.0.0", "Sat, 19 Dec 2026 00:00:00 +0000", "url=\"http://h/Original-1.1.0.0.zip\" length=\"42\"",
            "<delta url=\"http://h/Original-0.9.0.0-1.1.0.0.yydelta\" sparkle:version=\"0.9.0.0\" />"
            + "<delta url=\"http://h/Original-1.0.0.0-1.1.0.0.yydelta\" sparkle:version=\"1.0.0.0\" />"
            + "<module name=\"Extras\" url=\"http://h/Extras-1.1.0.0.zip\" sparkle:version=\"1.1.0.0\" />");

        [Fact]
        public void FeedEntriesComeNewestFirstWithTheirDeltasAndModules()
        {
            // the release-notes link is optional
            string withoutNotes = Feeds.Item("0.9.0.0", "Fri, 01 May 2026 00:00:00 +0000", "url=\"http://h/Original-0.9.0.0.zip\"")
                .Replace("<sparkle:releaseNotesLink>http://127.0.0.1/notes.html</sparkle:releaseNotesLink>", "");
            var file = Parse(Feeds.Item("1.0.0.0", "Mon, 01 Jun 2026 00:00:00 +0000", "url=\"http://h/Original-1.0.0.0.zip\""), withoutNotes, NewestWithDeltasAndModule);

            var best = new SparkleDefaultHTTPUpdateDriver().GetBestFileEntry(null, file);

            Assert.Equal(new[] { "1.1.0.0", "1.0.0.0", "0.9.0.0" }, file.Entries.Select(e => e.EnclosureVersion));
            Assert.Same(file.Entries[0], best);
            Assert.Equal(42, best.EnclosureLength);
            Assert.Equal(new[] { "0.9.0.0", "1.0.0.0" }, best.DeltaSet.Select(d => d.EnclosureVersion));
            Assert.Equal("http://h/Extras-1.1.0.0.zip", best.Modules["Extras"].EnclosureUri.OriginalString);
        }

        [Fact]
        public void LicenseModuleValidTakesOriginalAlwaysAndModulesOnlyWhenLicensed()
        {
            Assert.True(Program.LicenseModuleValid("Original"));
            Assert.False(Program.LicenseModuleValid("Extras"));
            using (var home = new TempHome())
            {
                Program.License = License.FromFile(home.Write("license.txt", "PASS\nExtras\n"));
                try
                {
                    Assert.True(Program.LicenseModuleValid("extras"));
                    Assert.False(Program.LicenseModuleValid("Other"));
                }
                finally
                {
                    Program.License = null;
                }
            }
        }

        [Fact]
        public void IsNewerVersionComparesWithTheRunningVersion()
        {
            var del = new SparkleDefaultDelegate();
            Assert.True(del.IsNewerVersion(null, "1.0.0.1"));
            Assert.True(del.IsNewerVersion(null, "1.10"));
            Assert.False(del.IsNewerVersion(null, "1.0.0.0"));
            Assert.False(del.IsNewerVersion(null, "0.9.9.9"));
        }

        [Fact]
        public void TryDeltaTakesTheDeltaFromTheRunningVersionOnlyBesideAManifest()
        {
            var entry = Parse(NewestWithDeltasAndModule).Entries[0];
            var original = typeof(SparkleUpdate).GetField("ms_originalFilename", BindingFlags.NonPublic | BindingFlags.Static);
            using (var home = new TempHome())
            {
                original.SetValue(null, Path.Combine(home.Root, "Updater.exe"));
                try
                {
                    var del = new SparkleDefaultDelegate();
                    Assert.Same(entry, del.TryDelta(null, entry));

                    home.Write("manifest.yymanifest", "");
                    Assert.Equal("http://h/Original-1.0.0.0-1.1.0.0.yydelta", del.TryDelta(null, entry).EnclosureUri.OriginalString);
                }
                finally
                {
                    original.SetValue(null, null);
                }
            }
        }

        [Fact]
        public void ModuleZipOpensWithItsDerivedPasswordAndKeepsEntriesInsideTheUpgradeFolder()
        {
            using (var home = new TempHome())
            {
                string name = "Extras-1.0.0.zip";
                // the password that HandleUpgradeZip derives from the zip's name: its MD5Digest is
                // finished, then DoFinal finishes it again
                byte[] data = Encoding.UTF8.GetBytes("<KEY_PREFIX>" + name + "<KEY_SUFFIX>");
                var digest = new MD5Digest();
                byte[] key = new byte[digest.GetDigestSize()];
                digest.BlockUpdate(data, 0, data.Length);
                digest.Finish();
                digest.DoFinal(key, 0);
                string zip = home.Write(name, Feeds.Zip(Convert.ToBase64String(key), "../outside.txt", "no", "inside.txt", "yes"));
                string upgrade = Directory.CreateDirectory(Path.Combine(home.Root, "local", "Upgrade")).FullName;

                using (var window = new Downloading("Preparing..."))
                {
                    SparkleUpdate.HandleUpgradeZip(upgrade, window, zip, new FileInfo(zip).Length, 0);
                    // an entry that can't be read leaves the file that is there
                    home.Write(name, Feeds.Zip("another password", "inside.txt", "no"));
                    Record.Exception(() => SparkleUpdate.HandleUpgradeZip(upgrade, window, zip, new FileInfo(zip).Length, 0));
                }

                Assert.Equal("yes", File.ReadAllText(Path.Combine(upgrade, "inside.txt")));
                Assert.False(File.Exists(Path.Combine(home.Root, "local", "outside.txt")));
            }
        }

        [Fact]
        public void ReceiptsMergeByNameThroughTheFile()
        {
            using (var home = new TempHome())
            {
                string path = Path.Combine(home.Root, "install.yyreceipt");
                Assert.Empty(InstallReceipt.FromFile(path).Elements);

                var receipt = new InstallReceipt();
                receipt.AddElement("Version 1.0.0.0", "Original-1.0.0.0", ".zip");
                receipt.AddElement("Extras", "Extras-1.0.0.0", ".zip");
                receipt.ToFile(path);
                var merged = InstallReceipt.FromFile(path);
                merged.AddElement(new InstallReceiptElement("Extras", "Extras-1.1.0.0", ".zip"));

                Assert.Equal(new[] { "Extras-1.1.0.0", "Original-1.0.0.0" }, merged.Elements.Values.Select(e => e.Guid).OrderBy(g => g));
                Assert.Equal(".zip", merged.Elements["Version 1.0.0.0"].Type);
            }
        }
    }
}
