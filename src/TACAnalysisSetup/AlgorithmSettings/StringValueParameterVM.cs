/*
 * Free-text parameter: any non-blank text passes, because Validate returns no error and blank
 * input is judged by the base class's Required check.
 */
using TACLibrary.Config;

namespace TACAnalysisSetup.AlgorithmSettings
{
    public class StringValueParameterVM : ValueParameterVM
    {
        public StringValueParameterVM(IAlgorithmParameter parameter, int level) : base(parameter, level) { }

        public override string GetAlgorithmString()
        {
            var currentValue = CurrentValue;

            // Blank text adds nothing; otherwise the text is appended to AlgorithmString as it is,
            // with no culture conversion.
            if (!string.IsNullOrEmpty(currentValue))
            {
                if (!string.IsNullOrEmpty(_parameter.AlgorithmString))
                    return _parameter.AlgorithmString + currentValue;

                return currentValue;
            }
            return string.Empty;
        }

        public override void SetToDefault()
        {
            // Restores the raw DefaultString without parsing it.
            CurrentValue = DefaultString;
        }

        protected override string Validate()
        {
            return null;
        }
    }
}
