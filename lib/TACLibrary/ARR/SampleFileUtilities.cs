using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Affymetrix.Data.Calvin;
using TACLibrary.Calvin;

namespace TACLibrary.ARR
{
    /// <summary>Writes the attributes of a sample into its ARR file (the format is described at <see cref="ARRFileReader"/>).</summary>
    public static class SampleFileUtilities
    {
        public static string GetDefaultARRFilePath(string filePath)
        {
            // Swaps only the extension: "x/S1.CEL" gives "x/S1.ARR", and a name with no extension
            // gets ".ARR" appended.
            return Path.ChangeExtension(filePath, ".ARR");
        }

        /// <summary>
        /// Replaces the UserAttributes of an existing ARR and keeps the rest of it; where there is none, writes a new
        /// ArraySetFile with one PhysicalArray (GUID = the array id read from the sample file) and the UserAttributes.
        /// </summary>
        public static void SaveAttributes(string filePath, string arrFilePath, Dictionary<string, string> attributes)
        {
            // Null values are written as empty text, and every attribute is stored as a
            // non-required String.
            XElement userAttributes = new XElement("UserAttributes", attributes.Select(pair =>
                new XElement("UserAttribute", new XAttribute("Name", pair.Key), new XAttribute("Type", "String"), new XAttribute("Required", "false"),
                    new XElement("UserAttributeValue", pair.Value ?? string.Empty))));

            // When an ARR exists, the sample file is never opened and only the attributes change.
            if (File.Exists(arrFilePath))
            {
                XDocument existing = XDocument.Load(arrFilePath);
                // Only the first UserAttributes element is replaced; any others stay in the file.
                XElement old = existing.Root.Element("UserAttributes");
                if (old != null)
                    old.ReplaceWith(userAttributes);
                else
                    existing.Root.Add(userAttributes);
                existing.Save(arrFilePath);
                return;
            }

            string arrayId;
            using (Stream stream = File.OpenRead(filePath))
            {
                CalvinData data;
                CalvinProcessor.OpenCalvinData(stream, out data);
                CalvinHelper.GetArrayInfo(data, out _, out _, out arrayId);
            }

            XElement array = new XElement("PhysicalArray", new XAttribute("Type", "affymetrix-calvin-array"));
            // With no array header arrayId is null, and SetAttributeValue with null leaves GUID
            // out.
            array.SetAttributeValue("GUID", arrayId);
            array.SetAttributeValue("ArrayName", Path.GetFileNameWithoutExtension(filePath));
            XElement root = new XElement("ArraySetFile", new XAttribute("Type", "affymetrix-calvin-arraysetfile"), new XAttribute("Version", "1.0"),
                new XAttribute("GUID", Guid.NewGuid().ToString()), new XElement("PhysicalArrays", array), userAttributes);
            new XDocument(new XDeclaration("1.0", "utf-16", null), root).Save(arrFilePath);
        }
    }
}
