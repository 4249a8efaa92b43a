/*
 * Draws a scatter plot of the points of a PCAControlVM, each as a coloured, shaped marker with its
 * ID beside it, plus axis bounds, axis labels, and colour and shape legends. PCAControlView only
 * loads its XAML, and PCAPlot does all the drawing. PCAPlot follows its DataContext and listens to
 * the view model's PropertyChanged. On any change it redraws everything and rescales the axes to
 * the current points.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TACResources;

namespace TACPCALibrary
{
    public partial class PCAControlView : UserControl
    {
        public PCAControlView()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Draws PC1 against PC2 of a <see cref="PCAControlVM"/>: one labelled point per sample, with legends.
    /// </summary>
    public class PCAPlot : FrameworkElement
    {
        /// <summary>
        /// Colours are picked by colour index modulo the palette size, so index 10 reuses the first
        /// colour.
        /// </summary>
        private static readonly Color[] Palette =
        {
            Colors.RoyalBlue, Colors.OrangeRed, Colors.ForestGreen, Colors.DarkViolet, Colors.DarkOrange,
            Colors.Teal, Colors.Crimson, Colors.Olive, Colors.SaddleBrown, Colors.DeepPink
        };
        private const double Radius = 5, LegendWidth = 150;

        private PCAControlVM _vm;

        public PCAPlot()
        {
            DataContextChanged += (s, e) =>
            {
                // Unsubscribing stops the previous view model from triggering redraws after the
                // DataContext moves on.
                if (_vm != null) _vm.PropertyChanged -= OnVMPropertyChanged;
                _vm = DataContext as PCAControlVM;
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
            dc.DrawRectangle(Brushes.White, null, new Rect(RenderSize));
            // With no view model or no points there is nothing to scale by, so only the white
            // background is drawn.
            if (_vm == null || _vm.Points.Count == 0)
                return;

            // The margins are 60 px on the left for the Y labels, 10 at the top, 60 below for the
            // X labels, plus the legend width on the right. For an 800 by 600 element the plot is
            // 570 by 540, and 10 px is the floor for tiny sizes.
            Rect plot = new Rect(60, 10, Math.Max(10, ActualWidth - 80 - LegendWidth), Math.Max(10, ActualHeight - 60));
            Pen axisPen = new Pen(Brushes.Black, 1);
            dc.DrawRectangle(null, axisPen, plot);

            double xMin = _vm.Points.Min(p => p.X), xMax = _vm.Points.Max(p => p.X);
            double yMin = _vm.Points.Min(p => p.Y), yMax = _vm.Points.Max(p => p.Y);
            // Each axis is padded by 10% of its span on both sides, so X values from -2 to 3 map
            // over -2.5..3.5. The 1e-6 floor keeps the span above zero when all points share a
            // coordinate, so the mappings never divide by zero.
            double xPad = Math.Max((xMax - xMin) * 0.1, 1e-6), yPad = Math.Max((yMax - yMin) * 0.1, 1e-6);
            xMin -= xPad; xMax += xPad; yMin -= yPad; yMax += yPad;
            Func<double, double> toX = v => plot.Left + (v - xMin) / (xMax - xMin) * plot.Width;
            Func<double, double> toY = v => plot.Bottom - (v - yMin) / (yMax - yMin) * plot.Height;

            // Zero lines and axis labels.
            Pen zeroPen = new Pen(Brushes.LightGray, 1);
            // A zero line is drawn only where zero falls inside the padded range.
            if (xMin < 0 && xMax > 0) dc.DrawLine(zeroPen, new Point(toX(0), plot.Top), new Point(toX(0), plot.Bottom));
            if (yMin < 0 && yMax > 0) dc.DrawLine(zeroPen, new Point(plot.Left, toY(0)), new Point(plot.Right, toY(0)));
            ResourceUtils.DrawText(dc, this, xMin.ToString("G3"), new Point(plot.Left, plot.Bottom + 4), 0);
            ResourceUtils.DrawText(dc, this, xMax.ToString("G3"), new Point(plot.Right - 30, plot.Bottom + 4), 0);
            ResourceUtils.DrawText(dc, this, yMax.ToString("G3"), new Point(4, plot.Top), 0);
            ResourceUtils.DrawText(dc, this, yMin.ToString("G3"), new Point(4, plot.Bottom - 14), 0);
            ResourceUtils.DrawText(dc, this, _vm.XAxisLabel, new Point(plot.Left + plot.Width / 2 - 40, plot.Bottom + 24), 0);
            // The Y label is rotated -90 degrees to run up the left margin.
            ResourceUtils.DrawText(dc, this, _vm.YAxisLabel, new Point(20, plot.Top + plot.Height / 2 + 40), -90);

            foreach (PCAPoint p in _vm.Points)
            {
                Point c = new Point(toX(p.X), toY(p.Y));
                DrawMarker(dc, c, p.ColorIndex, p.ShapeIndex);
                ResourceUtils.DrawText(dc, this, p.ID, new Point(c.X + Radius + 2, c.Y - 8), 0);
            }

            // Legends: colour levels, then shape levels.
            double y = plot.Top;
            double x = plot.Right + 16;
            // Legend rows sit 18 px apart. Colour entries use shape -1, a circle, and shape
            // entries use colour -1, gray.
            for (int i = 0; i < _vm.ColorLevels.Count; i++, y += 18)
            {
                DrawMarker(dc, new Point(x, y + 8), i, -1);
                ResourceUtils.DrawText(dc, this, _vm.ColorLevels[i], new Point(x + 12, y), 0);
            }
            y += 10;
            for (int i = 0; i < _vm.ShapeLevels.Count; i++, y += 18)
            {
                DrawMarker(dc, new Point(x, y + 8), -1, i);
                ResourceUtils.DrawText(dc, this, _vm.ShapeLevels[i], new Point(x + 12, y), 0);
            }
        }

        /// <summary>
        /// A negative colour index gives gray and a negative shape index gives a circle. Other
        /// indices cycle through the palette and through four shapes (circle, square, triangle,
        /// diamond), so shape 5 draws a square.
        /// </summary>
        private static void DrawMarker(DrawingContext dc, Point c, int colorIndex, int shapeIndex)
        {
            Brush fill = new SolidColorBrush(colorIndex < 0 ? Colors.Gray : Palette[colorIndex % Palette.Length]);
            Pen pen = new Pen(Brushes.Black, 0.5);
            double r = Radius;
            switch (shapeIndex < 0 ? 0 : shapeIndex % 4)
            {
                case 0:
                    dc.DrawEllipse(fill, pen, c, r, r);
                    break;
                case 1:
                    dc.DrawRectangle(fill, pen, new Rect(c.X - r, c.Y - r, 2 * r, 2 * r));
                    break;
                case 2:
                    dc.DrawGeometry(fill, pen, Polygon(new Point(c.X, c.Y - r), new Point(c.X + r, c.Y + r), new Point(c.X - r, c.Y + r)));
                    break;
                default:
                    dc.DrawGeometry(fill, pen, Polygon(new Point(c.X, c.Y - r), new Point(c.X + r, c.Y), new Point(c.X, c.Y + r), new Point(c.X - r, c.Y)));
                    break;
            }
        }

        /// <summary>
        /// Builds a closed, filled figure through the points in order, so it needs at least one
        /// point.
        /// </summary>
        private static Geometry Polygon(params Point[] points)
        {
            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext ctx = g.Open())
            {
                ctx.BeginFigure(points[0], true, true);
                ctx.PolyLineTo(points.Skip(1).ToArray(), true, false);
            }
            return g;
        }
    }
}
