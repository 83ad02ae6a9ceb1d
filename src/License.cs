using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Updater
{
    /// <summary>
    /// The user's license, kept as a text file: the pass phrase on the first line, then a module
    /// name on each further line. The download server checks the pass phrase.
    /// </summary>
    class License
    {
        public string FileName { get; private set; }
        public string PassPhrase { get; private set; }
        public List<string> Modules { get; private set; }

        /// <summary>
        /// null when there is no license file
        /// </summary>
        public static License FromFile(string _fileName)
        {
            if (!File.Exists(_fileName))
            {
                return null;
            }
            var lines = File.ReadAllLines(_fileName).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            return new License
            {
                FileName = _fileName,
                PassPhrase = lines.FirstOrDefault() ?? string.Empty,
                Modules = lines.Skip(1).ToList(),
            };
        }
    }
}
