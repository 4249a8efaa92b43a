/*
 * Code-behind for a WPF user control whose constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace TACAnalysisSetup.CustomComparison
{
    /// <summary>
    /// Interaction logic for FactorLevelSelectionView.xaml
    /// </summary>
    public partial class FactorLevelSelectionView : UserControl
    {
        public FactorLevelSelectionView()
        {
            InitializeComponent();
        }
    }
}
