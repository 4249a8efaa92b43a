/*
 * Abstract base for every node in the parameter tree. It exposes the wrapped config parameter's
 * fields read-only, and holds the label width, the validation error and the parent link.
 * Subclasses supply OnVerify, SetToDefault and GetAlgorithmString. Verify stores OnVerify's result
 * in Error and, when asked, re-verifies each ancestor in turn.
 */
using System.Windows.Input;
using TACLibrary.Config;
using TACResources;
using TACResources.ViewModels;

namespace TACAnalysisSetup.AlgorithmSettings
{
    public abstract class BaseParameterVM : BaseVM
    {
        #region Private fields
        /// <summary>
        /// Subclasses read this wrapped config parameter directly, for example its AlgorithmString
        /// prefix.
        /// </summary>
        protected readonly IAlgorithmParameter _parameter;
        private string _error;
        #endregion

        #region Properties
        public int Level { get; private set; }
        public string Name { get { return _parameter.Name; } }
        public string Description { get { return _parameter.Description; } }
        public bool Required { get { return _parameter.Required; } }
        public virtual string DefaultString { get { return _parameter.Default; } }
        public string Type { get { return _parameter.Type; } }
        public double LabelWidth { get; set; }
        public string Min { get { return _parameter.Min; } }
        public string Max { get { return _parameter.Max; } }

        public string AlgorithmString
        {
            get { return GetAlgorithmString(); }
        }

        /// <summary>
        /// A null Error means the node is valid. The setter skips unchanged values and raises
        /// change events for both Error and HasError, because HasError is derived from it.
        /// </summary>
        public string Error
        {
            get { return _error; }
            protected set
            {
                if (_error == value) return;
                _error = value;
                OnPropertyChanged("Error", "HasError");
            }
        }

        public bool HasError
        {
            get { return _error != null; }
        }

        public ICommand DefaultCommand { get; private set; }
        #endregion

        #region Constructor
        public BaseParameterVM(IAlgorithmParameter parameter, int level)
        {
            _parameter = parameter;
            Level = level;
            // This width is provisional, because NormalizeLabelWidth later overwrites it with the
            // widest sibling's width.
            LabelWidth = AlgorithmSettingsVM.CalculateLabelWidth(this.Name);
            // Lets a bound control reset this node, and for groups the whole subtree, back to its
            // defaults.
            DefaultCommand = new GenericCommand(SetToDefault);
        }
        #endregion

        #region Public methods
        public abstract string GetAlgorithmString();

        public BaseParameterVM Parent { get; set; }

        /// <summary>
        /// With verifyUp set to true, the node refreshes its own Error and then walks the Parent
        /// chain, so ancestors that aggregate child errors stay current.
        /// </summary>
        public virtual void Verify(bool verifyUp)
        {
            Error = OnVerify();

            if(verifyUp && Parent != null)
            {
                Parent.Verify(verifyUp);
            }
        }

        public abstract void SetToDefault();
        #endregion

        #region Protected methods
        protected abstract string OnVerify();
        #endregion
    }
}
