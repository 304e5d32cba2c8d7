using System.Collections.Generic;
using System.Windows.Media;
using CurveAnalysisAPI;

namespace Telvanex.ProjectViewer
{
    /// <summary>
    /// One coordinate system of a plot: its units, full and displayed ranges (SI data units), the curves drawn
    /// in it and the side of its ruler. The scaling factors turn data units into the shown units.
    /// </summary>
    public class CoordSysInfo
    {
        internal BetaPlotRanges fullRanges;
        internal BetaPlotRanges displayedRanges;
        internal double scalingFactorX;
        internal double scalingFactorY;
        internal bool isScalable;

        public CoordSysInfo(string xUnit, string yUnit, BetaPlotRanges fullranges, BetaPlotRanges displayedranges, List<string> handles, string name, GraphSide side, Brush brush)
        {
            GraphUnitX = xUnit;
            GraphUnitY = yUnit;
            fullRanges = fullranges;
            displayedRanges = displayedranges;
            Handles = handles;
            Name = name;
            WhichSide = side;
            RenderingColor = brush;
            IsVisible = true;
            // Data are in s, m and V; mm and mV axes show them scaled by 1000. Only deflection axes switch units.
            scalingFactorX = Factor(xUnit);
            scalingFactorY = Factor(yUnit);
            isScalable = yUnit == PlotterStrings.Unit_mV;
        }

        public string GraphUnitX { get; set; }

        public string GraphUnitY { get; set; }

        public string Name { get; set; }

        public List<string> Handles { get; set; }

        public bool IsVisible { get; set; }

        public Brush RenderingColor { get; set; }

        public GraphSide WhichSide { get; set; }

        private static double Factor(string unit) => unit == PlotterStrings.Unit_mV || unit == PlotterStrings.Unit_Force_x ? 1000 : 1;
    }
}
