/*
 * Enumerations for analysis kinds, CHP file kinds and attribute column roles, plus an extension
 * that gives a column role its display name.
 */
namespace TACLibrary
{
    public enum AnalysisType
    {
        ANOVA,
        AlternativeSplicing,
        Exon,
        Unsupervised,
        EGA,
        MetaConsensus
    }

    public enum ChpFileType
    {
        Gene,
        Exon,
        Bootstrap
    }

    public enum TACAttributeColumnType
    {
        Text,
        Factor,
        RandomFactor,
        Batch,
        Confounding,
        Covariate,
        Blocking
    }

    public static class TACAttributeColumnTypeNameConverter
    {
        public static string GetTACAttributeColumnName(this TACAttributeColumnType type)
        {
            switch (type)
            {
                // Only RandomFactor differs from its enum name; any other role, e.g. Covariate,
                // shows as "Covariate".
                case TACAttributeColumnType.RandomFactor:
                    return "Random Factor";
                default:
                    return type.ToString();
            }
        }
    }
}
