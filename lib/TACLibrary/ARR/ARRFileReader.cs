using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace TACLibrary.ARR
{
    /// <summary>Reads the attributes of a sample from an ARR file written by <see cref="SampleFileUtilities.SaveAttributes"/>.</summary>
    public class ARRFileReader
    {
        /// <summary>
        /// The attributes from the ARR beside the sample with its base name, else from an ARR in that folder
        /// whose physical array id is <paramref name="arrayID"/>; null (and arrPath unchanged) when none.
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

        /// <summary>The attributes of the first physical array (with the given id when not null); null when none or not an ARR.</summary>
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
            XElement array = doc.Descendants("PhysicalArray").FirstOrDefault(a => arrayID == null || (string)a.Attribute("ID") == arrayID);
            if (array == null)
                return null;
            arrPath = file;
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (XElement attribute in array.Elements("Attribute"))
                result[(string)attribute.Attribute("Name")] = attribute.Value;
            return result;
        }
    }
}
