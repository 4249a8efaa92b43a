using System.Windows.Controls;

namespace TACResources.ColorScale.View
{
    /// <summary>Shows a FloatColorScaleVM: its gradient between min and max.</summary>
    public partial class FloatColorScaleView : UserControl
    {
        public FloatColorScaleView()
        {
            InitializeComponent();
        }
    }
}
