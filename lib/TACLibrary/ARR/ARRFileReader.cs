using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace TACLibrary.ARR
{
    /// <summary>
    /// Reads the attributes of a sample from its ARR file, the Command Console sample file (XML, often UTF-16):
    /// ArraySetFile &gt; PhysicalArrays &gt; PhysicalArray (GUID = the array id), and ArraySetFile &gt; UserAttributes &gt;
    /// UserAttribute (Name) &gt; UserAttributeValue, the sample's attributes.
    /// </summary>
    public class ARRFileReader
    {
        /// <summary>
        /// The attributes from the ARR beside the sample with its base name, else from an ARR in that folder
        /// with a physical array whose GUID is <paramref name="arrayID"/>; null (and arrPath unchanged) when none.
        /// </summary>
        public Dictionary<string, string> GetAttributes(string filePath, string arrayID, ref string arrPath)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(filePath));
            string baseName = Path.GetFileNameWithoutExtension(filePath);
            EnumerationOptions options = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };
            string[] arrFiles = Directory.GetFiles(folder, "*.arr", options);

            string byName = arrFiles.FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), baseName, StringComparison.OrdinalIgnoreCase));
            if (byName != null)
                return Read(byName, null, ref arrPath);
            if (string.IsNullOrEmpty(arrayID))
                return null;
            foreach (string file in arrFiles)
            {
                Dictionary<string, string> attributes = Read(file, arrayID, ref arrPath);
                if (attributes != null)
                    return attributes;
            }
            return null;
        }

        /// <summary>The user attributes of the ARR (that holds the physical array with the given id when not null); null when not an ARR.</summary>
        private static Dictionary<string, string> Read(string file, string arrayID, ref string arrPath)
        {
            XDocument doc;
            try
            {
                doc = XDocument.Load(file);
            }
            catch (XmlException)
            {
                return null;
            }
            if (doc.Root.Name != "ArraySetFile")
                return null;
            if (arrayID != null && !doc.Root.Elements("PhysicalArrays").Elements("PhysicalArray").Any(a => (string)a.Attribute("GUID") == arrayID))
                return null;
            arrPath = file;
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (XElement attribute in doc.Root.Elements("UserAttributes").Elements("UserAttribute"))
                result[(string)attribute.Attribute("Name")] = (string)attribute.Element("UserAttributeValue") ?? string.Empty;
            return result;
        }
    }
}
