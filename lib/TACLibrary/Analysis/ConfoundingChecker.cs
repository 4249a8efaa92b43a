using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace TACLibrary.Analysis
{
    public static class ConfoundingChecker
    {
        /// <summary>
        /// True when the design and the blocking columns can be fitted together ([design | blocking] has full column rank);
        /// else false, and info names the blocking columns confounded with the design.
        /// </summary>
        public static bool Check(DesignMatrix design, DesignMatrix blocking, TACAttributeTable table, ref string info)
        {
            if (design == null || IsFullRank(design, blocking))
                return true;

            TACAttributeColumn[] suspects = blocking == null ? design.Columns : blocking.Columns;
            List<string> confounded = suspects
                .Where(c => blocking != null && !IsFullRank(design, DesignMatrixHelper.GenerateDesignMatrix(table, new[] { c }, new FactorLevelPairDictionary())))
                .Select(c => c.ColumnName).ToList();
            if (confounded.Count == 0)
                confounded = suspects.Select(c => c.ColumnName).ToList();

            info = string.Format("The column(s) \"{0}\" are confounded with \"{1}\": there are not enough samples to tell their effects apart. Please change or remove the column(s).",
                string.Join("\", \"", confounded), string.Join("\", \"", design.Columns.Select(c => c.ColumnName)));
            return false;
        }

        private static bool IsFullRank(DesignMatrix design, DesignMatrix blocking)
        {
            var model = BuildModel(design, blocking, out _);
            return model.RowCount >= model.ColumnCount && model.Rank() == model.ColumnCount;
        }

        /// <summary>
        /// The model matrix [design | blocking] over the samples that belong to a design group. The cell-means design already holds the
        /// intercept, so the first level combination of the blocking columns is left out (it is the reference block).
        /// </summary>
        internal static Matrix<double> BuildModel(DesignMatrix design, DesignMatrix blocking, out int[] rows)
        {
            bool hasGroups = design.ColumnPairs.Any(p => p != null);
            rows = Enumerable.Range(0, design.RowCount)
                .Where(r => !hasGroups || Enumerable.Range(0, design.ColumnCount).Any(c => design.ColumnPairs[c] != null && design.Values[r, c] != 0))
                .ToArray();

            var columns = new List<double[]>();
            for (int c = 0; c < design.ColumnCount; c++)
                columns.Add(rows.Select(r => design.Values[r, c]).ToArray());
            if (blocking != null)
            {
                int reference = blocking.ColumnPairs.FindIndex(p => p != null);
                for (int c = 0; c < blocking.ColumnCount; c++)
                {
                    if (c != reference)
                        columns.Add(rows.Select(r => blocking.Values[r, c]).ToArray());
                }
            }
            return Matrix<double>.Build.DenseOfColumnArrays(columns);
        }
    }
}
