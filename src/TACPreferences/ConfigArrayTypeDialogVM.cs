using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TACAnalysisSetup.AlgorithmSettings;
using TACLibrary;
using TACLibrary.Config;
using TACResources;

namespace TACPreferences
{
    /// <summary>
    /// The Algorithm Settings dialog of an array type: shows the editable algorithm parameters of its
    /// configuration, grouped by category, and <see cref="Save"/> writes the chosen values back.
    /// </summary>
    public class ConfigArrayTypeDialogVM : AlgorithmSettingsDialogVM
    {
        private readonly TACArrayConfig _config;
        private readonly List<TACAlgorithmParameter> _groups;

        public ConfigArrayTypeDialogVM(TACArrayConfig config, TACArrayConfigVersion version, AnalysisType? analysisType)
            : this(config, GetGroups(config))
        {
            Title = "Algorithm Settings: " + config.ArrayType;
        }

        private ConfigArrayTypeDialogVM(TACArrayConfig config, List<TACAlgorithmParameter> groups)
            : base(new AlgorithmSettingsVM(new AlgorithmConfig(groups)))
        {
            _config = config;
            _groups = groups;
            Transfer(_groups, Settings.Parameters, false);
            foreach (CategoryParameterVM group in Settings.Parameters)
            {
                group.IsExpanded = true;
            }
        }

        /// <summary>Writes the values shown into the parameters' CurrentValue and saves the configuration.</summary>
        public void Save()
        {
            Transfer(_groups, Settings.Parameters, true);
            _config.Save();
        }

        public override void OnWindowClosing(CancelEventArgs e)
        {
            BaseParameterVM invalid = Settings.Parameters.FirstOrDefault(p => p.HasError);
            if (DialogResult == true && invalid != null)
            {
                DialogService.Instance.ShowMessage(invalid.Error, null);
                e.Cancel = true;
                return;
            }
            base.OnWindowClosing(e);
        }

        private static List<TACAlgorithmParameter> GetGroups(TACArrayConfig config)
        {
            IEnumerable<TACAlgorithmParameter> editable = config.AlgorithmSetting == null
                ? Enumerable.Empty<TACAlgorithmParameter>()
                : config.AlgorithmSetting.Parameters.Values.Where(p => p.Editable);
            return editable.GroupBy(p => string.IsNullOrEmpty(p.Category) ? "General" : p.Category)
                .Select(g => (TACAlgorithmParameter)new CategoryParameter { Name = g.Key, Type = "category", Parameters = g.ToList() })
                .ToList();
        }

        /// <summary>
        /// Walks the parameters and their view models side by side (AlgorithmSettingsVM keeps their order):
        /// loads each non-empty CurrentValue into its view model, or saves the view model's value into CurrentValue.
        /// </summary>
        private static void Transfer(List<TACAlgorithmParameter> parameters, List<BaseParameterVM> vms, bool save)
        {
            for (int i = 0; i < parameters.Count; i++)
            {
                TACAlgorithmParameter p = parameters[i];
                string value = p.CurrentValue;
                bool load = !save && !string.IsNullOrEmpty(value);
                if (vms[i] is CategoryParameterVM category)
                {
                    Transfer(((CategoryParameter)p).Parameters, category.Parameters, save);
                }
                else if (vms[i] is SingleCategoryParameterVM single)
                {
                    Transfer(((CategoryParameter)p).Parameters, single.Parameters, save);
                    if (save) { p.CurrentValue = single.SelectedParameter?.Name; }
                    else if (load) { single.SelectedParameter = single.Parameters.FirstOrDefault(c => c.Name == value); }
                }
                else if (vms[i] is ListParameterVM list)
                {
                    if (save) { p.CurrentValue = list.SelectedOption?.Value; }
                    else if (load) { list.SelectedOption = list.Options.FirstOrDefault(o => string.Equals(o.Value, value, StringComparison.OrdinalIgnoreCase)); }
                }
                else if (vms[i] is ValueParameterVM valueVM)
                {
                    // Reals are stored in English and shown in the current culture, as SetToDefault shows them.
                    bool isReal = valueVM is DoubleValueParameterVM;
                    double number;
                    if (save) { p.CurrentValue = isReal && double.TryParse(valueVM.CurrentValue, out number) ? number.ToString(Utils.EnglishCulture) : valueVM.CurrentValue; }
                    else if (load) { valueVM.CurrentValue = isReal && Utils.ParseDouble_EN(value).HasValue ? Utils.ParseDouble_EN(value).Value.ToString() : value; }
                }
            }
        }
    }
}
