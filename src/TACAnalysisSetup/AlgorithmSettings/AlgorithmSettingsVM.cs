/*
 * Builds a tree of parameter view models from an AlgorithmConfig and turns that tree back into one
 * algorithm string. The constructor passes each top-level config parameter through GetParameterVM.
 * That method recurses into category, container and single-category children, sets each child's
 * Parent, and gives nested children level + 1, except that container children keep the container's
 * level. Once the tree exists, defaults are applied, label widths are equalized within each
 * sibling group, and every node is verified top-down without propagating upward. Label widths come
 * from measuring the label text in 12-unit Segoe UI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using TACLibrary.Config;
using TACResources.ViewModels;

namespace TACAnalysisSetup.AlgorithmSettings
{
    public class AlgorithmSettingsVM : BaseVM
    {
        public List<BaseParameterVM> Parameters { get; private set; }

        public AlgorithmSettingsVM(AlgorithmConfig config)
        {
            Parameters = new List<BaseParameterVM>();

            foreach(var p in config.Parameters)
            {
                Parameters.Add(GetParameterVM(p, 0));
            }

            // Defaults must be applied before verifying, because every OnVerify judges the current
            // selections; verifying first would flag required lists as unselected.
            Parameters.ForEach(p => p.SetToDefault());
            // Nested groups were already normalized while they were built, so this pass only lines
            // up the top-level labels.
            NormalizeLabelWidth(Parameters);
            // Passing false verifies downward only, so each group re-verifies its children before
            // aggregating their errors into its own.
            Parameters.ForEach(p => p.Verify(false));
        }

        public string GetAlgorithmString()
        {
            // Top-level parameters are joined with no separator, so each parameter's own string
            // must carry any spacing it needs.
            return string.Concat(Parameters.Select(p => p.GetAlgorithmString()));
        }

        #region Private methods
        /// <summary>
        /// Level is the nesting depth handed to each view model, and top-level parameters get 0.
        /// The type match ignores case because of ToLower, and any unrecognized type throws
        /// NotSupportedException.
        /// </summary>
        private BaseParameterVM GetParameterVM(IAlgorithmParameter parameter, int level)
        {
            switch(parameter.Type.ToLower())
            {
                case "none":
                    return new NoneParameterVM(parameter, level);
                case "file":
                // A "file" parameter gets the same free-text view model as "string".
                case "string":
                    return new StringValueParameterVM(parameter, level);
                case "real":
                    return new DoubleValueParameterVM(parameter, level);
                case "int":
                    return new IntValueParameterVM(parameter, level);
                // Bool is modelled as a two-option list whose values are bool.TrueString and
                // bool.FalseString; these match the "True"/"False" default that ListParameterVM's
                // constructor normalizes to.
                case "bool":
                    var boolVM = new ListParameterVM(parameter, level);
                    boolVM.Options.Add(new NameValuePair("True", bool.TrueString));
                    boolVM.Options.Add(new NameValuePair("False", bool.FalseString));

                    if (boolVM.DefaultString != null && boolVM.DefaultString.Equals("True", StringComparison.OrdinalIgnoreCase))
                    {
                        if(!string.IsNullOrEmpty(boolVM.DefaultString))
                            boolVM.SelectedOption = boolVM.Options.FirstOrDefault(o => boolVM.DefaultString.Equals(o.Value, StringComparison.OrdinalIgnoreCase));
                    }

                    // Looks up the option whose value equals the default and keeps its name, which
                    // becomes this view model's DefaultString.
                    boolVM.SetDefaultValueString();
                    return boolVM;

                case "list":
                    // This cast assumes a "list" config object is a ListParameter; any other type
                    // would throw InvalidCastException here.
                    var listParam = (ListParameter)parameter;
                    var listVM = new ListParameterVM(listParam, level);

                    foreach(var p in listParam.Options)
                    {
                        listVM.Options.Add(p);
                    }

                    listVM.SetDefaultValueString();
                    return listVM;

                case "single-category":
                    var cpsingle = (CategoryParameter)parameter;
                    var catParamVMsingle = new SingleCategoryParameterVM(cpsingle, level);
                    foreach(var p in cpsingle.Parameters)
                    {
                        var pvm = GetParameterVM(p, level + 1);
                        // Parent is what lets a child's selection change re-verify its ancestors.
                        pvm.Parent = catParamVMsingle;
                        catParamVMsingle.Parameters.Add(pvm);
                    }

                    // Equalizes label widths only among this group's direct children.
                    NormalizeLabelWidth(catParamVMsingle.Parameters);
                    return catParamVMsingle;

                case "category":
                case "container":
                    // Both categories and containers must be CategoryParameter objects, since this
                    // cast runs before the container check.
                    var cp = (CategoryParameter)parameter;

                    bool isContainer = "container".Equals(parameter.Type, StringComparison.OrdinalIgnoreCase);
                    CategoryParameterVM catParamVM;
                    if (isContainer)
                        catParamVM = new ContainerParameterVM(parameter, level);
                    else
                        catParamVM = new CategoryParameterVM(cp, level);

                    foreach (var p in cp.Parameters)
                    {
                        // Container children stay at the container's own level, while category
                        // children go one level deeper.
                        var pvm = GetParameterVM(p, isContainer ? level : level + 1);
                        pvm.Parent = catParamVM;
                        catParamVM.Parameters.Add(pvm);
                    }

                    NormalizeLabelWidth(catParamVM.Parameters);
                    return catParamVM;

                default:
                    throw new NotSupportedException(string.Format("The parameter type {0} is not supported.", parameter.Type));
            }
        }

        /// <summary>
        /// Sets every label in the group to the widest one; for example, widths 40, 62 and 55 all
        /// become 62. A null or empty list is left unchanged.
        /// </summary>
        private void NormalizeLabelWidth(List<BaseParameterVM> parameters)
        {
            if(parameters != null && parameters.Count > 0)
            {
                var width = parameters.Max(p => p.LabelWidth);
                parameters.ForEach(p => p.LabelWidth = width);
            }
        }

        /// <summary>
        /// Returns 0 for a null or empty label; otherwise returns the measured text width plus 10
        /// of padding. It is static so that the BaseParameterVM constructor can call it for every
        /// node.
        /// </summary>
        public static double CalculateLabelWidth(string label)
        {
            if (string.IsNullOrEmpty(label))
                return 0;

            var ft = new FormattedText(label, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, _fontTypeface, 12.0, Brushes.Black);
            return ft.Width + 10.0;
        }
        #endregion

        #region Static
        /// <summary>
        /// Created once and shared by every width measurement.
        /// </summary>
        private static readonly Typeface _fontTypeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        #endregion
    }
}
