using System.Collections.Generic;

namespace TACLibrary.Analysis
{
    /// <summary>
    /// The 0, 25, 50, 75 and 100th percentiles of one sample's log2 signals (one box of a box plot).
    /// </summary>
    public class PercentilesInfo
    {
        /// <summary>Index of the step (into <see cref="PercentilesInfoTable.StepNames"/>) the values belong to.</summary>
        public int Index { get; set; }

        public double Min { get; set; }
        public double Percentile25 { get; set; }
        public double Median { get; set; }
        public double Percentile75 { get; set; }
        public double Max { get; set; }
    }

    /// <summary>
    /// Box plot data: per sample, the percentiles of each step.
    /// </summary>
    public class PercentilesInfoTable
    {
        public List<PercentilesInfo[]> Samples { get; set; }

        public string[] StepNames { get; set; }
    }
}
