using TACResources.ViewModels;

namespace TACAnalysisSetup.CustomComparison
{
    public enum QuestionPartType
    {
        Sentence,
        FactorLevelSelection
    }
}
