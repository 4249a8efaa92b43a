/*
 * Group node whose children are all active together. Its error is the newline-joined errors of its
 * children. Its algorithm string is its own prefix followed by the children's non-empty strings,
 * optionally separated.
 */
using System.Collections.Generic;
using System.Linq;

namespace TACAnalysisSetup.AlgorithmSettings
{
    public class CategoryParameterVM : BaseParameterVM
    {
        #region Private fields
        private bool _isExpanded;
        #endregion

        #region Properties
        public List<BaseParameterVM> Parameters { get; private set; }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { SetField(ref _isExpanded, value); }
        }
        #endregion

        #region Constructor
        public CategoryParameterVM(TACLibrary.Config.IAlgorithmParameter parameter, int level) : base(parameter, level)
        {
            Parameters = new List<BaseParameterVM>();
        }
        #endregion

        #region Public methods
        public override void SetToDefault()
        {
            Parameters.ForEach(p => p.SetToDefault());
        }

        /// <summary>
        /// Upward verification (true) recomputes only this node's Error from the children's current
        /// errors, then moves on to the parent. Downward verification (false) first re-verifies
        /// every child recursively and then aggregates. The upward path relies on sibling errors
        /// already being current.
        /// </summary>
        public override void Verify(bool verifyUp)
        {
            if(verifyUp)
            {
                Error = OnVerify();
                if(Parent != null)
                {
                    Parent.Verify(verifyUp);
                }
            }
            else
            {
                foreach(var p in Parameters)
                {
                    p.Verify(verifyUp);
                }

                Error = OnVerify();
            }
        }
        #endregion

        #region Protected methods
        protected override string OnVerify()
        {
            // For example, two children that each report "No Value Selected" produce a two-line
            // error; a node with no failing children yields null, so HasError is false.
            var error = string.Join("\n", Parameters.Where(p => p.HasError).Select(p => p.Error));

            if(string.IsNullOrEmpty(error))
            {
                return null;
            }
            else
            {
                return error;
            }
        }

        public override string GetAlgorithmString()
        {
            // This cast requires the wrapped config to be a CategoryParameter, and the builder
            // guarantees that for both categories and containers.
            var cp = (TACLibrary.Config.CategoryParameter)_parameter;
            string ret = string.IsNullOrEmpty(cp.AlgorithmString) ? string.Empty : _parameter.AlgorithmString;
            List<string> subParams = new List<string>();
            foreach(var p in Parameters)
            {
                var algo = p.GetAlgorithmString();
                if (!string.IsNullOrEmpty(algo))
                    subParams.Add(algo);
            }

            // When no child contributes anything, the whole group is omitted, including its
            // prefix. For example, prefix "-g " with children "x" and "y" and separator "," gives
            // "-g x,y"; without a separator, the children are concatenated directly.
            if(subParams.Count > 0)
            {
                if (string.IsNullOrEmpty(cp.Separator))
                    ret += string.Concat(subParams);
                else
                    ret += string.Join(cp.Separator, subParams);

                return ret;
            }

            return string.Empty;
        }
        #endregion
    }
}
