using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Autodesk.AutoCAD.AcSeamless
{
    /// <summary>
    /// One UI item that an update brings or changes, to be badged while its update is new. Which id
    /// finds it depends on its kind: see Highlight.highlightItem.
    /// </summary>
    [Serializable]
    public class HighlightItem
    {
        public uint UpdateVersion { get; set; }
        public ItemTypes ItemType { get; set; }
        /// <summary>Full name of the item's type, for WPF items.</summary>
        public string TypeName { get; set; }
        public string Id { get; set; }
        public string ElementID { get; set; }
        public string MenuMacroID { get; set; }
        public string HelpID { get; set; }
        public string DialogId { get; set; }
        /// <summary>A HighlightMode name; empty gives the plain badge.</summary>
        public string Reason { get; set; }
        /// <summary>Where the badge sits on a WPF item, a Util.AdornerPosition name.</summary>
        public string Position { get; set; }
    }

    /// <summary>
    /// The highlights file that the product info names (HighlightsFile, e.g. Update\acad.update):
    /// every item of every update.
    /// </summary>
    [Serializable]
    [XmlRoot("Highlights")]
    public class HighlightList
    {
        [XmlElement("HighlightItem")]
        public List<HighlightItem> Items { get; set; } = new List<HighlightItem>();

        /// <summary>Null when the file is missing; a file that does not parse throws.</summary>
        public static HighlightList LoadXML(string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            using (FileStream fs = File.OpenRead(filePath))
            {
                return new XmlSerializer(typeof(HighlightList)).Deserialize(fs) as HighlightList;
            }
        }
    }
}
