/*
 * Defines the pieces a question sentence is made of. Each part reports its kind through Type, and
 * QuestionBaseVM.View switches on it to render fixed text as a run and selection parts as inline
 * controls.
 */
using TACResources.ViewModels;

namespace TACAnalysisSetup.CustomComparison
{
    public enum QuestionPartType
    {
        Sentence,
        FactorLevelSelection
    }

    public abstract class QuestionPartVM : BaseVM
    {
        public abstract QuestionPartType Type { get; }
    }

    public class SentencePartVM : QuestionPartVM
    {
        public string Text { get; private set; }

        public SentencePartVM(string text)
        {
            Text = text;
        }

        public override QuestionPartType Type { get { return QuestionPartType.Sentence; } }
    }
}
