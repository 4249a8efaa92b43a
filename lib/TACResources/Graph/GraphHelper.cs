using System;

namespace TACResources.Graph
{
    public class GraphRange
    {
        public GraphRange(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; private set; }

        public double Max { get; private set; }
    }

    public static class GraphHelper
    {
        /// <summary>
        /// Widens the range outward to multiples of a nice step (1, 2, 2.5 or 5 times a power of ten)
        /// that splits it into at most about n intervals. An empty or invalid range is returned as it is.
        /// </summary>
        public static GraphRange RoundToNiceRange(GraphRange range, int n)
        {
            double span = range.Max - range.Min;
            if (n < 1 || !(span > 0) || double.IsInfinity(span))
                return range;

            double rawStep = span / n;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(rawStep)));
            double step = 10 * magnitude;
            foreach (double nice in new[] { 1, 2, 2.5, 5 })
            {
                if (rawStep <= nice * magnitude * (1 + 1e-9))
                {
                    step = nice * magnitude;
                    break;
                }
            }

            // the tolerances absorb rounding: a step or bound that is nice up to rounding stays as it is
            return new GraphRange(Math.Floor(range.Min / step + 1e-9) * step, Math.Ceiling(range.Max / step - 1e-9) * step);
        }
    }
}
