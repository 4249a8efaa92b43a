/*
 * Code-behind for the box plot dialog view; it only loads the XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace TACAnalysisSetup.SampleTable.Graph.BoxPlot
{
    /// <summary>
    /// Interaction logic for BoxPlotDialogView.xaml
    /// </summary>
    public partial class BoxPlotDialogView : UserControl
    {
        public BoxPlotDialogView()
        {
            InitializeComponent();
        }
    }
}
