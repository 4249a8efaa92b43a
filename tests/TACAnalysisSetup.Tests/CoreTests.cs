/*
 * Checks several library helpers in isolation: illegal-character detection with the default and
 * strict sets, mapping of CHP file names to CHP types and to supported analysis types, natural
 * ordering of sample names, number parsing and prefix trimming, attribute-table factor levels and
 * column removal, and reading a reanalysis payload back from XML. Each test builds its input
 * inline and asserts on return values, so the tests share no state and can run in any order.
 */
using System;
using System.Linq;
using TACLibrary;
using Xunit;

namespace TACAnalysisSetup.Tests
{
    public class CoreTests
    {
        [Fact]
        public void IllegalCharacters_DefaultAndStrictSets()
        {
            // c is passed by ref; after a failed check the tests read the illegal character that
            // was found from it.
            char c = ' ';
            // True means the text is acceptable: with the default set a slash passes, while a tab
            // fails and is written into c.
            Assert.True(Utils.CheckForIllegalCharacter("Treatment/Dose", ref c));
            Assert.False(Utils.CheckForIllegalCharacter("Dose\t2", ref c));
            Assert.Equal('\t', c);
            // The strict set rejects the slash that the default set allowed, and it also rejects a
            // double quote.
            Assert.False(Utils.CheckForIllegalCharacter("Treatment/Dose", ref c, Utils.GetStrictIllegalCharacters()));
            Assert.Equal('/', c);
            Assert.False(Utils.CheckForIllegalCharacter("say \"x\"", ref c, Utils.GetStrictIllegalCharacters()));
            Assert.Equal('"', c);
        }

        [Fact]
        public void ChpTypes_DecideTheSupportedAnalysisTypes()
        {
            // The expected results take the type from the dot-separated part between the sample
            // name and the .chp extension; a name without that part, or a CEL name, gives an empty
            // string.
            Assert.Equal("rma-gene-full", Utils.GetChpTypeString("S1.rma-gene-full.chp"));
            Assert.Equal("", Utils.GetChpTypeString("S1.chp"));
            Assert.Equal("", Utils.GetChpTypeString("S1.CEL"));
            Assert.Equal(ChpFileType.Gene, Utils.GetChpFileType("rma-gene-full"));
            Assert.Equal(ChpFileType.Exon, Utils.GetChpFileType("rma-exon-all"));
            // A type ending in .bootstrap maps to Bootstrap, which supports only alternative
            // splicing.
            Assert.Equal(ChpFileType.Bootstrap, Utils.GetChpFileType("gene-full.bootstrap"));
            Assert.Equal(new[] { AnalysisType.Exon }, Utils.GetSupportedAnalysisTypes(ChpFileType.Exon));
            Assert.Equal(new[] { AnalysisType.AlternativeSplicing }, Utils.GetSupportedAnalysisTypes(ChpFileType.Bootstrap));
            // Gene CHPs support ANOVA but not Exon analysis, while Exon CHPs list only Exon.
            Assert.Contains(AnalysisType.ANOVA, Utils.GetSupportedAnalysisTypes(ChpFileType.Gene));
            Assert.DoesNotContain(AnalysisType.Exon, Utils.GetSupportedAnalysisTypes(ChpFileType.Gene));
        }

        [Fact]
        public void NaturalOrder()
        {
            // The expected order ignores case and compares digit runs by value, so s2 follows S1,
            // S02b (number 2 plus a suffix) follows s2, and S10 comes last.
            string[] sorted = new[] { "S10", "s2", "S1", "A", "S02b" }.OrderBy(s => s, new AlphaNumericComparer(1, -1)).ToArray();
            Assert.Equal(new[] { "A", "S1", "s2", "S02b", "S10" }, sorted);
        }

        [Fact]
        public void Parsing_BadInputIsNull_TrimStartOnlyOnPrefix()
        {
            // Bad input comes back as null instead of throwing: trailing letters, a null string
            // and "1,5x" all give null, while "1.5" parses.
            Assert.Null(Utils.ParseInt_EN("12a"));
            Assert.Null(Utils.ParseInt_EN(null));
            Assert.Null(Utils.ParseDouble_EN("1,5x"));
            Assert.Equal(1.5, Utils.ParseDouble_EN("1.5"));
            string s = "STEP=Summarize";
            // TrimStart changes s only when it returns true, so the failed ordinal check leaves
            // STEP= in place for the case-insensitive match that strips it.
            Assert.False(Utils.TrimStart("ETR=", ref s, StringComparison.Ordinal));
            Assert.True(Utils.TrimStart("step=", ref s, StringComparison.OrdinalIgnoreCase));
            Assert.Equal("Summarize", s);
        }

        [Fact]
        public void AttributeTable_LevelsAndRemove()
        {
            // The column goes into both Columns and ColumnDict, because rows are built against
            // ColumnDict and Remove is expected to clear both.
            TACAttributeTable table = new TACAttributeTable(4);
            TACAttributeColumn column = new TACAttributeColumn("Dose", TACAttributeColumnType.Factor, 4);
            table.Columns.Add(column);
            table.ColumnDict[column.ColumnName] = column;
            string[] values = { "D10", "D2", "", "D2" };
            for (int i = 0; i < 4; i++)
            {
                table.Rows[i] = new TACAttributeRow(i, "S" + i + ".CEL", "/d/S" + i + ".CEL", null, null, null, table.ColumnDict);
                table.Rows[i]["Dose"] = values[i];
            }
            // Levels drop the empty value and the duplicate D2 and sort naturally, so D2 comes
            // before D10; the row keeps its own value.
            Assert.Equal(new[] { "D2", "D10" }, column.Levels);
            Assert.Equal("D10", table.Rows[0]["Dose"]);
            table.Remove(column);
            Assert.Empty(table.Columns);
            Assert.False(table.ColumnDict.ContainsKey("Dose"));
            // GetFileList gives the full paths in row order, and removing the column does not
            // change them.
            Assert.Equal("/d/S3.CEL", table.GetFileList()[3]);
        }

        [Fact]
        public void ReanalyzePayload_ReadBack_NullForOtherText()
        {
            // A payload lists the column names, then one Row per file path with its attribute
            // key-value pairs nested under KVPs.
            string xml = "<ReanalyzePayload><Columns><Column>Tissue</Column></Columns><Rows>"
                + "<Row FilePath=\"C:\\d\\S1.CEL\"><KVPs><Attribute Key=\"Tissue\" Value=\"Liver\" /></KVPs></Row></Rows></ReanalyzePayload>";
            ReanalyzePayload payload = ReanalyzePayload.Deserialize(xml);
            Assert.Equal(new[] { "Tissue" }, payload.Columns);
            Assert.Equal("C:\\d\\S1.CEL", payload.Rows.Single().FilePath);
            Assert.Equal("Liver", payload.Rows[0].KVPs.Single(a => a.Key == "Tissue").Value);
            // Text that is not payload XML gives null rather than an exception.
            Assert.Null(ReanalyzePayload.Deserialize("not a payload"));
        }
    }
}
