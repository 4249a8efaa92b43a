/*
 * Turns a float into a colour by placing it within a min-max range, on a linear or logarithmic
 * axis. It then blends between two end colours, or along two segments that meet at a clamped mid
 * position. The range ends are scaled once in the constructor, and each lookup scales its value
 * the same way.
 */
using System;
using System.Windows.Media;

namespace TACResources.ColorScale
{
    /// <summary>
    /// Maps values in [min, max] (linearly, or by their logarithm) onto a low-to-high colour gradient,
    /// optionally through a mid colour at a relative position. Values outside the range take the end colours.
    /// </summary>
    public class FloatColorMap
    {
        private readonly Color _low;
        private readonly Color _mid;
        private readonly Color _high;
        private readonly float _midPosition;
        private readonly bool _useMidColor;
        private readonly bool _useLogScale;
        private readonly double _from;
        private readonly double _to;

        public FloatColorMap(Color low, Color mid, Color high, float midPosition, bool useMidColor, bool useLogScale, float min, float max)
        {
            _low = low;
            _mid = mid;
            _high = high;
            _midPosition = Math.Max(0f, Math.Min(1f, midPosition));
            _useMidColor = useMidColor;
            _useLogScale = useLogScale;
            _from = Scale(min);
            _to = Scale(max);
        }

        public Color GetColor(float value)
        {
            // When min equals max the division gives NaN or an infinity. NaN and minus infinity
            // fall to 0, and plus infinity goes to 1.
            double t = (Scale(value) - _from) / (_to - _from);
            if (double.IsNaN(t) || t < 0)
                t = 0;
            else if (t > 1)
                t = 1;

            if (!_useMidColor)
                return Blend(_low, _high, t);
            // A mid position of 1 keeps every t in this branch, so the last line never divides by
            // zero. A mid position of 0 sends t = 0 to the mid colour.
            if (t <= _midPosition)
                return _midPosition > 0 ? Blend(_low, _mid, t / _midPosition) : _mid;
            return Blend(_mid, _high, (t - _midPosition) / (1 - _midPosition));
        }

        private double Scale(float value)
        {
            // Zero and negative values are raised to the smallest positive float so the logarithm
            // stays finite.
            return _useLogScale ? Math.Log(Math.Max(value, float.Epsilon)) : value;
        }

        private static Color Blend(Color a, Color b, double t)
        {
            return Color.FromArgb(
                (byte)Math.Round(a.A + (b.A - a.A) * t),
                (byte)Math.Round(a.R + (b.R - a.R) * t),
                (byte)Math.Round(a.G + (b.G - a.G) * t),
                (byte)Math.Round(a.B + (b.B - a.B) * t));
        }
    }
}
