/*
 * Converts between a Z/V pair of intervals and the X/Y ranges of a BetaPlotRanges. X maps to Z,
 * and Y maps to V.
 */
using System;
using CurveAnalysisAPI;

namespace Telvanex.ProjectViewer
{
    public struct PlotIntervals
    {
        public Interval IntervalZ;
        public Interval IntervalV;

        public PlotIntervals(Interval myZInterval, Interval myVInterval)
        {
            // Builds new Interval values from each argument's Min and Max.
            this.IntervalZ = new Interval(myZInterval.Min, myZInterval.Max);
            this.IntervalV = new Interval(myVInterval.Min, myVInterval.Max);
        }

        public PlotIntervals(BetaPlotRanges ranges)
        {
            // Both bounds of an axis must be set. X is checked first, so if X and Y are both
            // incomplete, the X message is the one thrown.
            if (ranges.PlotXmin.HasValue && ranges.PlotXmax.HasValue)
            {
                this.IntervalZ = new Interval(ranges.PlotXmin.Value, ranges.PlotXmax.Value);
            }
            else
            {
                throw new ArgumentException("PlotRanges used to initialize PlotIntervals have empty X-members.", nameof(ranges));
            }
            if (ranges.PlotYmin.HasValue && ranges.PlotYmax.HasValue)
            {
                this.IntervalV = new Interval(ranges.PlotYmin.Value, ranges.PlotYmax.Value);
            }
            else
            {
                throw new ArgumentException("PlotRanges used to initialize PlotIntervals have empty Y-members.", nameof(ranges));
            }
        }

        public static BetaPlotRanges ConvertToSpr(PlotIntervals value, string xunit, string yunit)
        {
            // The four bounds go in as Z min, Z max, V min, V max, and the unit strings pass
            // through unchanged.
            return new BetaPlotRanges(value.IntervalZ.Min, value.IntervalZ.Max, value.IntervalV.Min, value.IntervalV.Max, xunit, yunit);
        }
    }
}
