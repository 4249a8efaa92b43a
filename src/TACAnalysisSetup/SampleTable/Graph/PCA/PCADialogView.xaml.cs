/*
 * WPF user control with no code beyond loading its XAML layout.
 */
using System.Windows.Controls;

namespace TACAnalysisSetup.SampleTable.Graph.PCA
{
    public partial class PCADialogView : UserControl
    {
        public PCADialogView()
        {
            InitializeComponent();
        }
    }
}
