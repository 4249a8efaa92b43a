using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using TACLibrary;
using TACLibrary.Analysis;
using TACLibrary.Config;
using Xunit;

namespace TACAnalysisSetup.Tests
{
    public class AnalysisTests
    {
        /// <summary>Samples S1..Sn (files in folder) with columns given as "Name=value,value,..."; "Age" is a Covariate, the rest Factors.</summary>
        private static TACAttributeTable MakeTable(string folder, params string[] columns)
        {
            var values = columns.Select(c => c.Split('=')).ToDictionary(c => c[0], c => c[1].Split(','));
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
            return pairs == null ? null : string.Join("/", pairs.Select(p => p.Factor + "=" + p.Level));
        }

        [Fact]
        public void DesignMatrixHasOneColumnPerOccurringLevelCombination()
        {
            var table = MakeTable(null, "Treatment=B,A,B,A10,A2", "Time=1,2,1,2,", "Age=30,40.5,50,60,70");
            var one = Design(table, new FactorLevelPairDictionary(), "Treatment");
            Assert.Equal(new[] { "Treatment=A", "Treatment=A2", "Treatment=A10", "Treatment=B" }, one.ColumnPairs.Select(Pairs));
            Assert.Equal(new double[] { 0, 0, 0, 1 }, Row(one, 0));

            // two factors and a covariate: only combinations with samples; a sample missing a value belongs to none
            var two = Design(table, new FactorLevelPairDictionary(), "Age", "Time", "Treatment");
            Assert.Equal(new[] { "Treatment=A/Time=2", "Treatment=A10/Time=2", "Treatment=B/Time=1", null }, two.ColumnPairs.Select(Pairs));
            Assert.Equal(new double[] { 0, 0, 1, 30 }, Row(two, 0));
            Assert.Equal(new double[] { 1, 0, 0, 40.5 }, Row(two, 1));
            Assert.Equal(new double[] { 0, 0, 0, 70 }, Row(two, 4));
        }

        [Fact]
        public void ContrastMatrixComparesEveryLevelPairOfEachFactor()
        {
            var table = MakeTable(null, "Treatment=A,B,C,A,B");
            var dict = new FactorLevelPairDictionary();
            var matrix = ContrastMatrixHelper.GenerateContrastMatrix(Design(table, dict, "Treatment"), table, table.Columns.ToArray(), dict);

            Assert.Equal(new[] { "A vs B", "A vs C", "B vs C" }, matrix.Contrasts.Select(c => c.ContrastName));
            var aVsC = matrix.Contrasts[1];
            Assert.Equal(new double[] { 1, 0, -1 }, aVsC.Values);
            Assert.Equal(new[] { "A", "C", "C vs A", "Treatment: A vs C" }, aVsC.GroupNames.Concat(new[] { aVsC.InverseName, aVsC.Desc }));
            Assert.Equal((2, 1), (aVsC.GetGroup1SampleCount(), aVsC.GetGroup2SampleCount()));

            // with two factors a level averages its combinations
            var mainEffect = ContrastMatrixHelper.CreateOneFactorContrast(null, Design(TwoFactorTable(), dict, "Treatment", "Time"), "Treatment", "A", "B", dict, null);
            Assert.Equal(new[] { 0.5, 0.5, -0.5, -0.5 }, mainEffect.Values);
            Assert.Equal((3, 3), (mainEffect.GetGroup1SampleCount(), mainEffect.GetGroup2SampleCount()));
        }

        [Fact]
        public void SubgroupContrastComparesWithinTheGroupOnly()
        {
            var dict = new FactorLevelPairDictionary();
            var design = Design(TwoFactorTable(), dict, "Treatment", "Time");
            var subgroup = new AnalysisSubgroup("1", new[] { dict.GetFactorLevelPair("Time", "1") });
            var contrast = ContrastMatrixHelper.CreateOneFactorContrast(new ContrastMatrix(design), design, "Treatment", "A", "B", dict, subgroup);

            Assert.Equal(new double[] { 1, 0, -1, 0 }, contrast.Values);
            Assert.Equal("A (1) vs B (1)", contrast.ContrastName);
            Assert.Equal((2, 2), (contrast.GetGroup1SampleCount(), contrast.GetGroup2SampleCount()));
            Assert.Equal(new[] { "Treatment=B/Time=1" }, contrast.GroupPairs[1].Select(Pairs));
        }

