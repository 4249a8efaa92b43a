/*
 * Kinds of sample file distinguished: CEL, CHP, or Unknown.
 */
namespace TACAnalysisSetup.SampleTable
{
    public enum SampleFileType
    {
        CEL,
        CHP,
        Unknown
    }
}
