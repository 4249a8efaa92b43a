// Stands in for TAC's analysis engine (APT probeset summarization and the R statistics scripts), which are not rebuilt here.
// It reads the samples' log2 signals (CHP: the signal data set; CEL: the median log2 intensity of each probeset's probes listed in
// the version's PGF), fits the design (plus blocking) per probeset by least squares, and writes a tab-delimited .tacx result:
// "#%" header lines, a column header row, then one row per probeset with the signals and, per contrast, the log2 fold change and
// (when TACAnalysis.SupportPValue) the t-test p-value. Without contrasts (EGA, Unsupervised, MetaConsensus) it writes the signals
// alone, restricted to the probesets of the EGAGeneList file when that parameter is set.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using TACLibrary.Calvin;
using TACLibrary.Config;

namespace TACLibrary.Analysis
{
    public partial class TACAnalysis : IDisposable
    {
        private readonly CancellationToken _token;
        private readonly Action<string> _log;
        private readonly string _arrayType;
        private readonly AnalysisType _analysisType;
        private readonly string _libPath;
        private readonly TACAttributeTable _table;
        private readonly string _tacResultPath;
        private readonly TACAlgorithmSetting _setting;
        private readonly TACArrayConfigVersion _version;
        private readonly ProbesetSummarizeMethod _method;
        private readonly DesignMatrix _design;
        private readonly ContrastMatrix _contrastMatrix;
        private readonly DesignMatrix _blocking;
        private readonly List<int> _originalOrders;
        private StreamWriter _logWriter;

        public TACAnalysis(CancellationToken cancellationToken, Action<string> log, string arrayType, AnalysisType analysisType, string libPath,
            TACAttributeTable table, string resultName, string tacResultPath, string outputFolder, TACAlgorithmSetting algorithmSetting,
            TACArrayConfigVersion version, ProbesetSummarizeMethod method, DesignMatrix design, ContrastMatrix contrastMatrix,
            DesignMatrix blocking, FactorLevelPairDictionary factorLevelDict, List<int> originalOrders)
        {
            _token = cancellationToken;
            _log = log;
            _arrayType = arrayType;
            _analysisType = analysisType;
            _libPath = libPath;
            _table = table;
            _tacResultPath = tacResultPath;
            _setting = algorithmSetting;
            _version = version;
            _method = method;
            _design = design ?? contrastMatrix?.Design;
            _contrastMatrix = contrastMatrix;
            _blocking = blocking;
            _originalOrders = originalOrders;
            Directory.CreateDirectory(outputFolder);
            _logWriter = new StreamWriter(Path.Combine(outputFolder, resultName + ".log")) { AutoFlush = true };
        }

        /// <summary>Appends a line to the log file beside the result.</summary>
        public void WriteLog(string message)
        {
            _logWriter?.WriteLine(message);
        }

