using System.Collections.Generic;
using System.Linq;

namespace TACLibrary.Analysis
{
    /// <summary>
    /// A cell-means design: one row per sample (in table order), one column per combination of levels that occurs in the samples
    /// (1 when the sample has that combination, else 0), and one column per covariate holding its numeric value.
    /// </summary>
    public class DesignMatrix
    {
        internal DesignMatrix(double[,] values, List<FactorLevelPair[]> columnPairs, TACAttributeColumn[] columns)
        {
            Values = values;
            ColumnPairs = columnPairs;
            Columns = columns;
        }

        public double[,] Values { get; private set; }

        /// <summary>The level combination of each design column; null for a covariate column.</summary>
        public List<FactorLevelPair[]> ColumnPairs { get; private set; }

        public TACAttributeColumn[] Columns { get; private set; }

        public int RowCount { get { return Values.GetLength(0); } }

        public int ColumnCount { get { return Values.GetLength(1); } }

        /// <summary>The number of samples that belong to any of the given design columns.</summary>
        internal int GetSampleCount(IEnumerable<int> designColumns)
        {
            return Enumerable.Range(0, RowCount).Count(r => designColumns.Any(c => ColumnPairs[c] != null && Values[r, c] != 0));
        }
    }

    public static class DesignMatrixHelper
    {
        public static DesignMatrix GenerateDesignMatrix(TACAttributeTable table, TACAttributeColumn[] columns, FactorLevelPairDictionary factorLevelDict)
        {
            columns = columns.OrderBy(c => table.Columns.IndexOf(c)).ToArray();
            var factors = columns.Where(c => c.ColumnType != TACAttributeColumnType.Covariate).ToArray();
            var covariates = columns.Where(c => c.ColumnType == TACAttributeColumnType.Covariate).ToArray();
            var comparer = new AlphaNumericComparer(1, -1);

            // The level combination of each sample (null when a value is missing)
            string[][] sampleLevels = table.Rows.Select(r => factors.Select(f => r[f.ColumnName]).ToArray()).ToArray();
            List<string[]> combinations = sampleLevels
                .Where(l => factors.Length > 0 && l.All(v => !string.IsNullOrEmpty(v)))
                .GroupBy(l => string.Join("\t", l)).Select(g => g.First())
                .OrderBy(l => l, Comparer<string[]>.Create((x, y) => x.Zip(y, comparer.Compare).FirstOrDefault(c => c != 0)))
                .ToList();

            var columnPairs = combinations
                .Select(l => l.Select((level, i) => factorLevelDict.GetFactorLevelPair(factors[i].ColumnName, level)).ToArray())
                .ToList();
            columnPairs.AddRange(covariates.Select(c => (FactorLevelPair[])null));

            var values = new double[table.Rows.Length, columnPairs.Count];
            for (int r = 0; r < table.Rows.Length; r++)
            {
                for (int c = 0; c < combinations.Count; c++)
                    values[r, c] = combinations[c].SequenceEqual(sampleLevels[r]) ? 1 : 0;
                for (int c = 0; c < covariates.Length; c++)
                    values[r, combinations.Count + c] = double.TryParse(table.Rows[r][covariates[c].ColumnName], out double value) ? value : 0; // as the setup check reads it
            }
            return new DesignMatrix(values, columnPairs, columns);
        }
    }
}
