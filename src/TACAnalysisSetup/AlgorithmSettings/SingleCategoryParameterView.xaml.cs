/*
 * Code-behind for the single-category view; it only loads the XAML-defined component tree and has
 * no logic of its own.
 */
using System.Windows.Controls;

namespace TACAnalysisSetup.AlgorithmSettings
{
    /// <summary>
    /// Interaction logic for SingleCategoryParameterView.xaml
    /// </summary>
    public partial class SingleCategoryParameterView : UserControl
    {
        #region Constructor
        public SingleCategoryParameterView()
        {
            InitializeComponent();
        }
        #endregion
    }
}
