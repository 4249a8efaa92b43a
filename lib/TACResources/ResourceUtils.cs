using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace TACResources
{
    public static class ResourceUtils
    {
        /// <summary>Draws the text in black 11 px Segoe UI at origin, rotated about it by angle degrees.</summary>
        public static void DrawText(DrawingContext dc, Visual visual, string text, Point origin, double angle)
        {
            FormattedText ft = new FormattedText(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 11, Brushes.Black, VisualTreeHelper.GetDpi(visual).PixelsPerDip);
            if (angle != 0) dc.PushTransform(new RotateTransform(angle, origin.X, origin.Y));
            dc.DrawText(ft, origin);
            if (angle != 0) dc.Pop();
        }

        /// <summary>The first visual descendant of type T (depth first), or null.</summary>
        public static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T found = child as T ?? FindVisualChild<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>The clipboard's text, or null when it holds none or cannot be opened.</summary>
        public static string GetClipboardText()
        {
            try
            {
                return Clipboard.ContainsText() ? Clipboard.GetText() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void ClearClipboard()
        {
            Clipboard.Clear();
        }

        /// <param name="copy">Whether the text stays on the clipboard after the application exits.</param>
        public static void SetClipboardText(string text, bool copy)
        {
            Clipboard.SetDataObject(text, copy);
        }

        /// <summary>The colour with the given opacity (0..1).</summary>
        public static Color GetAlphaColor(Color color, double alpha)
        {
            return Color.FromArgb((byte)Math.Round(Math.Max(0, Math.Min(1, alpha)) * 255), color.R, color.G, color.B);
        }

        public static Brush ToBrush(this Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
