/*
 * Group node where at most one child is selected at a time. Both its error and its algorithm
 * string come only from the selected child. DefaultString names the child to select by default.
 * Selecting a child verifies that child downward, then recomputes this node's error and propagates
 * it up the tree if it changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using TACLibrary.Config;
using TACResources;
using TACResources.ViewModels;

namespace TACAnalysisSetup.AlgorithmSettings
{
    public class SingleCategoryParameterVM : BaseParameterVM
    {
        #region Private fields
        private BaseParameterVM _selectedParameter;
        private bool _isExpanded;
        #endregion

        #region Properties
        public List<BaseParameterVM> Parameters { get; private set; }

        public BaseParameterVM SelectedParameter
        {
            get { return _selectedParameter; }
            set
            {
                if (_selectedParameter == value) return;
                _selectedParameter = value;
                // HasContent is raised together with SelectedParameter because it depends on the
                // selection.
                OnPropertyChanged("SelectedParameter", "HasContent");
                // Refreshes the new child's error before OnVerify below reads it.
                if (_selectedParameter != null) _selectedParameter.Verify(false);

                var error = OnVerify();
                if (Error != error)
                {
                    Error = error;
                    if(Parent != null) Parent.Verify(true);
                }
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { SetField(ref _isExpanded, value);
                OnPropertyChanged("IsExpanded");
            }
        }

        public bool HasContent
        {
            // HasContent is false when nothing is selected or when the selected child's type is
            // exactly "none"; this comparison is case-sensitive, unlike the builder's type match.
            get { return SelectedParameter != null && SelectedParameter.Type != "none"; }
        }
        #endregion

        #region Constructor
        public SingleCategoryParameterVM(IAlgorithmParameter parameter, int level) : base(parameter, level)
        {
            Parameters = new List<BaseParameterVM>();
        }
        #endregion

        #region Public method
        public override void SetToDefault()
        {
            // Children are reset first, so the child chosen through the setter is verified in its
            // default state.
            Parameters.ForEach(p => p.SetToDefault());
            if (!string.IsNullOrEmpty(this.DefaultString))
                SelectedParameter = Parameters.FirstOrDefault(p => p.Name == this.DefaultString);
            else
                SelectedParameter = null;
        }

        public override void Verify(bool verifyUp)
        {
            if (verifyUp)
            {
                Error = OnVerify();
                if (Parent != null)
                {
                    Parent.Verify(verifyUp);
                }
            }
            else
            {
                // Downward verification descends only into the selected child, because OnVerify
                // never reads the other children's errors.
                if(SelectedParameter != null)
                    this.SelectedParameter.Verify(verifyUp);

                Error = OnVerify();
            }
        }
        #endregion

        #region Protected method
        protected override string OnVerify()
        {
            if(this.SelectedParameter == null)
            {
                if (Required)
                    return "No Value Selected";
                else
                    return null;
            }
            else
            {
                // Passes the selected child's error through unchanged; "No Value Selected" is
                // reported only when nothing is selected and the parameter is Required.
                return this.SelectedParameter.Error;
            }
        }

        public override string GetAlgorithmString()
        {
            if (this.SelectedParameter == null)
                return string.Empty;

            if (string.IsNullOrEmpty(this._parameter.AlgorithmString))
                return this.SelectedParameter.GetAlgorithmString();

            // For example, prefix "--mode=" and a child string "a" give "--mode=a"; unlike
            // CategoryParameterVM, the prefix is still emitted when the child's string is empty.
            return this._parameter.AlgorithmString + this.SelectedParameter.GetAlgorithmString();
        }
        #endregion
    }
}
