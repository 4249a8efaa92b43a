/*
 * WPF user control; its constructor just loads the layout its XAML declares.
 */
using System.Windows.Controls;

namespace TACAnalysisSetup.AlgorithmSettings
{
    public partial class AlgorithmSettingsDialog : UserControl
    {
        public AlgorithmSettingsDialog()
        {
            InitializeComponent();
        }
    }
}
