using System;
using System.Collections.Generic;
using System.IO;

namespace Updater
{
    /// <summary>
    /// One installed file: its name (the feed entry's title), and Guid followed by Type is the
    /// file's name in the UpgradeZip folder.
    /// </summary>
    class InstallReceiptElement
    {
        public string Name { get; private set; }
        public string Guid { get; private set; }
        public string Type { get; private set; }

        public InstallReceiptElement(string _name, string _guid, string _type)
        {
            Name = _name;
            Guid = _guid;
            Type = _type;
        }
    }

    /// <summary>
    /// The list of installed files, kept as install.yyreceipt: one element a line, its name, guid
    /// and type separated by tabs.
    /// </summary>
    class InstallReceipt
    {
        public Dictionary<string, InstallReceiptElement> Elements { get; private set; }

        public InstallReceipt()
        {
            Elements = new Dictionary<string, InstallReceiptElement>();
        }

        public void AddElement(string _name, string _guid, string _type)
        {
            AddElement(new InstallReceiptElement(_name, _guid, _type));
        }

        /// <summary>
        /// An element under a name already held replaces the older one.
        /// </summary>
        public void AddElement(InstallReceiptElement _element)
        {
            Elements[_element.Name] = _element;
        }

        public void ToFile(string _path)
        {
            var lines = new List<string>();
            foreach (var element in Elements.Values)
            {
                lines.Add(string.Join("\t", element.Name, element.Guid, element.Type));
            }
            File.WriteAllLines(_path, lines);
        }

        /// <summary>
        /// A missing file gives an empty receipt: the first upgrade has no install receipt yet.
        /// </summary>
        public static InstallReceipt FromFile(string _path)
        {
            var receipt = new InstallReceipt();
            if (File.Exists(_path))
            {
                foreach (var line in File.ReadAllLines(_path))
                {
                    var parts = line.Split('\t');
                    if (parts.Length == 3)
                    {
                        receipt.AddElement(parts[0], parts[1], parts[2]);
                    }
                }
            }
            return receipt;
        }
    }
}
