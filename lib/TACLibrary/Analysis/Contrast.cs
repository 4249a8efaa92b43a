using System.Collections.Generic;
using System.Linq;

namespace TACLibrary.Analysis
{
    public enum ContrastType
    {
        /// <summary>Group 1 against group 2.</summary>
        Simple,
        /// <summary>An interaction: <see cref="Contrast.SubContrast1"/> minus <see cref="Contrast.SubContrast2"/>.</summary>
        SumOfContrast
    }

    /// <summary>
    /// A comparison of two groups of design columns. <see cref="Values"/> (one per design column) average each group's
    /// columns, positive for group 1 and negative for group 2, so that Values x coefficients is the log2 fold change.
    /// </summary>
    public class Contrast
    {
        private readonly DesignMatrix _design;

        internal Contrast(DesignMatrix design, double[] values, int[][] groupColumns, string[] groupNames, string desc, string inverseDesc)
        {
            _design = design;
            Values = values;
            GroupColumns = groupColumns;
            GroupPairs = groupColumns.Select(g => g.Select(c => design.ColumnPairs[c]).ToList()).ToArray();
            GroupNames = groupNames;
            ContrastName = groupNames[0] + " vs " + groupNames[1];
            InverseName = groupNames[1] + " vs " + groupNames[0];
            Desc = desc;
            InverseDesc = inverseDesc;
            ContrastIndexReference = -1;
        }

        public double[] Values { get; private set; }

        public string ContrastName { get; set; }
        public string InverseName { get; set; }
        public string Desc { get; set; }
        public string InverseDesc { get; set; }
        public string[] GroupNames { get; set; }

        /// <summary>For each of the two groups, the level combinations of its design columns.</summary>
        public List<FactorLevelPair[]>[] GroupPairs { get; private set; }

        /// <summary>For each of the two groups, the indices of its design columns.</summary>
        internal int[][] GroupColumns { get; private set; }

        public int ContrastIndex { get; set; }
        public string ID { get; set; }
        /// <summary>The index of an equal contrast already in the matrix that stands for this one; -1 when none.</summary>
        public int ContrastIndexReference { get; set; }

        public ContrastType ContrastType { get; private set; }
        public Contrast SubContrast1 { get; private set; }
        public Contrast SubContrast2 { get; private set; }
        /// <summary>Only a part of an interaction, not asked for by itself.</summary>
        public bool InternalSubContrast { get; set; }

        public int GetGroup1SampleCount()
        {
            return _design.GetSampleCount(GroupColumns[0]);
        }

        public int GetGroup2SampleCount()
        {
            return _design.GetSampleCount(GroupColumns[1]);
        }

        internal static Contrast CreateInteraction(Contrast src, Contrast des, string desc, string inverseDesc)
        {
            var groups = new[] { src.GroupColumns.SelectMany(g => g).ToArray(), des.GroupColumns.SelectMany(g => g).ToArray() };
            var values = src.Values.Zip(des.Values, (a, b) => a - b).ToArray();
            var names = new[] { "(" + src.ContrastName + ")", "(" + des.ContrastName + ")" };
            return new Contrast(src._design, values, groups, names, desc, inverseDesc)
            {
                ContrastType = ContrastType.SumOfContrast,
                SubContrast1 = src,
                SubContrast2 = des
            };
        }
    }

    public class ContrastMatrix
    {
        public ContrastMatrix(DesignMatrix design)
        {
            Design = design;
            Contrasts = new List<Contrast>();
        }

        public DesignMatrix Design { get; private set; }

        public List<Contrast> Contrasts { get; private set; }
    }

    public static class ContrastMatrixHelper
    {
        /// <summary>Every pairwise comparison of the levels of each factor, in level order.</summary>
        public static ContrastMatrix GenerateContrastMatrix(DesignMatrix design, TACAttributeTable table, TACAttributeColumn[] factors, FactorLevelPairDictionary factorLevelDict)
        {
            var matrix = new ContrastMatrix(design);
            foreach (var factor in factors)
            {
                var levels = factor.Levels;
                for (int i = 0; i < levels.Count; i++)
                {
                    for (int j = i + 1; j < levels.Count; j++)
                    {
                        var contrast = CreateOneFactorContrast(matrix, design, factor.ColumnName, levels[i], levels[j], factorLevelDict, null);
                        if (contrast == null)
                            continue;
                        contrast.ContrastIndex = matrix.Contrasts.Count;
                        contrast.ID = "Contrast_" + matrix.Contrasts.Count;
                        matrix.Contrasts.Add(contrast);
                    }
                }
            }
            return matrix;
        }

