/*
 * Draws a translucent dark red rectangle with a 1-pixel outline over the adorned element. Setting
 * Rect redraws it.
 */
using System.Windows.Documents;
using System.Windows.Media;
using TACResources;
using TACResources.ColorScale.View;

namespace TACAnalysisSetup.SampleTable.Graph.IntensityImage
{
    public class ZoomRectAdorner : Adorner
    {
        private readonly Brush _brush = ResourceUtils.GetAlphaColor(Colors.DarkRed, 0.4).ToBrush();
        private readonly System.Windows.Media.Pen _pen = new System.Windows.Media.Pen(Brushes.DarkRed, 1.0);

        private System.Windows.Rect _rect;

        public ZoomRectAdorner(System.Windows.UIElement adornedElement)
            : base(adornedElement)
        {
            // The adorner ignores hit testing, so mouse input reaches the adorned element below
            // it.
            IsHitTestVisible = false;
            // The pen is frozen once here, because it never changes after construction.
            _pen.Freeze();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // Only Rect.Empty suppresses drawing, so assign Rect.Empty to hide the rectangle; a
            // zero-size rectangle is still drawn.
            if (Rect.IsEmpty) return;
            drawingContext.DrawRectangle(_brush, _pen, Rect);
        }

        public System.Windows.Rect Rect
        {
            get { return _rect; }
            set
            {
                _rect = value;
                InvalidateVisual();
            }
        }
    }
}
