/*
 * Holds the brushes the plot renderer draws with, a factory for the gradient that fills adhesion
 * regions, and fixed channel, unit and data-name strings. The brush fields are static and not
 * read-only, and they are read at draw time, so reassigning one changes every later render.
 */
using System.Windows.Media;
using System.Windows;
using Point = System.Windows.Point;
using vec3 = System.Numerics.Vector3;
using Size = System.Windows.Size;
using CurveAnalysisAPI;
using System.Drawing.Imaging;

namespace Telvanex.ProjectViewer
{
    internal static class PlotRendererColors
    {
        /// <summary>
        /// These stops are shared by every brush CreateTriLGB returns: light sky blue at the top
        /// edge (0) and orange at the bottom edge (1).
        /// </summary>
        private static readonly GradientStop OrangeGS = new GradientStop(Colors.Orange, 1);
        private static readonly GradientStop BlueGS = new GradientStop(Colors.LightSkyBlue, 0);

        /// <summary>
        /// Returns a vertical top-to-bottom gradient with a transparent stop at underOffset.
        /// CreateAdhesionGraph passes the baseline's relative height, already clamped to 0..0.99.
        /// </summary>
        internal static LinearGradientBrush CreateTriLGB(double underOffset)
        {
            GradientStop TransGS = new GradientStop(Colors.Transparent, underOffset);

            return new LinearGradientBrush()
            {
                StartPoint = new Point(0.5, 0),
                EndPoint = new Point(0.5, 1),
                GradientStops =
                {
                    OrangeGS,
                    BlueGS,
                    TransGS
                }
            };
        }
        internal static Brush Bgnd = Brushes.Transparent;

        internal static Brush OutlineOff = Brushes.Transparent;
        /// <summary>
        /// Parsed from an ARGB hex string; the renderer uses it as the outline only when the
        /// element has a non-zero area.
        /// </summary>
        internal static Brush OutlineOn = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFBBBBFF");

        internal static Brush PointFace = Brushes.Transparent;
        internal static Brush OffsetF = Brushes.Yellow;
        internal static Brush OffsetB = Brushes.Orange;
    }

    /// <summary>
    /// Fixed label text for channels, units and data names.
    /// </summary>
    public static class PlotterStrings
    {
        public static readonly string Channel_d = "d";
        public static readonly string Channel_z = "z";


        public static readonly string Unit_Time_x = "s";
        public static readonly string Unit_TimeZ_y = "mm";
        public static readonly string Unit_TimeV_y = "mV";

        public static readonly string Unit_Force_x = "mm";
        public static readonly string Unit_Force_y = "mV";

        public static readonly string Unit_Thermal_x = "Hz";
        public static readonly string Unit_Thermal_y = "mV";

        public static readonly string DataName_TimeZ = "Cantilever position vs. time";
        public static readonly string DataName_TimeV = "Voltage @ photodetector vs. time";
        public static readonly string DataName_Raw = "Unprocessed points";
        public static readonly string DataName_Roll = "Averaged points";
        public static readonly string DataName_Real = "Position-corrected points";
        public static readonly string DataName_Sens = "Sensitivity extrapolation";

        public static readonly string DataName_Therm = "Cantilever frequency spectrum";

        public static readonly string Unit_s = "s";
        public static readonly string Unit_Hz = "Hz";
        public static readonly string Unit_mV = "mV";
        public static readonly string Unit_nN = "nN";
        public static readonly string Unit_nm = "nm";
        public static readonly string Unit_mBar = "mBar";
    }
}
