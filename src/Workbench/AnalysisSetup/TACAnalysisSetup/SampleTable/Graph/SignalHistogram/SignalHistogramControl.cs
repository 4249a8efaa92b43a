using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TACAnalysisSetup.SampleTable.Graph.SignalHistogram
{
    public class SignalHistogramControl : Control
    {
        protected override void OnRender(DrawingContext drawingContext)
        {
            var brush = Brushes.Aquamarine;
            var pen = new Pen(Brushes.DarkCyan, 2.0);

            var radiusX = RenderSize.Width / 2;
            var radiusY = RenderSize.Height / 2;
            var center = new Point(radiusX, radiusY);

            drawingContext.DrawEllipse(brush, pen, center, radiusX, radiusY);
        }

        public SignalHistogramControl() : base()
        {
        }
    }
}
