/*
 * Parses an RSS update feed into a list of entries, sorted newest first. Each channel item becomes
 * one entry holding its title, an optional release-notes link, publish date and enclosure
 * attributes. Nested "delta" and "module" elements under the enclosure become child entries, and
 * modules can nest further modules and deltas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Globalization;

namespace Updater
{
    class SparkleFile
    {
        /// <summary>
        /// After construction the list is ordered by PubDate, newest first. The driver relies on
        /// this when it takes index 0 as the best entry.
        /// </summary>
        public List<SparkleFileEntry> Entries { get; private set; }

        public SparkleFile(Stream _strm)
        {
            Entries = new List<SparkleFileEntry>();

            XmlReader reader = XmlReader.Create(_strm);
            XmlDocument xmldoc = new XmlDocument();
            // With no resolver, loading the document does not fetch external DTDs or entities.
            xmldoc.XmlResolver = null;

            xmldoc.Load(reader);

            // get the namespace (this may stop working if the server uses another namespace?)
            XmlNamespaceManager nspaceMgr = new XmlNamespaceManager(xmldoc.NameTable);
            // The prefix lets XPath queries such as "sparkle:releaseNotesLink" match elements in
            // this namespace. Attribute reads further down use the literal qualified names
            // instead.
            nspaceMgr.AddNamespace("sparkle", "http://www.andymatuschak.org/xml-namespaces/sparkle");

            Random r = new Random();
            // Only item elements directly under /rss/channel are read. The Random is shared so
            // that each release-notes link gets its own value.
            var elements = xmldoc.SelectNodes("/rss/channel/item");
            foreach (XmlNode n in elements)
            {
                ParseFileEntry(nspaceMgr, r, n);
            }

            // we probabkly don't have to do this, however, the doc isn't really clear on whether
            // "Entries" is ordered as given in the file, so for now, we will sort...
            Entries.Sort((SparkleFileEntry f1, SparkleFileEntry f2) => { return DateTime.Compare(f2.PubDate, f1.PubDate); });
        }

        /// <summary>
        /// Title, pubDate and enclosure are required; a missing one throws when it is dereferenced.
        /// A length attribute that is missing or not numeric becomes 0.
        /// </summary>
        private void ParseFileEntry(XmlNamespaceManager names, Random r, XmlNode n)
        {
            XmlElement item = n as XmlElement;
            string title = item.SelectSingleNode("title").InnerText;
            XmlNode relNotesNode = item.SelectSingleNode("sparkle:releaseNotesLink", names);
            // the release-notes link is optional; an item without one has no ReleaseNotesUri
            Uri releaseNotesLink = null;
            if (relNotesNode != null)
            {
                string rurl = relNotesNode.InnerText;
                // Adds a random query parameter to avoid cached pages. For example, "notes.html"
                // becomes "notes.html?__evdaren_relnotes=<n>", and "notes.html?a=1" becomes
                // "notes.html?a=1&__evdaren_relnotes=<n>".
                releaseNotesLink = new Uri(rurl + (rurl.Contains("?") ? "&" : "?") + "__evdaren_relnotes=" + r.Next()); // stope caching
            }
            string pubDateText = item.SelectSingleNode("pubDate").InnerText;
            // Parsed with the invariant culture, so the result does not depend on the machine's
            // regional settings.
            DateTime pub = DateTime.Parse(pubDateText, CultureInfo.InvariantCulture);

            XmlElement element = item.SelectSingleNode("enclosure") as XmlElement;
            string url = element.GetAttribute("url");
            Uri updateUri = new Uri(url);
            string version = element.GetAttribute("sparkle:version");
            string type = element.GetAttribute("type");
            long length = 0;
            long.TryParse(element.GetAttribute("length"), out length);
            string dsaDigest = element.GetAttribute("sparkle:dsaSignature");

            List<SparkleFileEntry> deltaSet;
            Dictionary<string, SparkleFileEntry> modules;
            // The returned date is the one passed in, unchanged.
            pub = ParseChildEntries(releaseNotesLink, pub, element, out deltaSet, out modules);

            var entry = new SparkleFileEntry(title, releaseNotesLink, pub, updateUri, version, type, length, dsaDigest, deltaSet, modules);
            Entries.Add(entry);
        }

        /// <summary>
        /// Fills the delta list and module dictionary from the enclosure's direct child elements,
        /// recursing into module elements. Children inherit the parent's release-notes URI and
        /// publish date.
        /// </summary>
        static DateTime ParseChildEntries(Uri releaseNotesUri, DateTime time, XmlElement enclosure, out List<SparkleFileEntry> deltaSet, out Dictionary<string, SparkleFileEntry> modules)
        {
            deltaSet = new List<SparkleFileEntry>();
            modules = new Dictionary<string, SparkleFileEntry>();

            foreach (XmlNode n in enclosure.ChildNodes)
            {
                XmlElement item = n as XmlElement;

                // comments and text between the child elements are not elements: skipped
                switch (item?.Name)
                {
                    // Delta entries are titled "delta" and never have children of their own.
                    case "delta":
                        {
                            string url = item.GetAttribute("url");
                            Uri updateUri = new Uri(url);
                            string version = item.GetAttribute("sparkle:version");
                            string dsaDigest = item.GetAttribute("sparkle:dsaSignature");
                            long length = 0;
                            long.TryParse(item.GetAttribute("length"), out length);

                            var deltaEntry = new SparkleFileEntry("delta", releaseNotesUri, time, updateUri, version, "delta", length, dsaDigest, null, null);

                            deltaSet.Add(deltaEntry);
                        }
                        break;
                    // A module uses its name attribute as both title and dictionary key. A second
                    // module with the same name at the same level makes Dictionary.Add throw.
                    case "module":
                        {
                            string url = item.GetAttribute("url");
                            Uri updateUri = new Uri(url);
                            string version = item.GetAttribute("sparkle:version");
                            string dsaDigest = item.GetAttribute("sparkle:dsaSignature");
                            long length = 0;
                            long.TryParse(item.GetAttribute("length"), out length);
                            string name = item.GetAttribute("name");

                            List<SparkleFileEntry> subDeltaSet;
                            Dictionary<string, SparkleFileEntry> subModules;
                            ParseChildEntries(releaseNotesUri, time, item, out subDeltaSet, out subModules);

                            var moduleEntry = new SparkleFileEntry(name, releaseNotesUri, time, updateUri, version, "module", length, dsaDigest, subDeltaSet, subModules);
                            modules.Add(name, moduleEntry);
                        }
                        break;
                    default:
                        break;
                }


            }
            // The date comes back as given; the caller keeps this return value.
            return time;
        }
    }

    /// <summary>
    /// An immutable record of one feed item, delta or module. Modules maps module names to child
    /// entries and may be null for entries built without children.
    /// </summary>
    public class SparkleFileEntry
    {
        public string Title { get; private set; }

        public Uri ReleaseNotesUri { get; private set; }

        public DateTime PubDate { get; private set; }

        public Uri EnclosureUri { get; private set; }

        public string EnclosureVersion { get; private set; }

        public string EnclosureType { get; private set; }

        public long EnclosureLength { get; private set; }

        public string EnclosureSignature { get; private set; }

        public List<SparkleFileEntry> DeltaSet { get; private set; }

        public Dictionary<string, SparkleFileEntry> Modules { get; private set; }

        public SparkleFileEntry(string _title, Uri _releaseNotesUri, DateTime _pub, Uri _enclosureUri, string _enclosureVer, string _enclosureType, long _enclosureLength, string _enclosureSig, List<SparkleFileEntry> _deltaSet, Dictionary<string, SparkleFileEntry> _modules)
        {
            Title = _title;
            ReleaseNotesUri = _releaseNotesUri;
            PubDate = _pub;
            EnclosureUri = _enclosureUri;
            EnclosureVersion = _enclosureVer;
            EnclosureType = _enclosureType;
            EnclosureLength = _enclosureLength;
            EnclosureSignature = _enclosureSig;
            DeltaSet = _deltaSet;
            Modules = _modules;
        }


        /// <summary>
        /// Modules is not part of this text.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Title={0}, ReleaseNotesUri={1}, PubDate={2}, EnclosureUri={3}, EnclosureVersion={4}, EnclosureType={5}, EnclosureLength={6}, EnclosureSignature={7}, DeltaSet={8}", Title, ReleaseNotesUri, PubDate,  EnclosureUri, EnclosureVersion, EnclosureType, EnclosureLength, EnclosureSignature, DeltaSet);
        }

    }

}