        [Fact]
        public void InteractionIsTheDifferenceOfTwoSubContrasts()
        {
            var table = TwoFactorTable();
            var dict = new FactorLevelPairDictionary();
            var design = Design(table, dict, "Treatment", "Time");
            var matrix = new ContrastMatrix(design);
            TACAttributeColumn treatment = table.ColumnDict["Treatment"], time = table.ColumnDict["Time"];
            var src = ContrastMatrixHelper.CreateSubContrast(matrix, design, dict, "A", "B", "1", treatment, time, null);
            var des = ContrastMatrixHelper.CreateSubContrast(matrix, design, dict, "A", "B", "2", treatment, time, null);
            var interaction = ContrastMatrixHelper.CreateInteractionContrast(matrix, design, dict, "A", "B", "1", "2", src, des, "Treatment", "Time", null);

            Assert.Equal(new double[] { 1, -1, -1, 1 }, interaction.Values);
            Assert.Equal((ContrastType.SumOfContrast, src, des), (interaction.ContrastType, interaction.SubContrast1, interaction.SubContrast2));
            Assert.Equal("(A (1) vs B (1)) vs (A (2) vs B (2))", interaction.ContrastName);
            Assert.Equal((4, 2), (interaction.GetGroup1SampleCount(), interaction.GetGroup2SampleCount()));
            // a sub-contrast equals the subgroup comparison, so that the custom comparison can reuse that one
            var within1 = new AnalysisSubgroup("1", new[] { dict.GetFactorLevelPair("Time", "1") });
            Assert.Equal(src.Values, ContrastMatrixHelper.CreateOneFactorContrast(matrix, design, "Treatment", "A", "B", dict, within1).Values);
        }

        [Fact]
        public void ContrastIsNullWhenAGroupHasNoSample()
        {
            var table = MakeTable(null, "Treatment=A,A,B,B", "Time=1,2,1,1");
            var dict = new FactorLevelPairDictionary();
            var design = Design(table, dict, "Treatment", "Time");
            Assert.Null(ContrastMatrixHelper.CreateSubContrast(null, design, dict, "A", "B", "2", table.ColumnDict["Treatment"], table.ColumnDict["Time"], null));
            Assert.Null(ContrastMatrixHelper.CreateOneFactorContrast(null, design, "Treatment", "A", "C", dict, null));
            var within2 = new AnalysisSubgroup("2", new[] { dict.GetFactorLevelPair("Time", "2") });
            Assert.Null(ContrastMatrixHelper.CreateOneFactorContrast(null, design, "Treatment", "A", "B", dict, within2));
        }

        [Fact]
        public void ConfoundingIsFoundWhenABlockingColumnRepeatsAFactor()
        {
            var table = MakeTable(null, "Treatment=A,A,B,B", "Batch=x,x,y,y", "Scanner=1,2,1,2");
            var dict = new FactorLevelPairDictionary();
            var design = Design(table, dict, "Treatment");
            string info = null;
            Assert.True(ConfoundingChecker.Check(design, Design(table, dict, "Scanner"), table, ref info));
            Assert.True(ConfoundingChecker.Check(design, null, table, ref info));
            Assert.Null(info);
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
                var table = MakeTable(null, columns);
                var matrix = ContrastMatrixHelper.GenerateContrastMatrix(Design(table, dict, table.ColumnDict.Keys.ToArray()), table, table.Columns.ToArray(), dict);
                Assert.Equal(expected, TACAnalysis.SupportPValue(table, matrix));
            }
        }

