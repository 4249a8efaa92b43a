/*
 * Hosts the colour scale view, whose layout comes from its XAML.
 */
using System.Windows.Controls;

namespace TACResources.ColorScale.View
{
    public partial class FloatColorScaleView : UserControl
    {
        public FloatColorScaleView()
        {
            InitializeComponent();
        }
    }
}
