/*
 * Code-behind for the analysis setup tab's view; it only loads the XAML.
 */
using System.Windows.Controls;

namespace TACAnalysisSetup
{
    public partial class AnalysisSetupTabView : UserControl
    {
        public AnalysisSetupTabView()
        {
            InitializeComponent();
        }
    }
}
