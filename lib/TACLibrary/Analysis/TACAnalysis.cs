using System.Linq;

namespace TACLibrary.Analysis
{
    public partial class TACAnalysis
    {
        /// <summary>
        /// Whether p-values can be computed: true when some group (level combination) that a contrast compares holds more than one sample,
        /// so that the fit has replicates to estimate the variance from.
        /// </summary>
        public static bool SupportPValue(TACAttributeTable table, ContrastMatrix contrastMatrix)
        {
            if (contrastMatrix == null)
                return false;
            return contrastMatrix.Contrasts.Any(contrast => contrast.GroupColumns.Any(g => g.Any(c => contrastMatrix.Design.GetSampleCount(new[] { c }) > 1)));
        }
    }
}
