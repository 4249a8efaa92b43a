/*
 * Category node with no behaviour of its own; the builder creates its children at its own level
 * instead of one deeper.
 */
using TACLibrary.Config;

namespace TACAnalysisSetup.AlgorithmSettings
{
    public class ContainerParameterVM : CategoryParameterVM
    {
        public ContainerParameterVM(IAlgorithmParameter parameter, int level) : base(parameter, level)
        {
        }
    }
}
