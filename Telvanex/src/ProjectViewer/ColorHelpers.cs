/*
 * Turns an HSV colour into opaque ARGB bytes with the standard sector-based conversion, clamping
 * saturation and value and wrapping the hue first. BytesToBrush makes a frozen brush from such
 * bytes, and the Change* helpers shift one component before converting, so results past the limits
 * are clamped.
 */
using System;
using System.Windows.Media;

namespace Telvanex.ProjectViewer
{
    /// <summary>
    /// Colours from <see cref="HSVColor"/> (hue 0..360, saturation and value 0..100) as ARGB bytes or brushes.
    /// </summary>
    public static class ColorHelpers
    {
        public static SolidColorBrush HueToBrush(HSVColor color)
        {
            return BytesToBrush(HueToByte(color));
        }

        /// <summary>
        /// The colour as { A, R, G, B }, fully opaque.
        /// </summary>
        public static byte[] HueToByte(HSVColor color)
        {
            // Out-of-range inputs are clamped, e.g. a value of 110 counts as 100.
            double s = Math.Clamp(color.saturation, 0, 100) / 100.0;
            double v = Math.Clamp(color.value, 0, 100) / 100.0;
            // Wraps negative hues too: -30 gives 330, then 5.5, which lands in sector 5.
            double h = ((color.hue % 360) + 360) % 360 / 60.0;
            // Chroma c, second component x and offset m. For hue 120, saturation 100 and value
            // 100: h = 2, c = 1, x = 0, m = 0, giving (0, 255, 0).
            double c = v * s, x = c * (1 - Math.Abs(h % 2 - 1)), m = v - c;
            (double r, double g, double b) = (int)h switch
            {
                0 => (c, x, 0.0),
                1 => (x, c, 0.0),
                2 => (0.0, c, x),
                3 => (0.0, x, c),
                4 => (x, 0.0, c),
                _ => (c, 0.0, x)
            };
            return new byte[] { 255, (byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255) };
        }

        public static SolidColorBrush BytesToBrush(byte[] argb)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(argb[0], argb[1], argb[2], argb[3]));
            // A frozen brush cannot be changed and can be used on threads other than the one that
            // made it.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The new value goes through the clamp, so 90 + 20 gives 100.
        /// </summary>
        public static byte[] ChangeBright(HSVColor color, int delta)
        {
            return HueToByte(new HSVColor(color.hue, color.saturation, color.value + delta));
        }

        public static byte[] ChangeSat(HSVColor color, int delta)
        {
            return HueToByte(new HSVColor(color.hue, color.saturation + delta, color.value));
        }

        public static byte[] ChangeHueSat(HSVColor color, int hueDelta, int satDelta)
        {
            return HueToByte(new HSVColor(color.hue + hueDelta, color.saturation + satDelta, color.value));
        }
    }
}
