/*
 * Shared base for parameters edited as text. The CurrentValue setter stores the text, raises the
 * change notification and verifies again. Only when the error message changes does it update Error
 * and ask Parent to verify again. Subclasses supply Validate for the checks specific to their
 * type.
 */
using TACLibrary.Config;

namespace TACAnalysisSetup.AlgorithmSettings
{
    public abstract class ValueParameterVM : BaseParameterVM
    {
        protected string _currentValue;

        public ValueParameterVM(IAlgorithmParameter parameter, int level) : base(parameter, level) { }

        public string CurrentValue
        {
            get { return _currentValue; }
            set
            {
                // An unchanged value returns early, so no notification or verification follows.
                if (_currentValue == value)
                    return;

                _currentValue = value;
                OnPropertyChanged("CurrentValue");

                var error = OnVerify();
                // Parent is verified again only when the error text changes: typing 5 and then 6,
                // both within range, leaves Error null and does not touch the parent.
                if (Error != error)
                {
                    Error = error;
                    if (Parent != null)
                        Parent.Verify(true);
                }
            }
        }

        protected override string OnVerify()
        {
            // Blank or whitespace-only text is settled here, before Validate runs; it is an error
            // only when the parameter is Required.
            if (string.IsNullOrWhiteSpace(_currentValue))
                return Required ? "Enter a value" : null;

            return Validate();
        }

        protected abstract string Validate();
    }
}
