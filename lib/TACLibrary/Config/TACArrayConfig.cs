/*
 * Reads and writes an array type's configuration XML with LINQ to XML. Load parses the root into a
 * TACArrayConfig that holds one TACArrayConfigVersion per Version element and an optional
 * algorithm setting. Save rebuilds the whole document from those objects and overwrites FilePath.
 * Each version converts itself to and from its own element, and Clone reuses that pair to copy
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace TACLibrary.Config
{
    /// <summary>
    /// The configuration of one array type, read from &lt;LibraryPath&gt;/&lt;arrayType&gt;.config:
    /// <c>&lt;ArrayConfig ArrayType&gt;</c> holding <c>&lt;Version Name TimestampUTC&gt;</c> elements (each a
    /// <c>&lt;ProbesetSummarize&gt;</c> with <c>&lt;LibraryFile Name/&gt;</c> and <c>&lt;Method Name ChpFileSuffix/&gt;</c>)
    /// and <c>&lt;AlgorithmSettings&gt;</c> with one <c>&lt;Parameter&gt;</c> per algorithm parameter.
    /// </summary>
    public class TACArrayConfig
    {
        /// <summary>
        /// Appended to an array type to form its file name, e.g. "X" gives "X.config"; the
        /// downloader builds the name it fetches the same way.
        /// </summary>
        public const string FileExtension = ".config";

        public string ArrayType { get; set; }
        public string FilePath { get; private set; }
        public List<TACArrayConfigVersion> Versions { get; set; } = new List<TACArrayConfigVersion>();
        public TACAlgorithmSetting AlgorithmSetting { get; set; }

        /// <summary>
        /// XDocument.Load throws when the file is missing or not well-formed. arrayType comes from
        /// the caller, not from the root's ArrayType attribute. A missing AlgorithmSettings element
        /// gives a null AlgorithmSetting.
        /// </summary>
        internal static TACArrayConfig Load(string path, string arrayType)
        {
            XElement root = XDocument.Load(path).Root;
            XElement settings = root.Element("AlgorithmSettings");
            return new TACArrayConfig
            {
                ArrayType = arrayType,
                FilePath = path,
                Versions = root.Elements("Version").Select(TACArrayConfigVersion.FromXml).ToList(),
                AlgorithmSetting = settings == null ? null : TACAlgorithmSetting.FromXml(settings)
            };
        }

        /// <summary>Writes the configuration back to the file it was read from.</summary>
        public void Save()
        {
            // The whole file is regenerated from the objects, so anything Load did not read is not
            // written back. A null AlgorithmSetting adds no element, and ArrayType must be
            // non-null because XAttribute rejects a null value.
            new XDocument(new XElement("ArrayConfig",
                new XAttribute("ArrayType", ArrayType),
                Versions.Select(v => v.ToXml()),
                AlgorithmSetting == null ? null : AlgorithmSetting.ToXml())).Save(FilePath);
        }
    }

    public class TACArrayConfigVersion
    {
        public string Version { get; set; }
        public DateTime TimestampUTC { get; set; }
        public ProbesetSummarize ProbesetSummarize { get; set; } = new ProbesetSummarize();

        public TACArrayConfigVersion Clone()
        {
            // Round-trips through XML, so the copy gets new lists and new method objects; editing
            // it leaves this version untouched.
            return FromXml(ToXml());
        }

        /// <summary>
        /// Each Version element needs a ProbesetSummarize child and a TimestampUTC attribute in XML
        /// date-time form, or the calls below throw. LibraryFile and Method entries keep their
        /// document order.
        /// </summary>
        internal static TACArrayConfigVersion FromXml(XElement e)
        {
            XElement ps = e.Element("ProbesetSummarize");
            return new TACArrayConfigVersion
            {
                Version = (string)e.Attribute("Name"),
                TimestampUTC = XmlConvert.ToDateTime((string)e.Attribute("TimestampUTC"), XmlDateTimeSerializationMode.Utc),
                ProbesetSummarize = new ProbesetSummarize
                {
                    LibraryFiles = ps.Elements("LibraryFile").Select(f => (string)f.Attribute("Name")).ToList(),
                    Methods = ps.Elements("Method").Select(m => new ProbesetSummarizeMethod
                    {
                        Name = (string)m.Attribute("Name"),
                        ChpFileSuffix = (string)m.Attribute("ChpFileSuffix")
                    }).ToList()
                }
            };
        }

        /// <summary>
        /// The inverse of FromXml, with the timestamp written in UTC form. Version, every library
        /// file name, and each method's Name and ChpFileSuffix must be non-null, since XAttribute
        /// rejects null values.
        /// </summary>
        internal XElement ToXml()
        {
            return new XElement("Version",
                new XAttribute("Name", Version),
                new XAttribute("TimestampUTC", XmlConvert.ToString(TimestampUTC, XmlDateTimeSerializationMode.Utc)),
                new XElement("ProbesetSummarize",
                    ProbesetSummarize.LibraryFiles.Select(f => new XElement("LibraryFile", new XAttribute("Name", f))),
                    ProbesetSummarize.Methods.Select(m => new XElement("Method",
                        new XAttribute("Name", m.Name), new XAttribute("ChpFileSuffix", m.ChpFileSuffix)))));
        }
    }

    public class ProbesetSummarize
    {
        public List<ProbesetSummarizeMethod> Methods { get; set; } = new List<ProbesetSummarizeMethod>();
        public List<string> LibraryFiles { get; set; } = new List<string>();

        /// <summary>The first library file ending in .pgf, or null.</summary>
        public string GetPGFFileName()
        {
            return LibraryFiles.FirstOrDefault(f => f.EndsWith(".pgf", StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ProbesetSummarizeMethod
    {
        public string Name { get; set; }
        public string ChpFileSuffix { get; set; }
    }
}
