/*
 * Code-behind for the detail dialog. It zooms and scrolls the image inside a ScrollViewer, through
 * fit, step, mouse-wheel and drag-rectangle zooms. It also opens colour-scale configuration and
 * prints or saves the content border. Scales are computed against the CEL width and height held by
 * the IntensityImageDetailVM data context.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TACResources;
using TACResources.Print;

namespace TACAnalysisSetup.SampleTable.Graph.IntensityImage
{
    public partial class IntensityImageDetailView : UserControl
    {
        public IntensityImageDetailView()
        {
            InitializeComponent();
        }
        
        private void ScrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            // Fitting waits for Loaded because ActualWidth and ActualHeight are zero before
            // layout.
            ZoomFit();
        }

        /// <summary>
        /// Uses the smaller axis ratio so the whole grid fits. Example: an 800×600 viewer and a
        /// 2560×2560 CEL give 0.3125 and 0.234, so the scale becomes 0.234 × 0.95.
        /// </summary>
        private void ZoomFit()
        {
            IntensityImageDetailVM detailVM = DataContext as IntensityImageDetailVM;
            if (detailVM == null || _scrollViewer == null || _imageControl == null)
                return;

            double ratioX = _scrollViewer.ActualWidth / detailVM.CELWidth;
            double ratioY = _scrollViewer.ActualHeight / detailVM.CELHeight;
            double ratio = Math.Min(ratioX, ratioY);

            // subtract a tiny amount to compensate for rounding errors
            _imageControl.Scale = ratio * 0.95;
        }

        private void ZoomFit_Click(object sender, RoutedEventArgs e)
        {
            ZoomFit();
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            Zoom(true);
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            Zoom(false);
        }

        private void Zoom(bool zoomIn)
        {
            if (_imageControl == null || _scrollViewer == null)
                return;

            // Steps are ±7.5%, which are not inverses: zooming in then out leaves 1.075 × 0.925 ≈
            // 0.994 of the scale.
            double deltaScale = zoomIn == true ? 1.075 : 1.0 - 0.075;

            double originalScale = _imageControl.Scale;
            double newScale = _imageControl.Scale * deltaScale;

            // Keeps the point at the viewport centre fixed. At offset 100, viewport 400 and scale
            // 1→1.075, the centre 300 maps to 322.5, so the new offset is 122.5.
            double newOffsetX = (_scrollViewer.HorizontalOffset + _scrollViewer.ViewportWidth / 2.0) / originalScale * newScale - _scrollViewer.ViewportWidth / 2;
            double newOffsetY = (_scrollViewer.VerticalOffset + _scrollViewer.ViewportHeight / 2.0) / originalScale * newScale - _scrollViewer.ViewportHeight / 2;
            
            // The new offsets are computed from the old scale above, before the scale is replaced.
            _imageControl.Scale = newScale;
            _scrollViewer.ScrollToVerticalOffset(newOffsetY);
            _scrollViewer.ScrollToHorizontalOffset(newOffsetX);
        }

        private void _scrollViewer_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Marking the event handled stops the ScrollViewer from also scrolling on the wheel.
            e.Handled = true;

            if (e.Delta > 0)
                Zoom(true);
            else
                Zoom(false);
        }

        /// <summary>
        /// Clicking the image opens the colour scale's configuration.
        /// </summary>
        private void Intensity_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            IntensityImageDetailVM dialog = DataContext as IntensityImageDetailVM;
            if (dialog != null && dialog.ColorScale != null)
                dialog.ColorScale.ConfigureCommand.Execute(null);
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            PrintHelper.Print(_contentBorder, "TAC");
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            if (menuItem == null)
                return;

            // The menu item's Tag string is passed through as the save argument.
            SaveImageHelper.SaveImage(_contentBorder, menuItem.Tag as string);
        }

        /// <summary>
        /// Fits the dragged rectangle, carried in OriginalSource, to the viewport. It clips the
        /// rectangle to the image, maps it to CEL cells, and sets a scale and scroll offsets that
        /// place its top-left corner at the viewport's top-left.
        /// </summary>
        private void _imageControl_ZoomRectCompleted(object sender, RoutedEventArgs e)
        {
            if (_imageControl != null && _scrollViewer != null && e != null && e.OriginalSource != null && e.OriginalSource is Rect)
            {
                IntensityImageDetailVM dialog = DataContext as IntensityImageDetailVM;
                if (dialog == null)
                    return;

                // zoom rect is in image space
                Rect zoomRect = (Rect)e.OriginalSource;

                // adjust for being outside of the actual image
                if (zoomRect.X < 0)
                    zoomRect = new Rect(0, zoomRect.Y, zoomRect.Width, zoomRect.Height);
                if (zoomRect.Y < 0)
                    zoomRect = new Rect(zoomRect.X, 0, zoomRect.Width, zoomRect.Height);
                if (zoomRect.Width > _imageControl.ActualWidth)
                    zoomRect = new Rect(zoomRect.X, zoomRect.Y, _imageControl.ActualWidth, zoomRect.Height);
                if (zoomRect.Height > _imageControl.ActualHeight)
                    zoomRect = new Rect(zoomRect.X, zoomRect.Y, zoomRect.Width, _imageControl.ActualHeight);

                // convert the zoom rect to a rect in CEL space
                int xStart = (int)Math.Round(zoomRect.X / _imageControl.ActualWidth * dialog.CELWidth);
                int yStart = (int)Math.Round(zoomRect.Y / _imageControl.ActualHeight * dialog.CELHeight);
                int celZoomWidth = (int)Math.Round(zoomRect.Width / _imageControl.ActualWidth * dialog.CELWidth);
                int celZoomHeight = (int)Math.Round(zoomRect.Height / _imageControl.ActualHeight * dialog.CELHeight);

                // avoid cases where the end of the range falls outside of the CEL
                if (xStart + celZoomWidth > dialog.CELWidth)
                    celZoomWidth = dialog.CELWidth - xStart;
                if (yStart + celZoomHeight > dialog.CELHeight)
                    celZoomHeight = dialog.CELHeight - yStart;
                // A selection that collapses to nothing after rounding and clipping leaves the
                // zoom unchanged.
                if (celZoomWidth <= 0 || celZoomHeight <= 0)
                    return;

                double ratioX = _scrollViewer.ViewportWidth / celZoomWidth;
                double ratioY = _scrollViewer.ViewportHeight / celZoomHeight;
                double ratio = Math.Min(ratioX, ratioY);

                _imageControl.Scale = ratio;

                // Offsets are in scaled units, so CEL column 640 at ratio 2 scrolls to 1280.
                double scrollXStart = xStart * ratio;
                double scrollYStart = yStart * ratio;

                _scrollViewer.ScrollToHorizontalOffset(scrollXStart);
                _scrollViewer.ScrollToVerticalOffset(scrollYStart);
            }
        }
    }
}
