/*
 * Relocates the program into a per-user ApplicationData folder named after the executable, and
 * checks an update feed for newer versions or missing modules. On its first call, Create decides
 * between two paths. If the program is running elsewhere, it applies any upgrade staged under
 * local app data: it extracts zip and delta packages into an Upgrade folder, merges the install
 * receipts, kills processes running from the target folder, and then replaces or overlays that
 * folder. It registers a URL protocol, starts the copy in ApplicationData with the original path
 * and re-quoted arguments, and exits. Instances returned by Create then use their delegate and
 * driver to fetch the feed, download and verify enclosures, install them and relaunch. Static copy
 * and delete helpers retry on IOException so that files held by dying processes are eventually
 * freed.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Configuration;
using Microsoft.Win32;
using ICSharpCode.SharpZipLib.Zip;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Math;
using System.Text;

namespace Updater
{
    /// <summary>
    /// Only Create builds instances, because the constructor is private, so the relocation check in
    /// Create always runs before an instance exists. The static fields hold the per-process launch
    /// state, and each instance holds its own delegate, driver and Updating flag.
    /// </summary>
    internal class SparkleUpdate
    {
        #region Members

        /// <summary>
        /// Set at the end of the first Create call so that the relocation and upgrade work runs
        /// once per process; later calls only log and return a new instance.
        /// </summary>
        private static bool ms_initialised = false;
        /// <summary>
        /// Assigned only in the ApplicationData branch of Create, from a --YYOriginalFilename
        /// argument; it stays null when no such argument was passed.
        /// </summary>
        private static string ms_originalFilename;

        public static string OriginalFileName
        {
            get
            {
                return ms_originalFilename;
            }
        }

        /// <summary>
        /// Performs the feed download, enclosure download, signature check, installation and
        /// relaunch; the constructor sets a default HTTP driver and callers may replace it.
        /// </summary>
        public ISparkleUpdateDriver UpdateDriver { get; set; }
        /// <summary>
        /// Supplies the feed URL and the relaunch executable, and makes the version and user
        /// decisions that steer both update paths.
        /// </summary>
        public ISparkleDelegate Delegate { get; set; }

        /// <summary>
        /// Set true when the background work item starts and false when it reaches its end.
        /// </summary>
        public bool Updating { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Private constructor for SparkleUpdater objects
        /// </summary>
        private SparkleUpdate()
        {
            // Both defaults are created per instance, so two instances never share a delegate or
            // driver unless a caller assigns the same one.
            Delegate = new SparkleDefaultDelegate();
            UpdateDriver = new SparkleDefaultHTTPUpdateDriver();
        }

        /// <summary>
        /// Downloads the modules named in _missingModules from the feed entry that matches this
        /// exact build, verifies and installs them, then relaunches. The loop repeats only when the
        /// user agrees to switch channels. Every other outcome, including failures, reports through
        /// Trace or a message box and ends the call.
        /// </summary>
        public void ResolveMissingModule(string[] _missingModules)
        {
            // Starts true so the body runs at least once; it is reset at the top of each pass and
            // set again only on the channel-switch path.
            bool bRedo = true;
            while (bRedo)
            {
                bRedo = false;

                // Get the Update URL to use
                string urlForUpdate = Delegate.URLForUpdateFile(this);
                Trace.Write("urlForUpdate = {0}", urlForUpdate);

                // Download the update file
                SparkleFile updateFile = UpdateDriver.DownloadUpdateFile(this, urlForUpdate);
                if (updateFile != null)
                {
                    Trace.Write("update file downloaded numEntries = {0}", updateFile.Entries.Count);

                    // find matching entry
                    SparkleFileEntry match = null;
                    // Only Major, Minor and Build are compared, so an assembly version of
                    // 1.4.1763.2 gives matchStamp "1.4.1763" and the Revision is ignored.
                    Version stamp = Assembly.GetExecutingAssembly().GetName().Version;
                    String matchStamp = String.Format("{0}.{1}.{2}", stamp.Major, stamp.Minor, stamp.Build);
                    // The first entry whose EnclosureVersion equals the stamp exactly as a string
                    // wins; "1.4.1763" does not match "1.4.1763.0".
                    foreach (SparkleFileEntry entry in updateFile.Entries)
                    {
                        if (entry.EnclosureVersion == matchStamp)
                        {
                            match = entry;
                            break;
                        }
                    }

                    if (match != null)
                    {
                        // Download the enclosure
                        List<KeyValuePair<SparkleFileEntry, Stream>> entries = UpdateDriver.DownloadFile(this, match, Delegate, new DownloadDecisionDelegate(delegate(string f)
                        {
                            // The download callback accepts a file name only if it equals one of
                            // _missingModules ignoring case, so with {"Foo.dll"} the name
                            // "foo.DLL" is accepted and "Bar.dll" is rejected.
                            bool decision = false;
                            foreach (string name in _missingModules)
                            {
                                if (String.Compare(name, f, true) == 0)
                                {
                                    decision = true;
                                    break;
                                }
                            }
                            Trace.Write("Module \"{0}\" {1}", f, decision ? "accepted" : "rejected");
                            return decision;
                        }),true);

                        Trace.Write("Verify signature...");

                        // Check the file entries
                        if (entries != null && UpdateDriver.VerifyFileSignature(this, match, entries))
                        {
                            // An empty verified list means no file passed the callback, so nothing
                            // is installed and no relaunch happens.
                            if (entries.Count == 0)
                            {
                                return;
                            }

                            // Perform the installation
                            Trace.Write("installing the file entries ");
                            // Installation happens before the relaunch, so the relaunched program
                            // sees the new modules.
                            UpdateDriver.InstallFileEntry(this, match, entries);

                            // Re-launch the application 
                            string commandLine;
                            string appExecutable = Delegate.GetRelaunchApplicationName(this, out commandLine);
                            // A null or empty name from the delegate skips the relaunch, and the
                            // method ends with the modules installed.
                            if (!String.IsNullOrEmpty(appExecutable))
                            {
                                Trace.Write("Relaunching app \"{0} {1}\"", appExecutable, commandLine);
                                UpdateDriver.RelaunchApp(appExecutable, commandLine);
                            }
                        }
                        else
                        {
                            Trace.Write("failed to verify the signatures");
                        }
                    }
                    else
                    {
                        // After switching to Beta and saving, the loop fetches the feed again.
                        if (Updater.Properties.Settings.Default.UpdateChannel == (int)Tools.YYBuildUtils.eUpdateChannel.Stable)
                        {
                            // The link shown is the first feed entry's release-notes URI; the
                            // fixed link is used only when the feed has no entries or that entry
                            // has no URI.
                            string question = string.Format("You have selected Stable channel but this version is on Beta Channel, would you like to swap to Beta to complete this install. If you select No then you will need to download your previous standalone installer and reinstall see {0}, download links are in headers for that version",updateFile.Entries.Count>0&&updateFile.Entries[0].ReleaseNotesUri!=null?updateFile.Entries[0].ReleaseNotesUri.OriginalString:"http://store.vendor.example/downloads/gm-studio/release-notes-studio.html");
                            Trace.Write(question);
                            // Answering Yes saves the Beta channel and repeats the loop; answering
                            // No leaves bRedo false, so the method ends with nothing installed.
                            DialogResult r = MessageBox.Show(question, "GameMaker: Studio", MessageBoxButtons.YesNo);

                            if (r == DialogResult.Yes)
                            {
                                Updater.Properties.Settings.Default.UpdateChannel = (int)Tools.YYBuildUtils.eUpdateChannel.Beta;
                                Updater.Properties.Settings.Default.Save();
                                bRedo = true;
                            }

                        }
                        else
                        {
                            // Reached for any channel other than Stable, so no channel switch is
                            // offered and the loop ends.
                            string final = string.Format("Unable to find matching FileEntry in RSS for version {0}, unable to download missing modules - retry and notify http://help.vendor.example if this persists", matchStamp);
                            Trace.Write(final);
                            MessageBox.Show(final);
                        }
                    }
                }
                else
                {
                    // A failed feed download leaves bRedo false, so the loop ends after this
                    // message.
                    MessageBox.Show("Unable to download RSS file to begin the download of missing modules!");
                }
            }
        }

        /// <summary>
        /// Check for a later version on-line (Sparkle RSS Feed)
        /// </summary>
        public void CheckForUpdatesInBackground()
        {
            // The work runs on a thread-pool thread and the method returns at once, so every
            // delegate callback, including user prompts, runs off the calling thread.
            ThreadPool.QueueUserWorkItem((o) =>
            {
                this.Updating = true;

                // Get the Update URL to use
                string urlForUpdate = Delegate.URLForUpdateFile(this);
                Trace.Write("urlForUpdate = {0}", urlForUpdate);
                
                // Download the update file
                SparkleFile updateFile = UpdateDriver.DownloadUpdateFile(this, urlForUpdate);
                if (updateFile != null)
                {
                    Trace.Write("update file downloaded numEntries = {0}", updateFile.Entries.Count);

                    // If we get the file, let the delegate change it as if needed 
                    updateFile = Delegate.UpdateFileDownloaded(this, updateFile);

                    // Get the relevant file entry 
                    SparkleFileEntry fileEntry = UpdateDriver.GetBestFileEntry(this, updateFile);
                    // Both "no entry" and "not newer" report NotUpdating to the delegate before
                    // the flag is cleared.
                    if (fileEntry != null)
                    {
                        Trace.Write("FileEntry = {0}, ", fileEntry.ToString());

                        // Figure out if the FileEntry represents a new version
                        if (Delegate.IsNewerVersion(this, fileEntry.EnclosureVersion))
                        {
                            // Let the user decide if we want to install this update 
                            eDownloadChoice choice = Delegate.FileEntryFound(this, fileEntry);
                            // The {0:G} format writes the enum member name, such as InstallUpdate.
                            Trace.Write("User chose {0:G}", choice);

                            // Any other choice ends the work silently, without calling
                            // NotUpdating.
                            if (choice == eDownloadChoice.InstallUpdate)
                            {
                                // The delegate may swap in a different entry, such as a delta
                                // package, and from here on the swapped entry is downloaded,
                                // verified and installed.
                                fileEntry = Delegate.TryDelta(this, fileEntry);

                                // Download the enclosure
                                Trace.Write("Version is newer, downloading the Enclosure={0}", fileEntry.EnclosureUri);
                                List<KeyValuePair<SparkleFileEntry, Stream>> entries = UpdateDriver.DownloadFile(this, fileEntry, Delegate, new DownloadDecisionDelegate(delegate(string f)
                                {
                                    // Each file in the enclosure is kept only if
                                    // Program.LicenseModuleValid accepts its name.
                                    return Program.LicenseModuleValid(f);
                                }), false);

                                Trace.Write("Enclosure downloaded");

                                // Check the enclosure
                                if (entries != null && UpdateDriver.VerifyFileSignature(this, fileEntry, entries))
                                {
                                    Trace.Write("about to Relaunch");

                                    // Install and relaunch the enclosure 
                                    if (!Delegate.AboutToRelaunch(this))
                                    {
                                        // Perform the installation
                                        Trace.Write("installing the enclosure");
                                        // Installation runs only when AboutToRelaunch returns
                                        // false; a true result cancels both the install and the
                                        // relaunch.
                                        UpdateDriver.InstallFileEntry(this, fileEntry, entries);

                                        // Re-launch the application 
                                        string commandLine;
                                        string appExecutable = Delegate.GetRelaunchApplicationName(this, out commandLine);
                                        if (!String.IsNullOrEmpty(appExecutable))
                                        {
                                            Trace.Write("Relaunching app \"{0} {1}\"", appExecutable, commandLine);
                                            // The driver starts the named executable with the
                                            // command line the delegate returned through its out
                                            // parameter.
                                            UpdateDriver.RelaunchApp(appExecutable, commandLine);
                                        }
                                    }
                                    else
                                    {
                                        Trace.Write("Install and relaunch cancelled");
                                    }
                                }
                                else
                                {
                                    Trace.Write("Enclosure failed to verify");
                                }
                            }
                        }
                        else
                        {
                            // The delegate decides what counts as newer from the entry's version
                            // string.
                            Delegate.NotUpdating(this);
                            Trace.Write("Not a newer version - ignoring");
                        }
                    }
                    else
                    {
                        Delegate.NotUpdating(this);
                        Trace.Write("No file entry found");
                    }
                }
                // Reached on every path through the work item, including a failed feed download,
                // which sets nothing else.
                this.Updating = false;
            });
        }

        /// <summary>
        /// Create an instance of the SparkleUpdate class so we get latest version info 
        /// </summary>
        /// <returns></returns>
        public static SparkleUpdate Create()
        {
            // The first call either finishes the relocation and exits the process, or, when
            // already inside ApplicationData, reads the launch arguments. Only the second case
            // reaches the return below on that first call.
            if (!ms_initialised)
            {
                // check that this is running from the ApplicationData directory
                string myPath = Application.ExecutablePath;
                // Comparing directories rather than full paths lets the check pass for any
                // executable name in the right folder.
                string myDir = Path.GetDirectoryName(myPath);

                // ApplicationData is the roaming profile folder and LocalApplicationData the local
                // one; installed files go in the roaming folder and the upgrade staging and
                // receipt go in the local one.
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                // Both folders take the executable's name without its extension; for Foo.exe they
                // are <roaming>\Foo and <local>\Foo.
                var appDataDir = Path.Combine(appData, Path.GetFileNameWithoutExtension(myPath));
                var appLocalDataDir = Path.Combine(localAppData, Path.GetFileNameWithoutExtension(myPath));

                // The comparison is whole-string and case-insensitive, so running from a subfolder
                // of appDataDir still counts as running elsewhere.
                if (String.Compare(myDir, appDataDir, true) != 0)
                {
                    Trace.Write("Not running from the ApplicationData directory");
                
                    // It doesn't so ensure the ApplicationData directory exists and then copy the executable to it and run it
                    if (!Directory.Exists(appDataDir))
                    {
                        Trace.Write("Creating appDataDir={0}", appDataDir);
                        Directory.CreateDirectory(appDataDir);
                    }
                    
                    if (!Directory.Exists(appLocalDataDir))
                    {
                        Trace.Write("Creating appLocalDataDir={0}", appLocalDataDir);
                        Directory.CreateDirectory(appLocalDataDir);
                    }

                    // UpgradeZip holds the downloaded packages and their receipt; Upgrade is the
                    // staging tree that is later moved or merged into appDataDir.
                    var upgradeZipGameDir = Path.Combine(appLocalDataDir, "UpgradeZip");
                    var upgradeGameDir = Path.Combine(appLocalDataDir, "Upgrade");
                    // check for upgrade extract
                    Downloading updating = new Downloading("Preparing...");
                    updating.Show();

                    // Merge keeps an existing install and overlays the upgrade on it; without
                    // merge, appDataDir is emptied and replaced by the staging tree.
                    bool merge = false;
                    if (Directory.Exists(upgradeZipGameDir))
                    {
                        // A leftover Upgrade folder is removed first so that the staging tree
                        // holds only this extraction's output.
                        if (Directory.Exists(upgradeGameDir))
                        {
                            Directory.Delete(upgradeGameDir, true);
                        }
                        Directory.CreateDirectory(upgradeGameDir);

                        // Extract the zip and delta upgrades into the upgrade directory
                        InstallReceipt receipt = HandleUpgrade(appDataDir, upgradeZipGameDir, upgradeGameDir, updating);

                        // Load the initial install receipt and merge the upgrade receipt into it
                        String installReceiptFile = Path.Combine(appLocalDataDir, "install.yyreceipt");
                        // True only when a local receipt exists and appDataDir has at least one
                        // top-level file, meaning a prior install is present for a delta or
                        // partial upgrade to build on.
                        merge = File.Exists(installReceiptFile) && Directory.Exists(appDataDir) && Directory.GetFiles(appDataDir).Length > 0;
                    
                        // Each upgrade receipt element is added to the local receipt, which is
                        // then written back to the same file.
                        InstallReceipt ir = InstallReceipt.FromFile(installReceiptFile);
                        foreach (KeyValuePair<string, InstallReceiptElement> pair in receipt.Elements)
                        {
                            ir.AddElement(pair.Value);
                        }
                        ir.ToFile(installReceiptFile);

                        Trace.Write("Merge Flag set to \"{0}\"", merge);
                        Trace.Write("Deleting the upgrade Zip directory \"{0}\"", upgradeZipGameDir);
                        // The packages are removed after extraction so the same upgrade is not
                        // extracted again on the next launch.
                        DeleteNonEmptyDirectory(upgradeZipGameDir);
                    }

                    // This test reads the staging folder itself, so a tree left by an earlier run
                    // whose packages were already removed is still applied.
                    if (Directory.Exists(upgradeGameDir) && Directory.GetFiles(upgradeGameDir).Length > 0)
                    {
                        updating.label1.Text = "Checking Processes...";
                        Application.DoEvents();

                        // copy our executable first (ensuring latest version is in appdata)
                        CopyIfNotExists(myPath, upgradeGameDir);
                        // The config and the two libraries this updater loads travel with the
                        // executable. Each is copied only when missing at the destination or older
                        // there than here.
                        CopyIfNotExists(Path.Combine(myDir, Path.GetFileName(myPath) + ".config"), upgradeGameDir);
                        CopyIfNotExists(Path.Combine(myDir, "BouncyCastle.Crypto.dll"), upgradeGameDir);
                        CopyIfNotExists(Path.Combine(myDir, "ICSharpCode.SharpZipLib.dll"), upgradeGameDir);

                        Trace.Write("***** Checking to see if we should copy executable back to the installed directory *****");
                        // Find the installed directory from the registry and copy the executable back there if necessary
                        AppSettingsReader appSettings = new AppSettingsReader();
                        // Get value in RegKey 
                        String installDir = string.Empty;
                        // The subkey path comes from the YYRegKey application setting and is
                        // opened under HKEY_CURRENT_USER, read-only.
                        using (RegistryKey localKey = Registry.CurrentUser)
                        {
                            string regPath = appSettings.GetValue("YYRegKey", typeof(String)) as string;
                            using (RegistryKey key = localKey.OpenSubKey(regPath))
                            {
                                // a user without the key has no installed directory to copy back to
                                if (key != null)
                                {
                                    // A missing Install_Dir value yields an empty string.
                                    installDir = key.GetValue("Install_Dir", string.Empty) as string;
                                    Trace.Write("Found installed directory - {0}", installDir);
                                    CopyIfNotExists(myPath, installDir);
                                    CopyIfNotExists(Path.Combine(myDir, Path.GetFileName(myPath) + ".config"), installDir);
                                    CopyIfNotExists(Path.Combine(myDir, "BouncyCastle.Crypto.dll"), installDir);
                                    CopyIfNotExists(Path.Combine(myDir, "ICSharpCode.SharpZipLib.dll"), installDir);
                                }
                            }
                        }

                        Trace.Write("***** Finished *****");

                        // now check for running processes from this directory and kill them (from a previous version)
                        Process[] allProcesses = Process.GetProcesses();
                        // The UI is pumped once every ten processes so the progress form keeps
                        // repainting during the scan.
                        int poll = 0;
                        foreach (Process p in allProcesses)
                        {
                            try
                            {
                                if (poll % 10 == 0)
                                {
                                    Application.DoEvents();
                                }
                                // Reading MainModule throws for processes this one cannot inspect;
                                // the catch logs them and moves on, so those processes are never
                                // killed.
                                Trace.Write("Checking - PID {0} filename {1}", p.Id, p.MainModule.FileName);
                                // Only the first appDataDir.Length characters of the process's
                                // folder are compared, ignoring case, so processes running from
                                // subfolders of appDataDir are killed too.
                                if (String.Compare(Path.GetDirectoryName(p.MainModule.FileName), 0, appDataDir, 0, appDataDir.Length, true) == 0)
                                {
                                    Trace.Write("Killing - PID {0} filename {1}", p.Id, p.MainModule.FileName);
                                    p.Kill();
                                }
                            }
                            catch (Exception e)
                            {
                                Trace.Write("Exception {1} when checking processes PID - {0}", p.Id, e.Message);
                            }
                            poll++;
                        }

                        // and move it back after deleting the original files
                        if (!merge)
                        {
                            // On this path, appDataDir's contents are deleted and then the staging
                            // tree is moved into it.
                            updating.label1.Text = "Deleting old directory...";
                            Application.DoEvents();

                            Trace.Write("Deleting the original directory \"{0}\"", appDataDir);
                            // DeleteNonEmptyDirectory removes the contents and leaves appDataDir
                            // itself in place for the move.
                            DeleteNonEmptyDirectory(appDataDir);

                            updating.label1.Text = "Moving new directory...";
                            Application.DoEvents();

                            Trace.Write("Move - {0} -> {1}",upgradeGameDir, appDataDir);
                            // Directory_Move copies the files and deletes the sources, so it works
                            // into the existing emptied folder and across volumes.
                            Directory_Move(upgradeGameDir, appDataDir);
                        }
                        else
                        {
                            Trace.Write("Copying/Merging files from \"{0}\" to \"{1}\"", upgradeGameDir, appDataDir);
                            updating.label1.Text = "Moving to destination...";
                            Application.DoEvents();
                            
                            // Merging overwrites same-named files, keeps files the upgrade lacks,
                            // and removes the staging tree afterwards.
                            CopyDirFromDir(appDataDir, upgradeGameDir);
                        }

                        updating.label1.Text = "Upgrade complete...";
                        Application.DoEvents();

                        // Writing under HKEY_CLASSES_ROOT can fail without sufficient rights; the
                        // failure is only logged so the launch continues.
                        try
                        {
                            // and set the registry entry for gmstudio:// urls via this updater
                            RegistryKey key = Registry.ClassesRoot.CreateSubKey("gmstudio");
                            key.SetValue("", "URL:GameMakerStudio Protocol");
                            key.SetValue("URL Protocol", "");
                            RegistryKey defIconKey = key.CreateSubKey("DefaultIcon");
                            // ",1" selects icon index 1 inside the executable.
                            defIconKey.SetValue("", myPath + ",1");
                            RegistryKey shellKey = key.CreateSubKey("Shell");
                            shellKey = shellKey.CreateSubKey("open");
                            shellKey = shellKey.CreateSubKey("command");
                            // The protocol opens the executable at its launch path, not the
                            // ApplicationData copy, with the full URL passed as a single quoted
                            // argument.
                            shellKey.SetValue("", "\"" + myPath + "\" \"%1\"");
                            shellKey.Close();
                            key.Close();
                        }
                        catch (Exception e)
                        {
                            Trace.Write("Unable to set URL protocol:{0}", e.ToString());
                        }
                    }
                    // The form may already be closed, or never shown when no upgrade was staged,
                    // so it is closed only while it is still open and visible.
                    if ((!updating.IsDisposed) && updating.Visible)
                    {
                        updating.Close();
                    }

                    // setup the command line
                    var args = Environment.GetCommandLineArgs();
                    // The arguments are rebuilt one by one, because GetCommandLineArgs has already
                    // removed the original quoting.
                    var commandLine = string.Empty;
                    // Index 0 is the program path, so it is skipped.
                    for (int i = 1; i < args.Length; i++)
                    {
                        if (commandLine.Length > 0)
                        {
                            commandLine += " ";
                        }
                        if (args[i].StartsWith("--YYGMParams"))
                        {
                            // Everything after the first '=' is kept, '=' in the value included. An
                            // argument with no '=' throws.
                            var commandParts = args[i].Split(new char[]{'='}, 2);
                            // Only the value part is quoted; for example, --YYGMParams=a b becomes
                            // --YYGMParams="a b".
                            commandLine += string.Format("--YYGMParams={0}", QuoteArgument(commandParts[1]));
                            Trace.Write("found {0}", commandLine);
                        }
                        else
                        {
                            Trace.Write("Arg[{0}]={1}", i, args[i]);
                            // Every other argument is quoted whole, for example C:\My Dir\ becomes
                            // "C:\My Dir\\".
                            commandLine += QuoteArgument(args[i]);
                        }
                    }
                    
                    // With no upgrade pending, a cleared ApplicationData directory has no executable
                    // to start, so ours is copied there first.
                    if (!File.Exists(Path.Combine(appDataDir, Path.GetFileName(myPath))))
                    {
                        CopyIfNotExists(myPath, appDataDir);
                        // The companions are copied under the same rules as the executable.
                        CopyIfNotExists(Path.Combine(myDir, Path.GetFileName(myPath) + ".config"), appDataDir);
                        CopyIfNotExists(Path.Combine(myDir, "BouncyCastle.Crypto.dll"), appDataDir);
                        CopyIfNotExists(Path.Combine(myDir, "ICSharpCode.SharpZipLib.dll"), appDataDir);
                    }

                    // pass on to the user
                    ProcessStartInfo info = new ProcessStartInfo();
                    // The new process receives this executable's path as --YYOriginalFilename,
                    // which its own Create call stores in OriginalFileName; the original arguments
                    // follow it.
                    info.Arguments = string.Format("--YYOriginalFilename=\"{0}\" {1}", myPath, commandLine);
                    info.FileName = Path.Combine(appDataDir, Path.GetFileName(myPath));
                    // UseShellExecute starts the copy through the shell rather than as a direct
                    // child sharing this console.
                    info.UseShellExecute = true;
                    Trace.Write("Starting the Application Data executable \"{0}\" {1}", info.FileName, info.Arguments);
                    Process.Start(info);

                    // and kill this instance
                    Trace.Write("Exiting the original application - \"{0}\"", myPath);
                    Application.Exit();
                    // Environment.Exit ends the process here, so on this path the method never
                    // returns.
                    Environment.Exit(0);
                }
                else
                {
                    // The --YYOriginalFilename argument is read here only; nothing here relocates
                    // or upgrades.
                    Trace.Write("Starting the ApplicationData executable");

                    // check for the command line option telling us the original file name has changed
                    var args = Environment.GetCommandLineArgs();
                    // If the option appears more than once, the last value wins.
                    foreach (var a in args)
                    {
                        if (a.StartsWith("--YYOriginalFilename"))
                        {
                            var opts = a.Split(new char[] { '=' }, 2);
                            // As above, everything after the first '=' is kept.
                            ms_originalFilename = opts[1];
                            Trace.Write("found --YYOriginalFilename={0}",ms_originalFilename);
                        }
                    }
                }
                // Only the ApplicationData branch reaches this line, because the other branch
                // exits the process.
                ms_initialised = true;
            }
            else
            {
                Trace.Write("Already initialised.");
            }

            // Every call returns a fresh instance with new default delegate and driver.
            return new SparkleUpdate();
        }

        /// <summary>
        /// Wraps an argument in quotes so that Windows command-line parsing returns it unchanged.
        /// Backslashes are written as-is unless they precede a quote. Before an embedded quote they
        /// are doubled plus one, and a trailing run is doubled so it doesn't escape the closing
        /// quote. For example, a\"b gives "a\\\"b", c:\dir\ gives "c:\dir\\", and an empty string
        /// gives "".
        /// </summary>
        private static string QuoteArgument(string _arg)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in _arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // The count of pending backslashes is written before each ordinary character;
                // before a quote, the extra backslash escapes the quote itself.
                sb.Append('\\', (c == '"') ? backslashes * 2 + 1 : backslashes);
                sb.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled because the closing quote comes right after them.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// CopyDirFromDir takes the destination first, so the arguments are swapped here; the
        /// source tree is deleted as it is copied.
        /// </summary>
        static void Directory_Move(string _source, string _dest)
        {
            CopyDirFromDir(_dest, _source);
        }

        /// <summary>
        /// Extracts every package listed in the upgrade receipt into upgradeGameDir and returns
        /// that receipt. The first pass sums the sizes of the packages present so progress can be
        /// shown as a share of the total. The second pass dispatches each package by extension and
        /// then deletes it. Receipt elements with no matching file are skipped in both passes.
        /// </summary>
        static InstallReceipt HandleUpgrade(String sourceDir, String upgradeZipGameDir, String upgradeGameDir, Downloading updating)
        {
            // read the receipt file
            var initialReceiptFile = Path.Combine(upgradeZipGameDir, "install.yyreceipt");
            Trace.Write("Checking the install receipt");
            InstallReceipt receipt = InstallReceipt.FromFile(initialReceiptFile);
            Trace.Write("receipt has {0} elements", receipt.Elements.Count);

            // Compute the total length of the upgrade so we can show progress
            long initialLength = 0;
            foreach (KeyValuePair<string, InstallReceiptElement> pair in receipt.Elements)
            {
                // A package's file name is its Guid followed by its Type, so an element with Type
                // ".zip" maps to "<guid>.zip".
                var extractFile = Path.Combine(upgradeZipGameDir, string.Format("{0}{1}", pair.Value.Guid, pair.Value.Type));
                Trace.Write("receipt element {0}",extractFile);
                if (File.Exists(extractFile))
                {
                    System.IO.FileInfo fi = new System.IO.FileInfo(extractFile);
                    initialLength += fi.Length;
                }
            }

            // For each file in receipt - extract
            long cumulativeLength = 0;
            foreach (KeyValuePair<string, InstallReceiptElement> pair in receipt.Elements)
            {
                var extractFile = Path.Combine(upgradeZipGameDir, string.Format("{0}{1}", pair.Value.Guid, pair.Value.Type));
                if (File.Exists(extractFile))
                {
                    Trace.Write("found upgrade file {0}",extractFile);

                    // get it's size
                    System.IO.FileInfo fi = new System.IO.FileInfo(extractFile);
                    var fileExtension = Path.GetExtension(extractFile);
                    // The extension taken from the composed name chooses the handler; an unknown
                    // extension is logged, and the file is still deleted below.
                    switch (fileExtension)
                    {
                        case ".zip":
                            Trace.Write("Unzipping file - {0}", extractFile);
                            HandleUpgradeZip(upgradeGameDir, updating, extractFile, initialLength, cumulativeLength);
                            break;
                        case ".yydelta":
                            Trace.Write("Undeltaing file - {0}", extractFile);
                            HandleUpgradeDelta(sourceDir,upgradeGameDir, updating, extractFile, initialLength, cumulativeLength);
                            break;
                        default:
                            Trace.Write("I have no idea what to do with {0} - extension is {1}", extractFile, fileExtension);
                            break;
                    }
                    // The offset advances by the package's own size, matching the first pass, so
                    // the next package's progress starts where this one's ended.
                    cumulativeLength += fi.Length;
                    Trace.Write("Delete file {0}", extractFile);
                    DeleteFile(extractFile);
                }
            }

            // The upgrade receipt is deleted here, after extraction, because the elements returned
            // are already held in memory.
            DeleteFile(initialReceiptFile);

            updating.UpdateSubLabel(string.Empty);

            return receipt;
        }

        /// <summary>
        /// Rebuilds files from the delta package using sourceDir, the current install, and writes
        /// them to upgradeGameDir. The progress callback turns the delta's offset into an overall
        /// percentage. For example, startOffset 500, currOffset 250 and totalLength 1000 give 75.
        /// Returns the last reported delta length plus startOffset.
        /// </summary>
        static long HandleUpgradeDelta(String sourceDir, String upgradeGameDir, Downloading updating, string f, long totalLength, long startOffset)
        {
            long deltaLength = 0;
            updating.label1.Text = "Delta Processing...";

            // do delta to upgrade directory
            bool ret = Tools.YYDelta.expand(f, sourceDir, upgradeGameDir, delegate(String currFile, Int64 currOffset, Int64 totalLen)
            {
                // The callback keeps the latest total length reported, which becomes part of the
                // return value.
                deltaLength = totalLen;
                updating.UpdateSubLabel(currFile);
                updating.UpdateForm((int)((currOffset + startOffset) * 100L / totalLength));
            }, delegate(String message)
            {
                Trace.Write(message);
            });

            if (!ret)
            {
                // remove manifest file to avoid repeated delta failures
                Trace.Write("Delta expand failed - removing manifest file to force full upgrade on next run...");
                updating.label1.Text = "Delta Upgrade Failed...";
                updating.UpdateSubLabel("rerun to get full upgrade");
                // The pause keeps the failure message on screen for a second before the upgrade
                // carries on.
                System.Threading.Thread.Sleep(1000);

                var myPath = Application.ExecutablePath;
                var myDir = Path.GetDirectoryName(myPath);

                // The manifest is looked up next to the running executable, not in the upgrade
                // folders.
                string manifestFile = Path.Combine(myDir, "manifest.yymanifest");
                File.Delete(manifestFile);
            }

            return deltaLength + startOffset;
        }

        /// <summary>
        /// Unpacks a password-protected zip package into upgradeGameDir, reporting progress from
        /// the compressed stream's position. Each entry is written to a temporary file and then
        /// moved into place. Entries whose names could leave the target folder are skipped. Returns
        /// startOffset plus the package's compressed size.
        /// </summary>
        public static long HandleUpgradeZip(string upgradeGameDir, Downloading updating, string f, long totalLength, long startOffset)
        {
            updating.label1.Text = "Extracting...";

            // Unzip the file into the upgrade game dir
            byte[] buffer = new byte[1024*4];   // 4k buffer
            // The zip password is the Base64 text of an MD5 digest, 24 characters from 16 bytes,
            // taken over the UTF-8 bytes of a fixed prefix, the package's file name and a fixed
            // suffix.
            var passGenerator = new MD5Digest();
            byte[] passKey = new byte[passGenerator.GetDigestSize()];
            // Only the file name is used, not the folder, so each package name has its own
            // password wherever the file is stored.
            byte[] passKeyData = System.Text.Encoding.UTF8.GetBytes("<KEY_PREFIX>" + Path.GetFileName(f) + "<KEY_SUFFIX>");

            passGenerator.Reset();
            passGenerator.BlockUpdate(passKeyData, 0, passKeyData.Length);
            passGenerator.Finish();
            passGenerator.DoFinal(passKey, 0);

            var strPassKey = Convert.ToBase64String(passKey);

            // make sure we use the original key, so if this was installed redundantly.
            if (Path.GetFileName(f).StartsWith("Original"))
            {
                strPassKey = "<ORIGINAL_ZIP_PASSWORD>";
            }

            Trace.Write("extracting \"{0}\" to \"{1}\"",f, upgradeGameDir);

            long totalLengthExtracted = 0;
            using (FileStream fileStreamIn = new FileStream(f, FileMode.Open))
            using (ZipInputStream zipIn = new ZipInputStream(fileStreamIn))
            {
                updating.Show();
                // The length recorded is the compressed package size, which is also what the
                // progress total is built from.
                totalLengthExtracted = fileStreamIn.Length;
                zipIn.Password = strPassKey;
                ZipEntry entry;
                int poll = 0;
                while ((entry = zipIn.GetNextEntry()) != null)
                {
                    // only update the progress every 8 entries
                    if ((poll & 7) == 0)
                    {
                        // update the progress bar with percentage
                        int percentage = (int)((fileStreamIn.Position + startOffset) * 100L / totalLength);
                        // Progress uses the position in the compressed stream; for example,
                        // position 300 with startOffset 200 and total 1000 shows "500 / 1000 -
                        // 50%".
                        updating.UpdateSubLabel(string.Format("{0} / {1} - {2}%", fileStreamIn.Position + startOffset, totalLength, percentage));
                        updating.UpdateForm(percentage);
                    }

                    // Rejected entries still advance poll so the progress cadence stays the same.
                    if (!IsEntryNameWithinDir(entry.Name))
                    {
                        Trace.Write("Skipping zip entry outside the upgrade directory {0}", entry.Name);
                        poll++;
                        continue;
                    }

                    // Forward slashes from the zip name are turned into backslashes after joining,
                    // so the folder test and the long-path prefix below see Windows separators.
                    string outputPath = Path.Combine(upgradeGameDir, entry.Name).Replace('/', '\\');
                    if (entry.IsDirectory)
                    {
                        if (!Directory.Exists(outputPath))
                        {
                            Trace.Write("Creating directory {0}", outputPath);
                            // The long-path form lets deeply nested folders be created past the
                            // usual path-length limit.
                            DirectoryCreateDirectory(outputPath);
                        }
                    }
                    else
                    {
                        Trace.Write("Creating file {0}", outputPath);
                        // GetTempFileName creates an empty file in the user's temp folder; the
                        // entry is written there so the real target is replaced only after a full
                        // write.
                        string tmpFile = Path.GetTempFileName();
                        try
                        {
                            using (FileStream streamWriter = File.Open(tmpFile, FileMode.Create, FileAccess.ReadWrite))
                            {
                                // Any exception while writing is logged and the entry skipped
                                // below, so outputPath keeps what it had.
                                ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(zipIn, streamWriter, buffer);
                            }   // ensure the file is closed 
                        }
                        catch (Exception e)
                        {
                            Trace.Write("Exception while creating file from zip {0} : {1}", outputPath, e.ToString());
                            File.Delete(tmpFile);
                            poll++;
                            continue;
                        }

                        // Start write the output
                        try
                        {
                            string outDir = Path.GetDirectoryName(outputPath);
                            if (!Directory.Exists(outDir))
                            {
                                Directory.CreateDirectory(outDir);
                            }
                            // File.Move fails when the target exists, so an older copy is removed
                            // first.
                            if (File.Exists(outputPath))
                            {
                                File.Delete(outputPath);
                            }
                            File.Move(tmpFile, outputPath);
                        }
                        catch (IOException e)
                        {
                            // Only IOException is caught here; other exceptions from the move
                            // leave the method.
                            Trace.Write("IOException while moving file {0} to outputPath : {1}", tmpFile, outputPath, e.ToString());
                        }
                    }
                    poll++;
                }
            }

            // The caller's next offset comes from this compressed size, not from bytes written.
            return startOffset + totalLengthExtracted;
        }

        /// <summary>
        /// Recursively copies _sourceDir into _destDir, overwriting files, and deletes each source
        /// file and then the emptied source directory. Any exception stops the copy: it is logged
        /// and passed on, so a partial copy is not taken for a finished one.
        /// </summary>
        public static void CopyDirFromDir(string _destDir, string _sourceDir)
        {
            try
            {
                Trace.Write("CopyDirFromDir {0} to {1}",_sourceDir, _destDir);

                // The destination may already exist, as when merging into a live install; files
                // there that the source lacks are kept.
                if (!Directory.Exists(_destDir))
                {
                    Directory.CreateDirectory(_destDir);
                }

                // copy the directories first
                var dirs = Directory.GetDirectories(_sourceDir);
                int poll = 0;

                // Each subfolder is handled recursively first, so it is copied and removed before
                // the parent's own files.
                foreach (var d in dirs)
                {
                    var newDir = Path.Combine(_destDir, Path.GetFileName(d));
                    var srcDir = Path.Combine(_sourceDir, Path.GetFileName(d));
                    CopyDirFromDir(newDir,srcDir);
                    if ((poll % 16) == 0)
                    {
                        Application.DoEvents();
                        poll++;
                    }
                }

                // then the files
                var files = Directory.GetFiles(_sourceDir);
                foreach (var f in files)
                {
                    var newFile = Path.Combine(_destDir, Path.GetFileName(f));
                    Trace.Write("CopyFile {0} to {1}",f, newFile);
                    // CopyFile overwrites any same-named file in the destination and retries while
                    // the target is locked.
                    CopyFile(f, newFile);
                    Trace.Write("DeleteFile {0}",f);
                    DeleteFile(f);

                    if ((poll % 16) == 0)
                    {
                        Application.DoEvents();
                        poll++;
                    }
                }
                // delete the child directory - now it is empty
                Trace.Write("DeleteDir {0}",_sourceDir);
                // The folder is now empty, since every subfolder removed itself and every file was
                // deleted, so a non-recursive delete is enough.
                DeleteDirectory(_sourceDir);
            }
            catch (Exception e)
            {
                Trace.Write("CopyDirFromDir {0} to {1} Exception {2}",_sourceDir,_destDir, e.ToString());
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Retries until the copy succeeds and dest exists, for example while a killed process
        /// still holds the file. IOException is retried every 100 ms, 50 times at most, and then
        /// escapes to the caller, as other exceptions such as access denied do.
        /// </summary>
        public static void CopyFile(string f, string dest)
        {
            bool copied = false;
            int retryCount = 0;

            while (!copied)
            {
                try
                {
                    File.Copy(f, dest, true);

                    // ensure the process doesn't change before copy is complete
                    copied = File.Exists(dest);
                }
                catch (IOException e)
                {
                    // Only the first failure is logged in full, and the number of retries is
                    // logged once after success.
                    if (retryCount == 0)
                    {
                        Trace.Write("Copy File {0}->{1} :: Caught IOException : {2}", f, dest, e.ToString());
                    }
                    retryCount++;
                    if (retryCount >= 50)
                    {
                        throw;
                    }
                    Thread.Sleep(100);
                }
            }

            if (retryCount > 0)
            {
                Trace.Write("Copy File {0}->{1} :: Caught IOException : happened {2} times", f, dest, retryCount);
            }
        }            

        /// <summary>
        /// Deletes a file, retrying immediately after each IOException until the delete succeeds;
        /// other exceptions leave the method. File.Delete does not throw for a missing file, so a
        /// file that is already gone counts as deleted.
        /// </summary>
        static void DeleteFile(string f)
        {
            bool deleted = false;
            int retryCount = 0;
            int poll = 1;

            while (!deleted)
            {
                try
                {
                    File.Delete(f);
                    
                    if ((poll % 16) == 0)
                    {
                        Application.DoEvents();
                        poll++;
                    }

                    deleted = true;
                }
                catch (IOException e)
                {
                    if (retryCount == 0)
                    {
                        Trace.Write("DeleteFile {0} - Caught IOException : {1}", f, e.ToString());
                    }
                    retryCount++;
                }
            }

            if (retryCount > 0)
            {
                Trace.Write("Delete File {0} :: Caught IOException : happened {1} times", f, retryCount);
            }
        }

        /// <summary>
        /// Removes an empty folder and retries after every IOException; a folder that still has
        /// contents raises IOException on each attempt. Other exceptions leave the method.
        /// </summary>
        public static void DeleteDirectory(string f)
        {
            bool deleted = false;
            int retryCount = 0;
            int poll = 1;

            while (!deleted)
            {
                try
                {
                    Directory.Delete(f);
                    
                    if ((poll % 16) == 0)
                    {
                        Application.DoEvents();
                        poll++;
                    }

                    deleted = true;
                }
                catch (IOException e)
                {
                    if (retryCount == 0)
                    {
                        Trace.Write("DeleteDirectory {0} - Caught IOException : {1}", f, e.ToString());
                    }
                    retryCount++;
                }
            }

            if (retryCount > 0)
            {
                Trace.Write("Delete Directory {0} :: Caught IOException : happened {1} times", f, retryCount);
            }
        }

        /// <summary>
        /// Deletes every file and subfolder inside f and leaves f itself in place. Any IOException
        /// restarts the whole listing, so entries already removed are not tried again.
        /// </summary>
        public static void DeleteNonEmptyDirectory(string f)
        {
            bool deleted = false;
            int retryCount = 0;
            int poll = 0;

            while (!deleted)
            {
                try
                {
                    // Delete all files/folder in directory
                    var files = Directory.GetFiles(f);
                    var dirs = Directory.GetDirectories(f);
                    foreach (var file in files)
                    {
                        // The read-only flag is cleared first, because File.Delete refuses
                        // read-only files.
                        File.SetAttributes(file, FileAttributes.Normal);
                        DeleteFile(file);
                        if ((poll % 16) == 0)
                        {
                            Application.DoEvents();
                            poll++;
                        }
                    }

                    // Then delete any directories found inside
                    foreach (var dir in dirs)
                    {
                        // Each subfolder is emptied first and then removed with the non-recursive
                        // delete.
                        DeleteNonEmptyDirectory(dir);
                        DeleteDirectory(dir);
                        if ((poll % 16) == 0)
                        {
                            Application.DoEvents();
                            poll++;
                        }
                    }
                    // eventually delete the whole thing
                    deleted = true;
                }
                catch (IOException e)
                {
                     if (retryCount == 0)
                    {
                        Trace.Write("DeleteNonEmptyDirectory {0} - Caught IOException : {1}", f, e.ToString());
                    }
                    retryCount++;
                }
            }

            if (retryCount > 0)
            {
                Trace.Write("DeleteNonEmptyDirectory {0} :: Caught IOException : happened {1} times", f, retryCount);
            }
        }

        /// <summary>
        /// Copies _source into _destDir under its own name when the target is missing or its last
        /// write time in UTC is earlier than the source's. For example, a source written at 10:05
        /// replaces a target from 10:00, while equal times leave the target alone.
        /// </summary>
        private static void CopyIfNotExists(String _source, String _destDir)
        {
            var destFile = Path.Combine(_destDir, Path.GetFileName(_source));
            if ((!File.Exists(destFile)) || DateTime.Compare(File.GetLastWriteTimeUtc(_source), File.GetLastWriteTimeUtc(destFile)) > 0)
            {
                if (!File.Exists(destFile))
                {
                    Trace.Write("Executable does not exist in {0}", destFile);
                }
                else
                {
                    Trace.Write("This executable \"{0}\" is newer than \"{1}\"", _source, destFile);
                }
                SparkleUpdate.CopyFile(_source, destFile);
            }

        }

        /// <summary>
        /// Rejects rooted names such as C:\x or \x. It also rejects any segment containing ".."
        /// that is made only of dots and spaces, so "../a" and "a\.. \b" are refused, while "a..b"
        /// is allowed.
        /// </summary>
        private static bool IsEntryNameWithinDir(string _name)
        {
            if (Path.IsPathRooted(_name))
            {
                return false;
            }
            foreach (var segment in _name.Split('/', '\\'))
            {
                if (segment.IndexOf("..") >= 0 && segment.TrimEnd(' ', '.').Length == 0)
                {
                    return false;
                }
            }
            return true;
        }

        private static void DirectoryCreateDirectory(string _directory)
        {
            // The \\?\ prefix passes the path through without normalisation and lifts the usual
            // length limit, so the path must already be absolute with backslashes.
            string formattedPath = "\\\\?\\" + _directory;   
            bool b = NativeMethods.CreateDirectory(formattedPath, IntPtr.Zero);
            if (!b)
            {
                // A false result is turned into an exception carrying the last Win32 error code;
                // the zip loop does not catch it, so it stops the extraction.
                throw new Exception(string.Format("DirectoryCreateDirectory( '{0}' ) failed with error = {1}", formattedPath, Marshal.GetLastWin32Error()));
            }
        }
        #endregion
    }
}
