/*
 * Reads one sample file's signals and reduces them to the five box-plot statistics. GetPercentiles
 * filters and sorts the values, and Percentile then reads quartiles from that sorted array.
 */
using System;
using System.Linq;
using TACLibrary.Analysis;
using TACLibrary.Calvin;

namespace TACResources.IO
{
    public static class BoxPlotDataReader
    {
        /// <summary>
        /// The 0, 25, 50, 75 and 100th percentiles of the file's log2 signals (CEL: log2 intensities),
        /// interpolated linearly between the sorted values; values that are not finite are left out.
        /// </summary>
        public static PercentilesInfo GetPercentiles(string filePath)
        {
            double[] values = CalvinHelper.ReadSignals(filePath, out _)
                .Where(v => !float.IsNaN(v) && !float.IsInfinity(v))
                .Select(v => (double)v).ToArray();

            // A file whose values are all NaN or infinite ends up here too, not only an empty
            // file.
            if (values.Length == 0)
                throw new InvalidOperationException(string.Format("The file {0} holds no signal values.", filePath));

            // Percentile interpolates between neighbouring entries, so it is only correct on
            // ascending data.
            Array.Sort(values);

            return new PercentilesInfo
            {
                Min = values[0],
                Percentile25 = Percentile(values, 0.25),
                Median = Percentile(values, 0.5),
                Percentile75 = Percentile(values, 0.75),
                Max = values[values.Length - 1]
            };
        }

        private static double Percentile(double[] sorted, double p)
        {
            // The position is counted on a zero-based scale. With 4 values and p = 0.25, pos =
            // 0.75, so the result is sorted[0] + 0.75 * (sorted[1] - sorted[0]).
            double pos = p * (sorted.Length - 1);
            int lower = (int)Math.Floor(pos);
            // This catches p = 1 and single-value arrays (pos 0, lower 0), where reading lower + 1
            // would run past the end.
            if (lower >= sorted.Length - 1)
                return sorted[sorted.Length - 1];
            return sorted[lower] + (pos - lower) * (sorted[lower + 1] - sorted[lower]);
        }
    }
}