        public void RunAnalysis()
        {
            WriteLog(string.Format("{0}\tTAC analysis stand-in: {1} ({2}), {3} samples", DateTime.Now, _tacResultPath, _analysisType, _table.Rows.Length));
            string[] ids = null;
            double[][] signals = ReadSignals(ref ids);

            bool hasContrasts = _contrastMatrix != null && _contrastMatrix.Contrasts.Count > 0;
            double[][] foldChanges = null, pValues = null;
            if (hasContrasts)
            {
                _log("STEP=Fitting the model");
                Fit(signals, ids.Length, out foldChanges, out pValues);
            }

            _log("STEP=Writing the result");
            HashSet<string> geneList = hasContrasts ? null : ReadGeneList();
            int[] sampleOrder = Enumerable.Range(0, _table.Rows.Length).OrderBy(i => _originalOrders == null ? i : _originalOrders[i]).ToArray();
            using (var writer = new StreamWriter(_tacResultPath))
            {
                writer.WriteLine("#%ArrayType=" + _arrayType);
                writer.WriteLine("#%AnalysisType=" + _analysisType);
                writer.WriteLine("#%AnalysisVersion=" + _version?.Version);
                writer.WriteLine("#%SummarizationMethod=" + _method?.Name);
                writer.WriteLine("#%Signal=log2");
                if (hasContrasts)
                    writer.WriteLine("#%FoldChange=log2");
                if (_setting != null)
                    WriteParameters(writer, _setting.Parameters.Values);
                foreach (int i in sampleOrder)
                {
                    var row = _table.Rows[i];
                    writer.WriteLine("#%Sample=" + string.Join("\t", new[] { row.FileName, row.FilePath }.Concat(_table.Columns.Select(c => c.ColumnName + "=" + row[c.ColumnName]))));
                }

                var header = new List<string> { "ID" };
                header.AddRange(sampleOrder.Select(i => _table.Rows[i].FileName + " Signal"));
                if (hasContrasts)
                {
                    foreach (var contrast in _contrastMatrix.Contrasts)
                    {
                        header.Add(contrast.ContrastName + " Fold Change");
                        if (pValues != null)
                            header.Add(contrast.ContrastName + " P-Value");
                    }
                }
                writer.WriteLine(string.Join("\t", header));

                for (int p = 0; p < ids.Length; p++)
                {
                    _token.ThrowIfCancellationRequested();
                    if (geneList != null && !geneList.Contains(ids[p]))
                        continue;
                    var cells = new List<string> { ids[p] };
                    cells.AddRange(sampleOrder.Select(i => Format(signals[i][p])));
                    for (int c = 0; hasContrasts && c < foldChanges.Length; c++)
                    {
                        cells.Add(Format(foldChanges[c][p]));
                        if (pValues != null)
                            cells.Add(Format(pValues[c][p]));
                    }
                    writer.WriteLine(string.Join("\t", cells));
                }
            }
            _log("Result written to " + _tacResultPath);
        }

        /// <summary>The log2 signals of each sample, aligned to the probeset ids of the first sample.</summary>
        private double[][] ReadSignals(ref string[] ids)
        {
            _log("STEP=Reading signals");
            var watch = Stopwatch.StartNew();
            List<KeyValuePair<string, int[]>> pgf = null;
            var signals = new double[_table.Rows.Length][];
            Dictionary<string, int> idIndex = null;
            for (int i = 0; i < signals.Length; i++)
            {
                _token.ThrowIfCancellationRequested();
                var row = _table.Rows[i];
                _log("Reading " + row.FileName);
                float[] values = CalvinHelper.ReadSignals(row.FilePath, out string[] names);
                if (names == null)
                {
                    pgf = pgf ?? ReadPGF(Path.Combine(_libPath, _version.ProbesetSummarize.GetPGFFileName()));
                    names = pgf.Select(p => p.Key).ToArray();
                    values = pgf.Select(p => Median(p.Value.Select(c => values[c]).ToArray())).ToArray();
                }
                if (ids == null)
                {
                    ids = names;
                    idIndex = Enumerable.Range(0, names.Length).GroupBy(k => names[k]).ToDictionary(g => g.Key, g => g.First());
                }
                signals[i] = Enumerable.Repeat(double.NaN, ids.Length).ToArray();
                for (int k = 0; k < names.Length; k++)
                {
                    if (idIndex.TryGetValue(names[k], out int index))
                        signals[i][index] = values[k];
                }
                int remaining = (int)Math.Ceiling(watch.Elapsed.TotalSeconds / (i + 1) * (signals.Length - i - 1));
                if (remaining > 0)
                    _log("ETR=" + remaining.ToString(CultureInfo.InvariantCulture));
            }
            return signals;
        }

