using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Updater
{
    /// <summary>
    /// The delegate that the program creates: the feed address from App.config, the user's
    /// question and the progress window.
    /// </summary>
    class SparkleDefaultDelegate : ISparkleDelegate
    {
        private Downloading m_downloading;

        private static Version RunningVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        public string URLForUpdateFile(SparkleUpdate _update)
        {
            // The channel's name fills the {0} of the feed address.
            var channel = (Tools.YYBuildUtils.eUpdateChannel)Properties.Settings.Default.UpdateChannel;
            return string.Format(ConfigurationManager.AppSettings["UpdateFeedURL"], channel);
        }

        public SparkleFile UpdateFileDownloaded(SparkleUpdate _update, SparkleFile _file)
        {
            return _file;
        }

        public bool IsNewerVersion(SparkleUpdate _update, string _version)
        {
            return new Version(_version) > RunningVersion;
        }

        public eDownloadChoice FileEntryFound(SparkleUpdate _update, SparkleFileEntry _entry)
        {
            string question = string.Format("Version {0} is available (you have {1}). Would you like to install it now?", _entry.EnclosureVersion, RunningVersion);
            DialogResult r = MessageBox.Show(question, "Update available", MessageBoxButtons.YesNo);
            return (r == DialogResult.Yes) ? eDownloadChoice.InstallUpdate : eDownloadChoice.SkipUpdate;
        }

        public SparkleFileEntry TryDelta(SparkleUpdate _update, SparkleFileEntry _entry)
        {
            // The manifest sits beside the install-folder executable, where HandleUpgradeDelta
            // deletes it after a failed expand.
            string exe = SparkleUpdate.OriginalFileName ?? Application.ExecutablePath;
            if (File.Exists(Path.Combine(Path.GetDirectoryName(exe), "manifest.yymanifest")))
            {
                // a delta starts from the version that it names
                string running = RunningVersion.ToString();
                foreach (var delta in _entry.DeltaSet)
                {
                    if (delta.EnclosureVersion == running)
                    {
                        Trace.Write("Using the delta from {0}", running);
                        return delta;
                    }
                }
            }
            return _entry;
        }

        public bool AboutToRelaunch(SparkleUpdate _update)
        {
            return false;
        }

        public string GetRelaunchApplicationName(SparkleUpdate _update, out string _commandLine)
        {
            // the install-folder executable applies the staged files when it starts
            _commandLine = string.Empty;
            return SparkleUpdate.OriginalFileName ?? Application.ExecutablePath;
        }

        public void NotUpdating(SparkleUpdate _update)
        {
            Trace.Write("Not updating");
        }

        public Uri GetDownloadURI(SparkleUpdate _update, SparkleFileEntry _entry)
        {
            return _entry.EnclosureUri;
        }

        public void DownloadStarting(SparkleUpdate _update)
        {
            m_downloading = new Downloading("Downloading...");
            m_downloading.Show();
            Application.DoEvents();
        }

        public bool DownloadUpdate(SparkleUpdate _update, int _percentage, long _totalRead, long _totalSize)
        {
            m_downloading.UpdateSubLabel(string.Format("{0} / {1}", _totalRead, _totalSize));
            m_downloading.UpdateForm(_percentage);
            return false;
        }

        public void DownloadEnded(SparkleUpdate _update, bool _forceClose)
        {
            m_downloading.Close();
        }

        public void DownloadError(string _message)
        {
            MessageBox.Show(_message);
        }
    }
}
