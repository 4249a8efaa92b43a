/*
 * Draws a bar chart with one bar per value, on a vertical axis from 0 to the largest value, with
 * the category labels below the bars. The layout uses fixed margins of 50 on the left, 10 at the
 * top and 90 at the bottom. Nothing is drawn when Categories or Values is null or Values is empty.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TACResources;

namespace TACAnalysisSetup.SampleTable.Graph.SignalHistogram
{
    public class SignalHistogramControl : Control
    {
        public static readonly DependencyProperty CategoriesProperty = DependencyProperty.Register("Categories", typeof(string[]),
            typeof(SignalHistogramControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register("Values", typeof(double[]),
            typeof(SignalHistogramControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public string[] Categories
        {
            get { return (string[])GetValue(CategoriesProperty); }
            set { SetValue(CategoriesProperty, value); }
        }

        public double[] Values
        {
            get { return (double[])GetValue(ValuesProperty); }
            set { SetValue(ValuesProperty, value); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var brush = Brushes.Aquamarine;
            var pen = new Pen(Brushes.DarkCyan, 2.0);

            string[] categories = Categories;
            double[] values = Values;
            if (categories == null || values == null || values.Length == 0)
                return;

            // A shared axis from 0 to the largest value; the labels below the bars.
            const double left = 50, top = 10, bottom = 90;
            // double.Epsilon as a floor keeps the bar-height division from dividing by zero when
            // every value is zero or negative.
            double max = Math.Max(values.Max(), double.Epsilon);
            double height = Math.Max(10, RenderSize.Height - top - bottom);
            // The width right of the axis is shared evenly: at a width of 650 with 3 values each
            // slot is 200, and each bar is 140 wide and inset 30 from its slot's edge.
            double slot = Math.Max(1, RenderSize.Width - left) / values.Length;
            var axisPen = new Pen(Brushes.Black, 1);
            drawingContext.DrawLine(axisPen, new Point(left, top), new Point(left, top + height));
            drawingContext.DrawLine(axisPen, new Point(left, top + height), new Point(RenderSize.Width, top + height));
            ResourceUtils.DrawText(drawingContext, this, max.ToString("0.##", CultureInfo.CurrentCulture), new Point(4, top), 0);
            ResourceUtils.DrawText(drawingContext, this, "0", new Point(4, top + height - 14), 0);

            for (int i = 0; i < values.Length; i++)
            {
                // Negative values are drawn as zero-height bars; a value equal to max fills the
                // whole plot height, which is the render height minus 100 but at least 10.
                double barHeight = Math.Max(0, values[i]) / max * height;
                double x = left + slot * i;
                drawingContext.DrawRectangle(brush, pen, new Rect(x + slot * 0.15, top + height - barHeight, slot * 0.7, barHeight));
                // When there are fewer categories than values, the extra bars get a null label.
                ResourceUtils.DrawText(drawingContext, this, i < categories.Length ? categories[i] : null, new Point(x + slot / 2 - 4, top + height + 6), 60);
            }
        }

        public SignalHistogramControl() : base()
        {
        }
    }
}