        /// <summary>The probesets of a PGF with the CEL cell indices (probe_id - 1) of their probes.</summary>
        private static List<KeyValuePair<string, int[]>> ReadPGF(string path)
        {
            var probesets = new List<KeyValuePair<string, List<int>>>();
            foreach (string line in File.ReadLines(path))
            {
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line[0] != '\t')
                    probesets.Add(new KeyValuePair<string, List<int>>(line.Split('\t')[0], new List<int>()));
                else if (line.StartsWith("\t\t") && probesets.Count > 0)
                    probesets[probesets.Count - 1].Value.Add(int.Parse(line.Substring(2).Split('\t')[0], CultureInfo.InvariantCulture) - 1);
            }
            return probesets.Where(p => p.Value.Count > 0).Select(p => new KeyValuePair<string, int[]>(p.Key, p.Value.ToArray())).ToList();
        }

        private static float Median(float[] values)
        {
            Array.Sort(values);
            int m = values.Length / 2;
            return values.Length % 2 == 1 ? values[m] : (values[m - 1] + values[m]) / 2;
        }

        /// <summary>Least squares fit of [design | blocking] per probeset; per contrast the log2 fold change and the t-test p-value.</summary>
        private void Fit(double[][] signals, int probesetCount, out double[][] foldChanges, out double[][] pValues)
        {
            Matrix<double> x = ConfoundingChecker.BuildModel(_design, _blocking, out int[] rows);
            Matrix<double> xtxInverse = x.TransposeThisAndMultiply(x).PseudoInverse();
            Matrix<double> solver = xtxInverse.TransposeAndMultiply(x);                       // beta = solver * y
            Matrix<double> residualMaker = Matrix<double>.Build.DenseIdentity(rows.Length) - x * solver;
            int df = rows.Length - x.Rank();
            bool withPValues = SupportPValue(_table, _contrastMatrix) && df > 0;

            var contrasts = _contrastMatrix.Contrasts;
            var weights = new Vector<double>[contrasts.Count];
            var varianceFactors = new double[contrasts.Count];
            for (int c = 0; c < contrasts.Count; c++)
            {
                var values = Vector<double>.Build.Dense(x.ColumnCount);
                for (int k = 0; k < contrasts[c].Values.Length; k++)
                    values[k] = contrasts[c].Values[k];
                weights[c] = solver.TransposeThisAndMultiply(values);
                varianceFactors[c] = values * xtxInverse * values;
            }

            foldChanges = contrasts.Select(c => new double[probesetCount]).ToArray();
            pValues = withPValues ? contrasts.Select(c => new double[probesetCount]).ToArray() : null;
            for (int p = 0; p < probesetCount; p++)
            {
                _token.ThrowIfCancellationRequested();
                var y = Vector<double>.Build.Dense(rows.Select(r => signals[r][p]).ToArray());
                var residuals = residualMaker * y;
                double variance = residuals.DotProduct(residuals) / Math.Max(df, 1);
                for (int c = 0; c < contrasts.Count; c++)
                {
                    double estimate = weights[c].DotProduct(y);
                    foldChanges[c][p] = estimate;
                    if (withPValues)
                    {
                        double t = estimate / Math.Sqrt(variance * varianceFactors[c]);
                        pValues[c][p] = 2 * StudentT.CDF(0, 1, df, -Math.Abs(t));
                    }
                }
            }
        }

        private static void WriteParameters(StreamWriter writer, IEnumerable<TACAlgorithmParameter> parameters)
        {
            foreach (var p in parameters)
            {
                writer.WriteLine("#%Algorithm-{0}={1}", p.Key, string.IsNullOrEmpty(p.CurrentValue) ? p.Default : p.CurrentValue);
                if (p is CategoryParameter category)
                    WriteParameters(writer, category.Parameters);
            }
        }

        private HashSet<string> ReadGeneList()
        {
            if (_setting == null || !_setting.Parameters.TryGetValue("EGAGeneList", out var parameter))
                return null;
            string path = parameter.CurrentValue;
            if (string.IsNullOrEmpty(path))
                return null;
            _log("Restricting the result to the gene list " + Path.GetFileName(path));
            return new HashSet<string>(File.ReadLines(path).Select(l => l.Split('\t')[0].Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")));
        }

        private static string Format(double value)
        {
            return value.ToString("G7", CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
            _logWriter?.Dispose();
            _logWriter = null;
        }
    }
}
