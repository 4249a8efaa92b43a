/*
 * Turns a displayed WPF element into an image that is either printed or saved to a file. Both
 * paths go through Snapshot, which paints the element through a VisualBrush onto a white rectangle
 * at the origin, so the element's position in its parent is dropped. Print shrinks the snapshot to
 * fit the printer's printable area. SaveImage renders the snapshot at full size into a 96 dpi
 * bitmap and writes it with the encoder chosen from the extension. Elements with no width or
 * height are ignored.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TACResources.Print
{
    public static class PrintHelper
    {
        /// <summary>Prints the element as it is shown, scaled down to fit the page.</summary>
        public static void Print(FrameworkElement element, string title)
        {
            PrintDialog dialog = new PrintDialog();
            // The print dialog opens only for a non-null element with a size; a null or unmeasured
            // element, or a cancelled dialog, returns without printing.
            if (element == null || element.ActualWidth <= 0 || element.ActualHeight <= 0 || dialog.ShowDialog() != true)
                return;

            // The smaller of the two ratios keeps the aspect ratio, and the outer Min(1, …) never
            // enlarges. A 1600×400 element on an 800×1000 area gives min(0.5, 2.5) = 0.5, while a
            // 400×300 element stays at 1.
            double scale = Math.Min(1, Math.Min(dialog.PrintableAreaWidth / element.ActualWidth, dialog.PrintableAreaHeight / element.ActualHeight));
            dialog.PrintVisual(SaveImageHelper.Snapshot(element, scale), title);
        }
    }

    public static class SaveImageHelper
    {
        /// <summary>Asks for a file and saves the element as it is shown as a png, jpg, bmp or tiff image.</summary>
        public static void SaveImage(FrameworkElement element, string extension)
        {
            // No file dialog is shown for a missing element or extension, or for an element
            // without a size.
            if (element == null || string.IsNullOrEmpty(extension) || element.ActualWidth <= 0 || element.ActualHeight <= 0)
                return;

            // Lowercasing lets "PNG" or "Jpg" match, and the lowercase form also goes into the
            // file filter below.
            extension = extension.ToLowerInvariant();
            BitmapEncoder encoder;
            // An unknown extension throws before any dialog opens; jpg/jpeg and tif/tiff each
            // share an encoder.
            if (extension == "png")
                encoder = new PngBitmapEncoder();
            else if (extension == "jpg" || extension == "jpeg")
                encoder = new JpegBitmapEncoder();
            else if (extension == "bmp")
                encoder = new BmpBitmapEncoder();
            else if (extension == "tif" || extension == "tiff")
                encoder = new TiffBitmapEncoder();
            else
                throw new ArgumentException("Unsupported image type: " + extension);

            // For "jpg" the filter reads "JPG Image|*.jpg", so the dialog offers only the
            // requested type.
            string filter = string.Format("{0} Image|*.{1}", extension.ToUpperInvariant(), extension);
            string path;
            // When the dialog returns false, nothing is rendered or written.
            if (!DialogService.Instance.ShowSaveFileDialogWithFilter("Save Image", filter, out path, FolderType.Output, null, true))
                return;

            // Fractional sizes round up so the bitmap covers the whole element: 200.4 × 100
            // becomes 201 × 100 pixels. At 96 dpi one device-independent unit is one pixel.
            int width = (int)Math.Ceiling(element.ActualWidth);
            int height = (int)Math.Ceiling(element.ActualHeight);
            RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(Snapshot(element, 1));
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // File.Create replaces any existing file at the path.
            using (FileStream stream = File.Create(path))
            {
                encoder.Save(stream);
            }
        }

        /// <summary>The element drawn on white at the given scale, at the origin.</summary>
        internal static DrawingVisual Snapshot(FrameworkElement element, double scale)
        {
            // The bounds start at 0,0 whatever the element's place in its parent.
            Rect bounds = new Rect(0, 0, element.ActualWidth * scale, element.ActualHeight * scale);
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                // The white background is painted first, so transparent parts of the element come
                // out white.
                context.DrawRectangle(Brushes.White, null, bounds);
                // Stretch.Fill maps the element's whole visual onto the scaled bounds, and this is
                // how the scale takes effect.
                context.DrawRectangle(new VisualBrush(element) { Stretch = Stretch.Fill }, null, bounds);
            }
            return visual;
        }
    }
}
