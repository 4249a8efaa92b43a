/*
 * View model for a parameter that takes a decimal number. The optional Min and Max bounds are
 * parsed once, at construction, and the typed text is checked against them. For the algorithm
 * command, the value is written in English culture after the parameter's AlgorithmString prefix.
 */
using TACLibrary.Config;

namespace TACAnalysisSetup.AlgorithmSettings
{
    public class DoubleValueParameterVM : ValueParameterVM
    {
        public double? MinValue { get; private set; }
        public double? MaxValue { get; private set; }

        public DoubleValueParameterVM(IAlgorithmParameter parameter, int level) : base(parameter, level) 
        {
            // Bounds come from the Min and Max strings through ParseDouble_EN; a null result
            // leaves that side unbounded in Validate.
            MinValue = TACLibrary.Utils.ParseDouble_EN(Min);
            MaxValue = TACLibrary.Utils.ParseDouble_EN(Max);
        }

        /// <summary>
        /// The base OnVerify has already handled blank text, so the text here is non-blank. It is
        /// parsed with the current culture, and both bounds are inclusive: with Min 0 and Max 1,
        /// the values 0 and 1 pass but 1.5 is rejected.
        /// </summary>
        protected override string Validate()
        {
            double value;

            if (!double.TryParse(CurrentValue, out value))
                return "Invalid number";

            if (MinValue != null)
            {
                if (value < MinValue.Value)
                    return "Value cannot be less than " + MinValue.Value;
            }

            if (MaxValue != null)
            {
                if (value > MaxValue.Value)
                    return "Value cannot be greater than " + MaxValue.Value;
            }
            return null;
        }

        public override void SetToDefault()
        {
            // The default is parsed from DefaultString and written back with the current culture,
            // so it passes the current-culture parsing in Validate. A default that cannot be
            // parsed empties the field.
            var defaultValue = TACLibrary.Utils.ParseDouble_EN(DefaultString);
            if (defaultValue != null)
                CurrentValue = defaultValue.Value.ToString();
            else
                CurrentValue = null;
        }

        public override string GetAlgorithmString()
        {
            double value;
            var currentValue = CurrentValue;

            // Blank or non-numeric text adds nothing. A valid value is written again in
            // EnglishCulture and appended to the prefix: 0,5 typed under a comma-decimal culture
            // becomes 0.5, and with the prefix "-t " the result is "-t 0.5".
            if (!string.IsNullOrEmpty(currentValue) && double.TryParse(currentValue, out value))
            {
                var currentValueInEnglish = value.ToString(TACLibrary.Utils.EnglishCulture);
                if (!string.IsNullOrEmpty(_parameter.AlgorithmString))
                    return _parameter.AlgorithmString + currentValueInEnglish;

                return currentValueInEnglish;
            }
            return string.Empty;
        }
    }
}
