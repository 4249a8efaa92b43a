/*
 * Tests the Calvin file helpers on files written by CalvinWriter into fresh folders from
 * TestSetup.NewFolder. One test covers a GCOS CEL: the Calvin reader must refuse it, it is
 * converted in place once, and it is then read as a Calvin file with log2 signals. The other
 * covers ARR attribute files: finding one by the array id embedded in a sample file, saving
 * attributes back into it, and finding a renamed ARR on the next lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Affymetrix.Data.Calvin;
using TACLibrary.ARR;
using TACLibrary.Calvin;
using Xunit;

namespace TACAnalysisSetup.Tests
{
    public class CalvinTests
    {
        /// <summary>
        /// Returns whatever FindParameter puts in its out value for the named data header
        /// parameter, matched without regard to case.
        /// </summary>
        private static string Param(CalvinData data, string name)
        {
            string value;
            CalvinHelper.FindParameter(data.DataHeader, name, out value, StringComparison.OrdinalIgnoreCase);
            return value;
        }

        [Fact]
        public void GcosCelIsRefusedThenConvertedInPlace()
        {
            string path = Path.Combine(TestSetup.NewFolder(), "G1.CEL");
            float[] values = { 100, 200, 300, 400, 500, 600 };
            CalvinWriter.WriteXdaCel(path, "Mini-Array", 2, 3, values);
            InvalidDataException ex = Assert.Throws<InvalidDataException>(() => CalvinHelper.ReadSignals(path, out _));
            // The XDA file starts with the int 64 while Calvin files start with the byte 59, and
            // the message reports both.
            Assert.Equal("Not a Calvin file; expected magic number 59, found 64.", ex.Message);

            // The file is rewritten at the same path, so every later read below uses the unchanged
            // path.
            Assert.True(CalvinHelper.ConvertGCOSCELFile(path));
            Assert.False(CalvinHelper.ConvertGCOSCELFile(path)); // no longer a GCOS file
            using (Stream stream = File.OpenRead(path))
            {
                CalvinData data;
                CalvinProcessor.OpenCalvinData(stream, out data);
                Assert.Equal(("Mini-Array", "2", "3"), (Param(data, "affymetrix-array-type"), Param(data, "affymetrix-cel-rows"), Param(data, "affymetrix-cel-cols")));
            }
            // Signals come back as log2 of the stored intensities; for example, 100 becomes about
            // 6.64.
            Assert.Equal(values.Select(v => (float)Math.Log2(v)), CalvinHelper.ReadSignals(path, out _));
        }

        [Fact]
        public void ArrIsFoundByArrayIdAndSavingKeepsItsArrays_NewArrIsReadByTheNextImport()
        {
            string folder = TestSetup.NewFolder();
            string chp = Path.Combine(folder, "S1.rma-gene-full.chp"), arrPath = Path.Combine(folder, "Set.ARR");
            CalvinWriter.WriteChp(chp, "Mini-Array", "Mini-Array.pgf", new[] { "P1" }, new[] { 1f }, "array-2");
            File.WriteAllText(arrPath, @"<?xml version=""1.0"" encoding=""utf-16""?>
<ArraySetFile Type=""affymetrix-calvin-arraysetfile"" Version=""1.0"" GUID=""set-1"" CreatedStep=""Other"">
  <PhysicalArrays>
    <PhysicalArray Type=""affymetrix-calvin-array"" GUID=""array-1"" ArrayName=""S0""><ArrayAttribute Name=""Barcode"">B0</ArrayAttribute></PhysicalArray>
    <PhysicalArray Type=""affymetrix-calvin-array"" GUID=""array-2"" ArrayName=""S1"" />
  </PhysicalArrays>
  <UserAttributes>
    <UserAttribute Name=""Tissue"" Type=""String"" Required=""false""><UserAttributeValue>Liver</UserAttributeValue></UserAttribute>
  </UserAttributes>
</ArraySetFile>", System.Text.Encoding.Unicode);

            ARRFileReader reader = new ARRFileReader();
            string found = null;
            // An array id found in no ARR yields null; found is passed by ref and receives the ARR
            // path when a match is found.
            Assert.Null(reader.GetAttributes(chp, "array-3", ref found));
            Assert.Equal(new Dictionary<string, string> { { "Tissue", "Liver" } }, reader.GetAttributes(chp, "array-2", ref found));
            Assert.Equal(arrPath, found);

            Dictionary<string, string> attributes = new Dictionary<string, string> { { "Condition", "Tumor <1> & \"2\"" }, { "Batch", "" } };
            // Saving replaces the array's user attributes: Liver must be gone, while the set GUID
            // and the other array's Barcode stay, and <, & and quotes survive the round trip.
            SampleFileUtilities.SaveAttributes(chp, found, attributes);
            Assert.Equal(attributes, reader.GetAttributes(chp, "array-2", ref found));
            string saved = File.ReadAllText(arrPath);
            Assert.Contains("GUID=\"set-1\"", saved);
            Assert.Contains("<ArrayAttribute Name=\"Barcode\">B0</ArrayAttribute>", saved);
            Assert.DoesNotContain("Liver", saved);

            string cel = Path.Combine(folder, "S2.CEL");
            CalvinWriter.WriteCel(cel, "Mini-Array", 1, 1, new[] { 1f }, "array-9");
            found = null;
            // No ARR exists yet for this CEL, so the lookup returns null.
            Assert.Null(reader.GetAttributes(cel, "array-9", ref found));
            SampleFileUtilities.SaveAttributes(cel, SampleFileUtilities.GetDefaultARRFilePath(cel), attributes);
            // The ARR is moved off its default name; the next lookup still finds it by array id
            // and reports the new path.
            File.Move(SampleFileUtilities.GetDefaultARRFilePath(cel), Path.Combine(folder, "Other.ARR"));
            Assert.Equal(attributes, reader.GetAttributes(cel, "array-9", ref found));
            Assert.Equal(Path.Combine(folder, "Other.ARR"), found);
        }
    }
}
