/*
 * Choice node used for both "list" and "bool" parameters. It holds the options, the selected
 * option and the default, and emits the parameter's prefix followed by the selected value.
 * Selecting an option re-validates the node and, if the error changed, pushes verification up
 * through the parents. Callers must fill Options and then call SetDefaultValueString.
 */
using System.Collections.Generic;
using System.Linq;
using TACLibrary.Config;

namespace TACAnalysisSetup.AlgorithmSettings
{
    /// <summary>
    /// Currently used for List and Bool types
    /// </summary>
    public class ListParameterVM : BaseParameterVM
    {
        #region Private fields
        private NameValuePair _selectedoption;
        /// <summary>
        /// Raw default value, matched against option values; for bool it is normalized to "True" or
        /// "False".
        /// </summary>
        private string _defaultValue;
        /// <summary>
        /// Display name of the default option; it stays null until SetDefaultValueString finds a
        /// matching option.
        /// </summary>
        private string _defaultValueString;
        #endregion

        #region Properties
        public List<NameValuePair> Options { get; private set; }

        public NameValuePair SelectedOption
        {
            get { return _selectedoption; }
            set
            {
                if (_selectedoption == value) return;
                _selectedoption = value;
                OnPropertyChanged("SelectedOption");

                // The parent chain is re-verified only when this node's error actually changes.
                var error = OnVerify();
                if (Error != error)
                {
                    Error = error;
                    if(Parent != null) Parent.Verify(true);
                }
            }
        }

        /// <summary>
        /// Shows the default option's name rather than the raw config value.
        /// </summary>
        public override string DefaultString { get { return _defaultValueString; } }
        #endregion

        #region Constructor
        public ListParameterVM(IAlgorithmParameter parameter, int level) : base(parameter, level)
        {
            _defaultValue = parameter.Default;

            if(!string.IsNullOrEmpty(_defaultValue))
            {
                // Normalizing "true" or "TRUE" matters because the value comparisons in
                // SetDefaultValueString and SetToDefault are case-sensitive.
                if("bool".Equals(Type, System.StringComparison.OrdinalIgnoreCase))
                {
                    if ("True".Equals(_defaultValue, System.StringComparison.OrdinalIgnoreCase))
                        _defaultValue = "True";
                    else if ("False".Equals(_defaultValue, System.StringComparison.OrdinalIgnoreCase))
                        _defaultValue = "False";
                }
            }

            Options = new List<NameValuePair>();
        }
        #endregion

        #region Public methods
        public void SetDefaultValueString()
        {
            // Uses case-sensitive equality; when no option matches, the previous display string is
            // left as it was.
            var nvp = this.Options.FirstOrDefault(n => n.Value == _defaultValue);
            if (nvp != null)
                _defaultValueString = nvp.Name;
        }

        public override void SetToDefault()
        {
            // When no option matches the default, the selection becomes null, which is an error if
            // the parameter is Required.
            if(!string.IsNullOrEmpty(_defaultValue))
                SelectedOption = Options.FirstOrDefault(o => o.Value == _defaultValue);
            else
                SelectedOption = null;
        }
        #endregion

        #region Protected methods
        protected override string OnVerify()
        {
            if (Required && SelectedOption == null)
            {
                return "No Value Selected";
            }
            else
                return null;
        }

        public override string GetAlgorithmString()
        {
            // With no selection or an empty value the node contributes nothing, so its enclosing
            // category can skip it.
            if (SelectedOption == null || string.IsNullOrEmpty(SelectedOption.Value))
                return string.Empty;

            if (string.IsNullOrEmpty(_parameter.AlgorithmString))
                return SelectedOption.Value;

            // For example, prefix "-m " and value "fast" give "-m fast".
            return _parameter.AlgorithmString + SelectedOption.Value;
        }
        #endregion
    }
}
