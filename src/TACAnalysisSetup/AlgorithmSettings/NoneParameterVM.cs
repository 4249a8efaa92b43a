/*
 * Parameter with no value to enter. It adds only its AlgorithmString, or nothing when that is
 * empty, has no default to restore and never reports an error.
 */
using TACLibrary.Config;

namespace TACAnalysisSetup.AlgorithmSettings
{
    public class NoneParameterVM : BaseParameterVM
    {
        public NoneParameterVM(IAlgorithmParameter parameter, int level) : base(parameter, level) { }

        public override string GetAlgorithmString()
        {
            if (!string.IsNullOrEmpty(_parameter.AlgorithmString))
                return _parameter.AlgorithmString;
            return string.Empty;
        }

        public override void SetToDefault() { }

        protected override string OnVerify()
        {
            return null;
        }
    }
}
