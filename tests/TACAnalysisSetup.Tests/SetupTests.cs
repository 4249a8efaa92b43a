/*
 * Exercises the setup tab's non-UI classes against real files written to temporary folders: sample
 * rows reading CEL and CHP headers, sorting sample rows, reading attribute text files,
 * factor-level selection, contrast creation from a design matrix, and the intensity image view
 * model. NewRow writes a small CEL file and wraps it in a SampleRowVM. Table builds an attribute
 * table from arrays whose first entry is the column name. Every test takes a fresh folder from
 * TestSetup, so file names can repeat between tests without clashing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using TACAnalysisSetup.CustomComparison;
using TACAnalysisSetup.SampleTable;
using TACAnalysisSetup.SampleTable.Graph.IntensityImage;
using TACLibrary;
using TACLibrary.Analysis;
using Xunit;

namespace TACAnalysisSetup.Tests
{
    /// <summary>
    /// The jobs of the tab through its own classes that run without WPF.
    /// </summary>
    public class SetupTests
    {
        /// <summary>
        /// Writes a 2 by 2 CEL whose array ID is built from the file name, for example
        /// array-S1.CEL, and returns a row whose change callback does nothing.
        /// </summary>
        private static SampleRowVM NewRow(string folder, string fileName, int index)
        {
            string path = Path.Combine(folder, fileName);
            CalvinWriter.WriteCel(path, "TAC-Test-Array", 2, 2, new float[] { 1, 2, 3, 4 }, "array-" + fileName);
            return new SampleRowVM(index, path, (r, k, v) => { });
        }

        [Fact]
        public void SampleRow_ReadsCelAndChp()
        {
            string folder = TestSetup.NewFolder();
            SampleRowVM cel = NewRow(folder, "S1.CEL", 0);
            Assert.Equal(SampleFileType.CEL, cel.FileType);
            Assert.Equal("TAC-Test-Array", cel.ArrayType);
            Assert.Equal("array-S1.CEL", cel.ArrayID);

            string chpPath = Path.Combine(folder, "S1.rma-gene-full.chp");
            // The file name carries the rma-gene-full type; the test expects the PGF name and the
            // probeset count of 3 to come from what is written here.
            CalvinWriter.WriteChp(chpPath, "TAC-Test-Array", "TAC-Test-Array.pgf", new[] { "PS1", "PS2", "PS3" }, new float[] { 5, 6, 7 });
            SampleRowVM chp = new SampleRowVM(1, chpPath, (r, k, v) => { });
            Assert.Equal(SampleFileType.CHP, chp.FileType);
            Assert.Equal(ChpFileType.Gene, chp.ChpFileType);
            Assert.Equal("TAC-Test-Array.pgf", chp.PGFFileName);
            Assert.Equal(3, chp.ProbesetCount);
        }

        [Fact]
        public void SampleRow_RefusesUnknownFilesAndFilesWithoutArrayType()
        {
            string folder = TestSetup.NewFolder();
            string text = Path.Combine(folder, "S1.txt");
            File.WriteAllText(text, "x");
            // Both refusals come from the constructor as a plain Exception with a fixed message,
            // so the test matches on the message text.
            Assert.Equal("Unknown File Type", Assert.Throws<Exception>(() => new SampleRowVM(0, text, (r, k, v) => { })).Message);

            string noType = Path.Combine(folder, "S2.CEL");
            // The array type is written empty, so the header has no array type to report.
            CalvinWriter.WriteCel(noType, "", 1, 1, new float[] { 1 });
            Assert.Equal("Unable to determine the ArrayType", Assert.Throws<Exception>(() => new SampleRowVM(0, noType, (r, k, v) => { })).Message);
        }

        [Fact]
        public void SampleRows_SortByFileNameAndAttributeAndBack()
        {
            string folder = TestSetup.NewFolder();
            // A column built with null arguments and a no-op callback is enough to hold the values
            // used for sorting.
            AttributeColumnVM dose = new AttributeColumnVM("Dose", null, null, null, null, c => { });
            SampleRowCollection rows = new SampleRowCollection();
            string[] names = { "S10.CEL", "S2.CEL", "S1.CEL" };
            string[] doses = { "D1", "D3", "D2" };
            for (int i = 0; i < 3; i++)
            {
                SampleRowVM row = NewRow(folder, names[i], i);
                row.SetAttributeValue(dose, doses[i], false);
                rows.Add(row);
            }

            // File names sort naturally, so S2 comes before S10; the insertion order was S10, S2,
            // S1.
            rows.SortByFileName(ListSortDirection.Ascending);
            Assert.Equal(new[] { "S1.CEL", "S2.CEL", "S10.CEL" }, rows.Select(r => r.FileName));
            rows.SortByColumn(dose, ListSortDirection.Descending);
            Assert.Equal(new[] { "D3", "D2", "D1" }, rows.Select(r => r[dose]));
            // SortByOriginalIndex restores the insertion order, which matches the index each row
            // was given in NewRow.
            rows.SortByOriginalIndex();
            Assert.Equal(names, rows.Select(r => r.FileName));
        }

        [Fact]
        public void AttributeTextReader_ReadsTabAndCsvWithComments()
        {
            string folder = TestSetup.NewFolder();
            string tab = Path.Combine(folder, "attributes.txt");
            // A #% comment line comes first, then the header; keys come out as lower-case file
            // names, an empty Dose cell adds no key, and the one-field "short" line is dropped.
            File.WriteAllText(tab, "#%comment\nFile\tTissue\tDose\nS1.CEL\tLiver\t\nS2.CEL\tHeart\t5\nshort\n");
            Dictionary<string, Dictionary<string, string>> read = AttributeTextReader.Read(tab);
            Assert.Equal(new[] { "s1.cel", "s2.cel" }, read.Keys);
            Assert.Equal("Liver", read["s1.cel"]["Tissue"]);
            Assert.False(read["s1.cel"].ContainsKey("Dose"));

            string csv = Path.Combine(folder, "attributes.csv");
            // The CSV reader keeps the comma inside the quoted "Brain, left" and skips the # line.
            File.WriteAllText(csv, "# exported\nFile,Tissue\n\"S3.CEL\",\"Brain, left\"\n");
            Assert.Equal("Brain, left", AttributeTextReader.Read(csv)["s3.cel"]["Tissue"]);
        }

        /// <summary>
        /// Each array is one column, with its name at index 0 and row values after it, so rowCount
        /// is the array length minus one and every array must have that length.
        /// </summary>
        private static TACAttributeTable Table(params string[][] columns)
        {
            int rowCount = columns[0].Length - 1;
            TACAttributeTable table = new TACAttributeTable(rowCount);
            foreach (string[] c in columns)
            {
                TACAttributeColumn column = new TACAttributeColumn(c[0], TACAttributeColumnType.Factor, rowCount);
                table.Columns.Add(column);
                table.ColumnDict[c[0]] = column;
            }
            for (int i = 0; i < rowCount; i++)
            {
                // Both the file name and the path are S followed by the row index.
                table.Rows[i] = new TACAttributeRow(i, "S" + i, "S" + i, null, null, null, table.ColumnDict);
                foreach (string[] c in columns)
                    table.Rows[i][c[0]] = c[i + 1];
            }
            return table;
        }

        [Fact]
        public void FactorLevelSelection_SingleReplacesMultiAccumulates()
        {
            // Four rows cross two tissues with two doses, so each level occurs twice.
            TACAttributeTable table = Table(new[] { "Tissue", "Liver", "Heart", "Liver", "Heart" }, new[] { "Dose", "Low", "Low", "High", "High" });
            List<FactorColumnVM> columns = table.Columns.Select(c => new FactorColumnVM(c)).ToList();
            int changes = 0;
            // Without the third argument only one level can be selected: choosing Dose Low clears
            // the earlier Tissue choice, and Label1 names the level that is left.
            FactorLevelSelectionVM single = new FactorLevelSelectionVM(columns, s => changes++);
            single.Columns[0].Levels[0].IsSelected = true;
            single.Columns[1].Levels[1].IsSelected = true;
            Assert.False(single.Columns[0].Levels[0].IsSelected);
            Assert.Equal("Dose: Low", single.Label1);

            // With true, selections accumulate; levels are sorted, so Tissue index 1 is Liver and
            // Dose index 0 is High, Label1 counts the groups and Label2 lists them one per line.
            FactorLevelSelectionVM group = new FactorLevelSelectionVM(columns, s => changes++, true);
            group.Columns[0].Levels[1].IsSelected = true;
            group.Columns[1].Levels[0].IsSelected = true;
            Assert.Equal("2 Groups Selected", group.Label1);
            Assert.Equal("Tissue: Liver\nDose: High", group.Label2);
            // Clear empties the selection and Label1; two selections in each model plus the clear
            // give at least five callbacks.
            group.Clear();
            Assert.Empty(group.SelectedLevels);
            Assert.Null(group.Label1);
            Assert.True(changes >= 5);
        }

        [Fact]
        public void CreateContrast_TTestAndInteraction()
        {
            TACAttributeTable table = Table(new[] { "Tissue", "Liver", "Heart", "Liver", "Heart" }, new[] { "Dose", "Low", "Low", "High", "High" });
            FactorColumnVM tissue = new FactorColumnVM(table.ColumnDict["Tissue"]);
            FactorColumnVM dose = new FactorColumnVM(table.ColumnDict["Dose"]);
            FactorLevelPairDictionary dict = new FactorLevelPairDictionary();
            // The same design matrix, contrast matrix and level-pair dictionary are passed to both
            // CreateContrast calls.
            DesignMatrix design = DesignMatrixHelper.GenerateDesignMatrix(table, table.Columns.ToArray(), dict);
            ContrastMatrix contrasts = new ContrastMatrix(design);

            // Two levels of one factor make a two-group comparison; levels are sorted, so the name
            // reads Heart vs Liver, and each tissue has two samples.
            ComparisonDataVM tTest = new ComparisonDataVM { Selection1 = tissue.Levels[0], Selection2 = tissue.Levels[1] };
            Contrast contrast = ComparisonVM.CreateContrast(tTest, contrasts, design, dict, table);
            Assert.Equal("Heart vs Liver", contrast.ContrastName);
            Assert.Equal(2, contrast.GetGroup1SampleCount());

            // Two levels from each factor make a sum of two internal sub-contrasts whose weights
            // add up to zero.
            ComparisonDataVM interaction = new ComparisonDataVM
            {
                Selection1 = tissue.Levels[0], Selection2 = tissue.Levels[1], Selection3 = dose.Levels[0], Selection4 = dose.Levels[1]
            };
            Contrast both = ComparisonVM.CreateContrast(interaction, contrasts, design, dict, table);
            Assert.Equal(ContrastType.SumOfContrast, both.ContrastType);
            Assert.True(both.SubContrast1.InternalSubContrast && both.SubContrast2.InternalSubContrast);
            Assert.Equal(0, both.Values.Sum());
        }

        [Fact]
        public void ImageVM_ThumbnailRangeAndViewport()
        {
            string path = Path.Combine(TestSetup.NewFolder(), "S1.CEL");
            float[] cells = Enumerable.Range(1, 16).Select(i => (float)i).ToArray();
            CalvinWriter.WriteCel(path, "TAC-Test-Array", 4, 4, cells);
            // A 4 by 4 CEL holding 1..16 gives a minimum of 1 and a maximum of 16, and a null
            // Error means the file loaded.
            ImageVM image = new ImageVM(path, null);
            Assert.Null(image.Error);
            Assert.Equal(4, image.CELWidth);
            Assert.Equal(1f, image.Min);
            Assert.Equal(16f, image.Max);

            int width, height;
            // GetAllData returns the cells in the order they were written, together with the grid
            // size.
            float[] all = ImageVM.GetAllData(path, out width, out height);
            Assert.Equal(cells, all);
            // The expected 11 and 16 are flat indexes 10 and 15, the corners of the bottom-right 2
            // by 2 block when the 4 by 4 grid is read row by row.
            float[,] view = ImageVM.GetViewport(all, width, height, 2, 2, 2, 2, 2, 2);
            Assert.Equal(11f, view[0, 0]);
            Assert.Equal(16f, view[1, 1]);
        }
    }
}