        /// <summary>level1 against level2 of a factor, within the subgroup when given; null when a group has no sample.</summary>
        public static Contrast CreateOneFactorContrast(ContrastMatrix contrastMatrix, DesignMatrix design, string factorName, string level1, string level2,
            FactorLevelPairDictionary factorLevelDict, AnalysisSubgroup subgroup)
        {
            return Create(design, subgroup, factorName, level1, level2, null, null);
        }

        /// <summary>level1 against level2 of col1 within level3 of col2 (and the subgroup); null when a group has no sample.</summary>
        public static Contrast CreateSubContrast(ContrastMatrix contrastMatrix, DesignMatrix design, FactorLevelPairDictionary factorLevelDict,
            string level1, string level2, string level3, TACAttributeColumn col1, TACAttributeColumn col2, AnalysisSubgroup subgroup)
        {
            return Create(design, subgroup, col1.ColumnName, level1, level2, col2.ColumnName, level3);
        }

        /// <summary>The interaction: the src sub-contrast (factor2 = level3) minus the des sub-contrast (factor2 = level4).</summary>
        public static Contrast CreateInteractionContrast(ContrastMatrix contrastMatrix, DesignMatrix design, FactorLevelPairDictionary factorLevelDict,
            string level1, string level2, string level3, string level4, Contrast src, Contrast des, string factor1, string factor2, AnalysisSubgroup subgroup)
        {
            if (src == null || des == null)
                return null;
            string within = subgroup == null ? "" : " within " + subgroup.Name;
            string desc = string.Format("{0}: {1} vs {2}, {3}: {4} vs {5}{6}", factor1, level1, level2, factor2, level3, level4, within);
            string inverseDesc = string.Format("{0}: {1} vs {2}, {3}: {4} vs {5}{6}", factor1, level1, level2, factor2, level4, level3, within);
            return Contrast.CreateInteraction(src, des, desc, inverseDesc);
        }

        private static Contrast Create(DesignMatrix design, AnalysisSubgroup subgroup, string factor, string level1, string level2, string otherFactor, string otherLevel)
        {
            int[] group1 = FindColumns(design, subgroup, factor, level1, otherFactor, otherLevel);
            int[] group2 = FindColumns(design, subgroup, factor, level2, otherFactor, otherLevel);
            if (group1.Length == 0 || group2.Length == 0)
                return null;

            var values = new double[design.ColumnCount];
            foreach (int c in group1)
                values[c] += 1.0 / group1.Length;
            foreach (int c in group2)
                values[c] -= 1.0 / group2.Length;

            string within = string.Join(" and ", new[] { otherLevel, subgroup?.Name }.Where(s => s != null));
            string suffix = within.Length == 0 ? "" : " (" + within + ")";
            string descSuffix = (otherFactor == null ? "" : string.Format(" within {0}: {1}", otherFactor, otherLevel)) + (subgroup == null ? "" : " within " + subgroup.Name);
            return new Contrast(design, values, new[] { group1, group2 }, new[] { level1 + suffix, level2 + suffix },
                string.Format("{0}: {1} vs {2}{3}", factor, level1, level2, descSuffix),
                string.Format("{0}: {1} vs {2}{3}", factor, level2, level1, descSuffix));
        }

        private static int[] FindColumns(DesignMatrix design, AnalysisSubgroup subgroup, string factor, string level, string otherFactor, string otherLevel)
        {
            return Enumerable.Range(0, design.ColumnCount).Where(c =>
            {
                var pairs = design.ColumnPairs[c];
                return pairs != null
                    && pairs.Any(p => p.Factor == factor && p.Level == level)
                    && (otherFactor == null || pairs.Any(p => p.Factor == otherFactor && p.Level == otherLevel))
                    && (subgroup == null || subgroup.Contains(pairs));
            }).ToArray();
        }
    }
}