        /// <summary>Runs the engine on the table's files; returns the result's column header and its rows keyed by probeset id.</summary>
        private static (string[] Header, Dictionary<string, string[]> Rows) RunEngine(TACAttributeTable table, string folder, AnalysisType type,
            List<string> messages = null, CancellationToken token = default, TACAlgorithmSetting setting = null, TACArrayConfigVersion version = null)
        {
            var dict = new FactorLevelPairDictionary();
            var factors = table.Columns.ToArray();
            DesignMatrix design = type == AnalysisType.ANOVA ? DesignMatrixHelper.GenerateDesignMatrix(table, factors, dict) : null;
            ContrastMatrix contrasts = design == null ? null : ContrastMatrixHelper.GenerateContrastMatrix(design, table, factors, dict);
            string output = Path.Combine(folder, "out"), result = Path.Combine(output, "Result.tacx");
            using (var analysis = new TACAnalysis(token, (messages ?? new List<string>()).Add, "TestArray", type, folder, table, "Result", result, output,
                setting ?? new TACAlgorithmSetting(), version, new ProbesetSummarizeMethod { Name = "rma" }, design, contrasts, null, dict, Enumerable.Range(0, table.Rows.Length).ToList()))
            {
                analysis.RunAnalysis();
            }
            Assert.True(File.Exists(Path.Combine(output, "Result.log")));
            string[] lines = File.ReadAllLines(result).Where(l => !l.StartsWith("#")).ToArray();
            return (lines[0].Split('\t'), lines.Skip(1).Select(l => l.Split('\t')).ToDictionary(c => c[0]));
        }

        private static double Cell((string[] Header, Dictionary<string, string[]> Rows) result, string id, string column)
        {
            return Utils.ParseDouble_EN(result.Rows[id][Array.IndexOf(result.Header, column)]).Value;
        }

        private static TACAttributeTable ChpSamples(string treatments, params float[][] signals)
        {
            var table = MakeTable(TestSetup.NewFolder(), "Treatment=" + treatments);
            for (int i = 0; i < table.Rows.Length; i++)
                CalvinWriter.WriteChp(table.Rows[i].FilePath, "TestArray", "TestArray.pgf", new[] { "P1", "P2", "P3" }, signals[i]);
            return table;
        }

        [Fact]
        public void EngineWritesFoldChangesOfChpSignals()
        {
            // P2: B is 1.5 (log2) above A
            var table = ChpSamples("A,A,B,B", new[] { 5f, 6.0f, 9f }, new[] { 5.2f, 6.2f, 8f }, new[] { 5.15f, 7.5f, 9.5f }, new[] { 5.05f, 7.7f, 8.5f });
            string folder = Path.GetDirectoryName(table.Rows[0].FilePath);
            var messages = new List<string>();
            var result = RunEngine(table, folder, AnalysisType.ANOVA, messages);

            Assert.Equal(new[] { "ID", "S1.chp Signal", "S2.chp Signal", "S3.chp Signal", "S4.chp Signal", "A vs B Fold Change", "A vs B P-Value" }, result.Header);
            Assert.Equal(-1.5, Cell(result, "P2", "A vs B Fold Change"), 5);
            Assert.Equal(7.5, Cell(result, "P2", "S3.chp Signal"), 5);
            Assert.True(Cell(result, "P2", "A vs B P-Value") < 0.05);
            Assert.True(Cell(result, "P1", "A vs B P-Value") > 0.9);
            Assert.Contains("STEP=Reading signals", messages);
            Assert.Contains(messages, m => m.StartsWith("ETR="));

            // without replicates: fold changes, no p-values
            var single = ChpSamples("A,B", new[] { 5f, 6f, 9f }, new[] { 5f, 8f, 8f });
            var noReplicates = RunEngine(single, Path.GetDirectoryName(single.Rows[0].FilePath), AnalysisType.ANOVA);
            Assert.Equal(new[] { "ID", "S1.chp Signal", "S2.chp Signal", "A vs B Fold Change" }, noReplicates.Header);
            Assert.Equal(-2, Cell(noReplicates, "P2", "A vs B Fold Change"), 5);

            // no contrasts (EGA): the signals of the gene list's probesets
            string geneList = Path.Combine(folder, "Test.gene_list.txt");
            File.WriteAllLines(geneList, new[] { "P3", "P1" });
            var setting = new TACAlgorithmSetting();
            setting.Parameters.Add("EGAGeneList", new TACAlgorithmParameter { Key = "EGAGeneList", CurrentValue = geneList });
            var ega = RunEngine(table, folder, AnalysisType.EGA, setting: setting);
            Assert.Equal(5, ega.Header.Length);
            Assert.Equal(new[] { "P1", "P3" }, ega.Rows.Keys.OrderBy(k => k));
        }

