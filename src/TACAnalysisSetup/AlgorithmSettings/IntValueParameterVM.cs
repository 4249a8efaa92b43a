/*
 * View model for a parameter that takes a whole number. The optional Min and Max bounds are parsed
 * once, at construction, and the typed text is checked against them. For the algorithm command,
 * the value is written in English culture after the parameter's AlgorithmString prefix.
 */
using TACLibrary.Config;

namespace TACAnalysisSetup.AlgorithmSettings
{
    public class IntValueParameterVM : ValueParameterVM
    {
        public int? MinValue { get; private set; }
        public int? MaxValue { get; private set; }

        public IntValueParameterVM(IAlgorithmParameter parameter, int level) : base(parameter, level) 
        {
            // A null result from ParseInt_EN leaves that side unbounded in Validate.
            MinValue = TACLibrary.Utils.ParseInt_EN(Min);
            MaxValue = TACLibrary.Utils.ParseInt_EN(Max);
        }

        /// <summary>
        /// The base OnVerify has already handled blank text, so the text here is non-blank.
        /// Decimals such as 2.5 fail int.TryParse, and both bounds are inclusive: with Min 1 and
        /// Max 10, the values 1 and 10 pass but 0 and 11 fail.
        /// </summary>
        protected override string Validate()
        {
            int value;
            if (!int.TryParse(CurrentValue, out value))
                return "Invalid Integer";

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
            // The default is rewritten in current-culture form, so it passes the parsing in
            // Validate; a default that cannot be parsed empties the field.
            var defaultValue = TACLibrary.Utils.ParseInt_EN(DefaultString);
            if (defaultValue != null)
                CurrentValue = defaultValue.Value.ToString();
            else
                CurrentValue = null;
        }

        public override string GetAlgorithmString()
        {
            int value;
            var currentValue = CurrentValue;

            // Blank or non-integer text adds nothing; otherwise, prefix "-k " and value 5 give "-k
            // 5".
            if (!string.IsNullOrEmpty(currentValue) && int.TryParse(currentValue, out value))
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
