/*
 * WPF user control; everything is in its XAML, which the constructor loads.
 */
using System.Windows.Controls;

namespace TACAnalysisSetup.SampleTable.Graph.SignalHistogram
{
    public partial class SignalHistogramView : UserControl
    {
        public SignalHistogramView()
        {
            InitializeComponent();
        }
    }
}
