using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace TACLibrary
{
    /// <summary>
    /// A request from the TAC viewer (another program) to analyze a set of samples again, written as XML into the setting "ReanalyzeData".
    /// </summary>
    public class ReanalyzePayload
    {
        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(ReanalyzePayload));

        [XmlArrayItem("Column")]
        public List<string> Columns { get; set; }

        [XmlArrayItem("Row")]
        public List<ReanalyzeRow> Rows { get; set; }

        /// <summary>
        /// The payload, or null when the text is not one.
        /// </summary>
        public static ReanalyzePayload Deserialize(string text)
        {
            try
            {
                using (StringReader reader = new StringReader(text))
                    return (ReanalyzePayload)_serializer.Deserialize(reader);
            }
            catch
            {
                return null;
            }
        }
    }

    public class ReanalyzeRow
    {
        [XmlAttribute]
        public string FilePath { get; set; }

        [XmlArrayItem("Attribute")]
        public List<ReanalyzeAttribute> KVPs { get; set; }
    }

    public class ReanalyzeAttribute
    {
        [XmlAttribute]
        public string Key { get; set; }

        [XmlAttribute]
        public string Value { get; set; }
    }
}
