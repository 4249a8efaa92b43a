using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Affymetrix.Data.Calvin;
using TACLibrary.Calvin;

namespace TACLibrary.ARR
{
    /// <summary>
    /// Writes ARR files: plain XML, one physical array with its array id and attributes:
    /// &lt;ArraySetFile&gt;&lt;PhysicalArray ID="..."&gt;&lt;Attribute Name="..."&gt;value&lt;/Attribute&gt;...
    /// </summary>
    public static class SampleFileUtilities
    {
        /// <summary>The ARR beside the sample file, with its base name.</summary>
        public static string GetDefaultARRFilePath(string filePath)
        {
            return Path.ChangeExtension(filePath, ".ARR");
        }

        /// <summary>Writes (or rewrites) the ARR of a sample with the array id read from the sample file.</summary>
        public static void SaveAttributes(string filePath, string arrFilePath, Dictionary<string, string> attributes)
        {
            string arrayType, fileId, arrayId;
            using (Stream stream = File.OpenRead(filePath))
            {
                CalvinData data;
                CalvinProcessor.OpenCalvinData(stream, out data);
                CalvinHelper.GetArrayInfo(data, out arrayType, out fileId, out arrayId);
            }

            XElement array = new XElement("PhysicalArray");
            if (arrayId != null)
                array.SetAttributeValue("ID", arrayId);
            foreach (KeyValuePair<string, string> pair in attributes)
                array.Add(new XElement("Attribute", new XAttribute("Name", pair.Key), pair.Value ?? string.Empty));
            new XDocument(new XElement("ArraySetFile", array)).Save(arrFilePath);
        }
    }
}
