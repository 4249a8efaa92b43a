/*
 * A box plot drawn entirely in OnRender from its SignalBoxPlotVM DataContext. When the DataContext
 * changes, the control moves its PropertyChanged subscription to the new view model. Any property
 * change invalidates the control, which makes it redraw. The y range is the overall min and max
 * rounded out to whole numbers, with gridlines at whole-number steps. Each box gets an equal-width
 * slot along x, with its label drawn slanted below the axis.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TACResources;

namespace TACViewerLibrary.Graph.BoxPlot
{
    /// <summary>
    /// Draws the boxes of a <see cref="SignalBoxPlotVM"/> (its DataContext): whiskers at min and max,
    /// a box from the 25th to the 75th percentile and a line at the median, labelled with the sample.
    /// </summary>
    public class SignalBoxPlotView : UserControl
    {
        /// <summary>
        /// These margins surround the plot area. The wide Bottom margin leaves room for the slanted
        /// sample labels, and the Left margin for the tick numbers and the axis title.
        /// </summary>
        private const double Left = 60, Top = 20, Right = 20, Bottom = 110;
        private SignalBoxPlotVM _vm;

        public SignalBoxPlotView()
        {
            DataContextChanged += (s, e) =>
            {
                // Unsubscribing stops the previous view model from redrawing this control.
                if (_vm != null) _vm.PropertyChanged -= OnVMPropertyChanged;
                _vm = DataContext as SignalBoxPlotVM;
                if (_vm != null) _vm.PropertyChanged += OnVMPropertyChanged;
                InvalidateVisual();
            };
        }

        private void OnVMPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The background is filled even when there is nothing to plot.
            dc.DrawRectangle(Brushes.White, null, new Rect(RenderSize));
            if (_vm == null || _vm.Boxes == null || _vm.Boxes.Count == 0)
                return;

            // Each side of the plot area is kept at 10 units or more, so a tiny control still
            // draws with a positive scale.
            Rect plot = new Rect(Left, Top, Math.Max(10, ActualWidth - Left - Right), Math.Max(10, ActualHeight - Top - Bottom));
            // The range is rounded outward: a min of 3.2 and a max of 11.7 give 3 and 12. If every
            // value is the same whole number, such as 5, max becomes 6 so toY never divides by
            // zero.
            double min = Math.Floor(_vm.Boxes.Min(b => b.Percentiles.Min));
            double max = Math.Ceiling(_vm.Boxes.Max(b => b.Percentiles.Max));
            if (max <= min) max = min + 1;
            // Screen y grows downward, so min maps to the plot's bottom and max to its top.
            Func<double, double> toY = v => plot.Bottom - (v - min) / (max - min) * plot.Height;

            // Y axis with whole-number ticks (at most about ten).
            Pen axisPen = new Pen(Brushes.Black, 1);
            Pen gridPen = new Pen(Brushes.LightGray, 0.5);
            dc.DrawLine(axisPen, plot.TopLeft, plot.BottomLeft);
            dc.DrawLine(axisPen, plot.BottomLeft, plot.BottomRight);
            // The whole-number step keeps the tick count near ten. A 3..12 range gives step 1 and
            // ten ticks, and a 0..25 range gives step 3 with ticks at 0, 3, … 24.
            int step = Math.Max(1, (int)Math.Ceiling((max - min) / 10));
            for (double v = min; v <= max; v += step)
            {
                dc.DrawLine(gridPen, new Point(plot.Left, toY(v)), new Point(plot.Right, toY(v)));
                // Each tick label sits 24 units left of the axis and 7 units up, close to its
                // gridline.
                ResourceUtils.DrawText(dc, this, v.ToString(CultureInfo.CurrentCulture), new Point(plot.Left - 24, toY(v) - 7), 0);
            }
            // The title is rotated −90 degrees about its origin, so it reads bottom to top. Its
            // origin sits 40 below the middle so that the text runs up across the middle.
            ResourceUtils.DrawText(dc, this, _vm.AxisTitle, new Point(4, plot.Top + plot.Height / 2 + 40), -90);

            double slot = plot.Width / _vm.Boxes.Count;
            // The half-width is 30% of the slot, capped at 20. Four boxes in 400 units give a slot
            // of 100 and a half-width of 20; twenty boxes give a slot of 20 and a half-width of 6.
            double half = Math.Min(20, slot * 0.3);
            Brush boxFill = new SolidColorBrush(Color.FromRgb(0x9E, 0xC5, 0xE8));
            Pen medianPen = new Pen(Brushes.DarkRed, 2);
            for (int i = 0; i < _vm.Boxes.Count; i++)
            {
                var p = _vm.Boxes[i].Percentiles;
                double x = plot.Left + slot * (i + 0.5);
                // The whisker runs from max to min, and its caps are half as wide as the box.
                dc.DrawLine(axisPen, new Point(x, toY(p.Max)), new Point(x, toY(p.Min)));
                dc.DrawLine(axisPen, new Point(x - half / 2, toY(p.Max)), new Point(x + half / 2, toY(p.Max)));
                dc.DrawLine(axisPen, new Point(x - half / 2, toY(p.Min)), new Point(x + half / 2, toY(p.Min)));
                dc.DrawRectangle(boxFill, axisPen, new Rect(new Point(x - half, toY(p.Percentile75)), new Point(x + half, toY(p.Percentile25))));
                dc.DrawLine(medianPen, new Point(x - half, toY(p.Median)), new Point(x + half, toY(p.Median)));
                // A positive angle turns clockwise, so each label slants down and to the right
                // from just left of its box centre into the bottom margin.
                ResourceUtils.DrawText(dc, this, _vm.Boxes[i].Label, new Point(x - 4, plot.Bottom + 6), 60);
            }
        }
    }
}
