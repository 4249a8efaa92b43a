/*
 * Code-behind for the custom comparison view; it only loads the XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using TACResources;

namespace TACAnalysisSetup.CustomComparison
{
    /// <summary>
    /// Interaction logic for CustomComparisonView.xaml
    /// </summary>
    public partial class CustomComparisonView : UserControl
    {
        public CustomComparisonView()
        {
            InitializeComponent();
        }
    }
}