        [Fact]
        public void EngineStopsWhenCancelled()
        {
            var table = ChpSamples("A,B", new[] { 5f, 6f, 9f }, new[] { 5f, 8f, 8f });
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            Assert.ThrowsAny<OperationCanceledException>(() => RunEngine(table, Path.GetDirectoryName(table.Rows[0].FilePath), AnalysisType.ANOVA, token: cancelled.Token));
        }

        [Fact]
        public void EngineSummarizesCelIntensitiesWithThePgf()
        {
            string folder = TestSetup.NewFolder();
            string pgf = Directory.GetFiles(NetAffxFolder(), "*.pgf").First();
            File.Copy(pgf, Path.Combine(folder, Path.GetFileName(pgf)));
            string[] lines = File.ReadAllLines(pgf);
            Func<string, int> probeId = l => int.Parse(l.Substring(2).Split('\t')[0]);
            Func<int, float> intensity = cell => 100 + 7 * cell % 50;
            int cells = lines.Where(l => l.StartsWith("\t\t")).Max(probeId);

            // B is A times 4 in every cell, so every probeset's median log2 intensity differs by 2
            var table = MakeTable(folder, "Treatment=A,A,B,B");
            for (int i = 0; i < 4; i++)
            {
                string path = Path.Combine(folder, "S" + (i + 1) + ".CEL");
                table.Rows[i] = new TACAttributeRow(i, Path.GetFileName(path), path, "A" + i, "F" + i, null, table.ColumnDict);
                float factor = (i < 2 ? 1 : 4) * (i % 2 == 0 ? 1f : 1.1f);
                CalvinWriter.WriteCel(path, "TestArray", 1, cells, Enumerable.Range(0, cells).Select(k => factor * intensity(k)).ToArray());
            }
            var version = new TACArrayConfigVersion { Version = "1" };
            version.ProbesetSummarize.LibraryFiles.Add(Path.GetFileName(pgf));
            var result = RunEngine(table, folder, AnalysisType.ANOVA, version: version);

            var probesets = lines.Where(l => l.Length > 0 && !l.StartsWith("#") && !l.StartsWith("\t")).Select(l => l.Split('\t')[0]).ToArray();
            Assert.Equal(probesets.OrderBy(p => p), result.Rows.Keys.OrderBy(p => p));
            Assert.All(probesets, p => Assert.Equal(-2, Cell(result, p, "A vs B Fold Change"), 4));
            // the first probeset's signal in S1: the median log2 intensity of its probes (cell index = probe_id - 1)
            double[] probes = lines.SkipWhile(l => !l.StartsWith(probesets[0])).Skip(1).TakeWhile(l => l.StartsWith("\t")).Where(l => l.StartsWith("\t\t"))
                .Select(l => Math.Log2(intensity(probeId(l) - 1))).OrderBy(v => v).ToArray();
            Assert.Equal((probes[(probes.Length - 1) / 2] + probes[probes.Length / 2]) / 2, Cell(result, probesets[0], "S1.CEL Signal"), 4);
        }

        private static string NetAffxFolder([CallerFilePath] string source = null)
        {
            return Path.Combine(Path.GetDirectoryName(source), "..", "..", "stubs", "netaffx");
        }
    }
}
