using System;
using System.Collections.Generic;
using System.IO;

namespace Updater
{
    /// <summary>
    /// Fetches the feed and the files of an update, checks them and puts them in place.
    /// </summary>
    internal interface ISparkleUpdateDriver
    {
        SparkleFile DownloadUpdateFile(SparkleUpdate _update, string _urlforUpdate);

        SparkleFileEntry GetBestFileEntry(SparkleUpdate _update, SparkleFile _file);

        List<KeyValuePair<SparkleFileEntry, Stream>> DownloadFile(SparkleUpdate _update, SparkleFileEntry _entry, ISparkleDelegate _delegate, DownloadDecisionDelegate _decide, bool _fForceClose);

        bool VerifyFileSignature(SparkleUpdate _update, SparkleFileEntry _fileEntry, List<KeyValuePair<SparkleFileEntry, Stream>> _files);

        void InstallFileEntry(SparkleUpdate _update, SparkleFileEntry _fileEntry, List<KeyValuePair<SparkleFileEntry, Stream>> _files);

        void RelaunchApp(string _appName, string _arguments);
    }
}
