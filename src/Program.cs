using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Updater
{
    static class Program
    {
        /// <summary>
        /// The user's license; null when there is none.
        /// </summary>
        public static License License { get; set; }

        /// <summary>
        /// "Original", the release itself, is always valid; any other module only when the
        /// license lists it.
        /// </summary>
        public static bool LicenseModuleValid(string _module)
        {
            if (String.Compare(_module, "Original", true) == 0)
            {
                return true;
            }
            return License != null && License.Modules.Exists(m => String.Compare(m, _module, true) == 0);
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // From the install folder this applies the staged upgrades, starts the per-user copy and exits.
            SparkleUpdate update = SparkleUpdate.Create();

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            License = License.FromFile(Path.Combine(localAppData, Path.GetFileNameWithoutExtension(Application.ExecutablePath), "license.txt"));

            foreach (string arg in args)
            {
                if (arg.StartsWith("--YYMissingModules="))
                {
                    update.ResolveMissingModule(arg.Substring("--YYMissingModules=".Length).Split(','));
                    return;
                }
            }

            update.Updating = true;
            update.CheckForUpdatesInBackground();
            while (update.Updating)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
        }
    }
}
