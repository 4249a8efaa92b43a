/*
 * Tests the analysis setup, from in-memory attribute tables to design matrices, contrasts,
 * confounding checks and the p-value check. Each test builds its table with MakeTable, which turns
 * "Name=v1,v2,..." strings into a TACAttributeTable. Most tests then call Design, which picks
 * columns by name and passes them to DesignMatrixHelper. Each test creates its own
 * FactorLevelPairDictionary and hands it to both the design and the contrast calls, so pairs
 * fetched for a subgroup come from the same dictionary as the design. Row and Pairs flatten a
 * design row and a column's level pairs into values that Assert.Equal can compare.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TACLibrary;
using TACLibrary.Analysis;
using Xunit;

namespace TACAnalysisSetup.Tests
{
    public class AnalysisTests
    {
        /// <summary>Samples S1..Sn (files in folder) with columns given as "Name=value,value,..."; "Age" is a Covariate, the rest Factors.</summary>
        private static TACAttributeTable MakeTable(string folder, params string[] columns)
        {
            // Each argument splits at '=' into a name and a comma list; a trailing comma yields an
            // empty last value, which the tests use for a sample lacking that column.
            var values = columns.Select(c => c.Split('=')).ToDictionary(c => c[0], c => c[1].Split(','));
            // The sample count comes from the first column; every other column needs at least this
            // many values or the indexing below throws.
            int n = values.First().Value.Length;
            var table = new TACAttributeTable(n);
            foreach (string name in values.Keys)
            {
                var column = new TACAttributeColumn(name, name == "Age" ? TACAttributeColumnType.Covariate : TACAttributeColumnType.Factor, n);
                table.Columns.Add(column);
                table.ColumnDict[name] = column;
            }
            for (int i = 0; i < n; i++)
            {
                string file = "S" + (i + 1) + ".chp";
                // Files are named S1.chp, S2.chp, ... (1-based) while row indices are 0-based;
                // with a null folder the path is just the file name.
                table.Rows[i] = new TACAttributeRow(i, file, Path.Combine(folder ?? "", file), "A" + i, "F" + i, null, table.ColumnDict);
                foreach (var kvp in values)
                    table.Rows[i][kvp.Key] = kvp.Value[i];
            }
            return table;
        }

        private static TACAttributeTable TwoFactorTable()
        {
            return MakeTable(null, "Treatment=A,A,B,B,A,B", "Time=1,2,1,2,1,1");
        }

        private static DesignMatrix Design(TACAttributeTable table, FactorLevelPairDictionary dict, params string[] columns)
        {
            return DesignMatrixHelper.GenerateDesignMatrix(table, columns.Select(c => table.ColumnDict[c]).ToArray(), dict);
        }

        private static double[] Row(DesignMatrix design, int row)
        {
            return Enumerable.Range(0, design.ColumnCount).Select(c => design.Values[row, c]).ToArray();
        }

        private static string Pairs(FactorLevelPair[] pairs)
        {
            // A null pair array, as the covariate column has, maps to null rather than an empty
            // string, so covariate columns stay distinguishable in the assertions.
            return pairs == null ? null : string.Join("/", pairs.Select(p => p.Factor + "=" + p.Level));
        }

        [Fact]
        public void DesignMatrixHasOneColumnPerOccurringLevelCombination()
        {
            var table = MakeTable(null, "Treatment=B,A,B,A10,A2", "Time=1,2,1,2,", "Age=30,40.5,50,60,70");
            var one = Design(table, new FactorLevelPairDictionary(), "Treatment");
            // Levels are expected in numeric-aware order: A2 before A10, although a plain string
            // sort would put A10 first.
            Assert.Equal(new[] { "Treatment=A", "Treatment=A2", "Treatment=A10", "Treatment=B" }, one.ColumnPairs.Select(Pairs));
            Assert.Equal(new double[] { 0, 0, 0, 1 }, Row(one, 0));

            // two factors and a covariate: only combinations with samples; a sample missing a value belongs to none
            var two = Design(table, new FactorLevelPairDictionary(), "Age", "Time", "Treatment");
            // Samples 0..4 give B/1, A/2, B/1, A10/2 and A2 with no Time, so only three level
            // columns exist (A2 has no complete combination); Age takes the last column, with no
            // pairs, even though it is listed first.
            Assert.Equal(new[] { "Treatment=A/Time=2", "Treatment=A10/Time=2", "Treatment=B/Time=1", null }, two.ColumnPairs.Select(Pairs));
            Assert.Equal(new double[] { 0, 0, 1, 30 }, Row(two, 0));
            Assert.Equal(new double[] { 1, 0, 0, 40.5 }, Row(two, 1));
            // Sample 4 lacks Time, so all its level cells are 0 and only its age, 70, appears.
            Assert.Equal(new double[] { 0, 0, 0, 70 }, Row(two, 4));
        }

        [Fact]
        public void ContrastMatrixComparesEveryLevelPairOfEachFactor()
        {
            var table = MakeTable(null, "Treatment=A,B,C,A,B");
            var dict = new FactorLevelPairDictionary();
            var matrix = ContrastMatrixHelper.GenerateContrastMatrix(Design(table, dict, "Treatment"), table, table.Columns.ToArray(), dict);

            // Three levels give 3·2/2 = 3 pairwise contrasts, named in level order.
            Assert.Equal(new[] { "A vs B", "A vs C", "B vs C" }, matrix.Contrasts.Select(c => c.ContrastName));
            var aVsC = matrix.Contrasts[1];
            Assert.Equal(new double[] { 1, 0, -1 }, aVsC.Values);
            Assert.Equal(new[] { "A", "C", "C vs A", "Treatment: A vs C" }, aVsC.GroupNames.Concat(new[] { aVsC.InverseName, aVsC.Desc }));
            // Group sizes count samples: A occurs twice, C once.
            Assert.Equal((2, 1), (aVsC.GetGroup1SampleCount(), aVsC.GetGroup2SampleCount()));

            // with two factors a level averages its combinations
            var mainEffect = ContrastMatrixHelper.CreateOneFactorContrast(null, Design(TwoFactorTable(), dict, "Treatment", "Time"), "Treatment", "A", "B", dict, null);
            // TwoFactorTable's combinations are A/1, A/2, B/1, B/2; each Treatment level spreads
            // its weight of 1 evenly over its two Time combinations, giving ±0.5, and the groups
            // are samples 0, 1, 4 versus 2, 3, 5.
            Assert.Equal(new[] { 0.5, 0.5, -0.5, -0.5 }, mainEffect.Values);
            Assert.Equal((3, 3), (mainEffect.GetGroup1SampleCount(), mainEffect.GetGroup2SampleCount()));
        }

        [Fact]
        public void SubgroupContrastComparesWithinTheGroupOnly()
        {
            var dict = new FactorLevelPairDictionary();
            var design = Design(TwoFactorTable(), dict, "Treatment", "Time");
            // The pair is fetched from the dictionary used for the design, so the subgroup matches
            // the design's Time=1 columns.
            var subgroup = new AnalysisSubgroup("1", new[] { dict.GetFactorLevelPair("Time", "1") });
            var contrast = ContrastMatrixHelper.CreateOneFactorContrast(new ContrastMatrix(design), design, "Treatment", "A", "B", dict, subgroup);

            // Within Time=1 only A/1 (samples 0 and 4) and B/1 (samples 2 and 5) get weights, each
            // a full 1 because one combination per level remains.
            Assert.Equal(new double[] { 1, 0, -1, 0 }, contrast.Values);
            Assert.Equal("A (1) vs B (1)", contrast.ContrastName);
            Assert.Equal((2, 2), (contrast.GetGroup1SampleCount(), contrast.GetGroup2SampleCount()));
            Assert.Equal(new[] { "Treatment=B/Time=1" }, contrast.GroupPairs[1].Select(Pairs));
        }

        [Fact]
        public void ContrastIsNullWhenAGroupHasNoSample()
        {
            // Combinations are A/1, A/2 and B/1; B never occurs at Time 2.
            var table = MakeTable(null, "Treatment=A,A,B,B", "Time=1,2,1,1");
            var dict = new FactorLevelPairDictionary();
            var design = Design(table, dict, "Treatment", "Time");
            // Each call returns null instead of a contrast with an empty side: B at Time 2, a
            // level C that does not exist, and B inside the Time=2 subgroup.
            Assert.Null(ContrastMatrixHelper.CreateSubContrast(null, design, dict, "A", "B", "2", table.ColumnDict["Treatment"], table.ColumnDict["Time"], null));
            Assert.Null(ContrastMatrixHelper.CreateOneFactorContrast(null, design, "Treatment", "A", "C", dict, null));
            var within2 = new AnalysisSubgroup("2", new[] { dict.GetFactorLevelPair("Time", "2") });
            Assert.Null(ContrastMatrixHelper.CreateOneFactorContrast(null, design, "Treatment", "A", "B", dict, within2));
        }

        [Fact]
        public void ConfoundingIsFoundWhenABlockingColumnRepeatsAFactor()
        {
            // Batch repeats Treatment exactly (x for A, y for B), while Scanner crosses it with
            // one sample per combination.
            var table = MakeTable(null, "Treatment=A,A,B,B", "Batch=x,x,y,y", "Scanner=1,2,1,2");
            var dict = new FactorLevelPairDictionary();
            var design = Design(table, dict, "Treatment");
            string info = null;
            // Check returns true when no confounding is found; with no blocking design it also
            // returns true and leaves info null.
            Assert.True(ConfoundingChecker.Check(design, Design(table, dict, "Scanner"), table, ref info));
            Assert.True(ConfoundingChecker.Check(design, null, table, ref info));
            Assert.Null(info);
            // Adding Batch makes Check return false and fill info with the quoted name of the
            // confounded column only.
            Assert.False(ConfoundingChecker.Check(design, Design(table, dict, "Batch", "Scanner"), table, ref info));
            Assert.Contains("\"Batch\"", info);
            Assert.DoesNotContain("Scanner", info);
        }

        [Fact]
        public void PValueNeedsAGroupWithReplicates()
        {
            var dict = new FactorLevelPairDictionary();
            // the last: a level spread over single-sample combinations has no replicates
            foreach (var (columns, expected) in new[] { (new[] { "Treatment=A,B,A" }, true), (new[] { "Treatment=A,B,C" }, false), (new[] { "Treatment=A,A,B,B", "Time=1,2,1,2" }, false) })
            {
                // Each case builds its own table, design and contrasts from all of its columns,
                // while the dictionary is shared across cases.
                var table = MakeTable(null, columns);
                var matrix = ContrastMatrixHelper.GenerateContrastMatrix(Design(table, dict, table.ColumnDict.Keys.ToArray()), table, table.Columns.ToArray(), dict);
                // SupportPValue is expected true only in the first case, where level A has two
                // samples; A,B,C gives every level a single sample.
                Assert.Equal(expected, TACAnalysis.SupportPValue(table, matrix));
            }
        }
    }
}
