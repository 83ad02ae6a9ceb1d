using System;

namespace Updater
{
    /// <summary>
    /// What the user chose when a newer version was found.
    /// </summary>
    public enum eDownloadChoice
    {
        InstallUpdate,
        SkipUpdate,
    }

    /// <summary>
    /// Decides whether a file is downloaded: "Original" for the release itself, else the module's name.
    /// </summary>
    internal delegate bool DownloadDecisionDelegate(string moduleName);

    /// <summary>
    /// The decisions and the user interface of an update.
    /// </summary>
    internal interface ISparkleDelegate
    {
        string URLForUpdateFile(SparkleUpdate _update);

        SparkleFile UpdateFileDownloaded(SparkleUpdate _update, SparkleFile _file);

        bool IsNewerVersion(SparkleUpdate _update, string _version);

        eDownloadChoice FileEntryFound(SparkleUpdate _update, SparkleFileEntry _entry);

        SparkleFileEntry TryDelta(SparkleUpdate _update, SparkleFileEntry _entry);

        /// <summary>
        /// true cancels the install and relaunch
        /// </summary>
        bool AboutToRelaunch(SparkleUpdate _update);

        string GetRelaunchApplicationName(SparkleUpdate _update, out string _commandLine);

        void NotUpdating(SparkleUpdate _update);

        Uri GetDownloadURI(SparkleUpdate _update, SparkleFileEntry _entry);

        void DownloadStarting(SparkleUpdate _update);

        /// <summary>
        /// true cancels the download
        /// </summary>
        bool DownloadUpdate(SparkleUpdate _update, int _percentage, long _totalRead, long _totalSize);

        void DownloadEnded(SparkleUpdate _update, bool _forceClose);

        void DownloadError(string _message);
    }
}
