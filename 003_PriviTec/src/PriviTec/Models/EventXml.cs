/*
 * Bundles one parsed event: its type, an XML namespace manager for queries, the UTC time, the data
 * element and a source string.
 */
using System;
using System.Xml;
using System.Xml.Linq;

namespace PriviTec.Models
{
    public class EventXmlEnv
    {
        public enum Types
        {
            None, SoundClassification
        };

        public Types Type { get; set; }
        public XmlNamespaceManager Nsmgr { get; set; }
        public DateTime UtcTime { get; set; }
        public XElement Data { get; set; }
        public string Source { get; set; }
    }
}
