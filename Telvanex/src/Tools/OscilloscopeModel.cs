/*
 * Buffers timed samples for named curves, groups the curves into coordinate systems by Y unit, and
 * maps the samples to pixel positions for an oscilloscope view. AddCurve registers curves, and
 * AddValuesToPointStreams then appends samples stamped with timeRange.Max. CalculateXRange and
 * CalculateYRange derive one system's axis intervals, which Scale uses to place points in an
 * oscillatorWidth by oscillatorHeight area. UpdateOscillatorText separately throttles a textual
 * readout of the newest values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Telvanex.Tools
{
    public class OscilloscopeModel
    {
        /// <summary>
        /// Pixel width of the plot area, and also the cap on raw points kept per curve.
        /// </summary>
        internal double oscillatorWidth;
        internal double oscillatorHeight;
        internal readonly List<ProjectViewer.PointStream> sources;
        internal ProjectViewer.Interval timeRange;
        internal readonly List<ProjectViewer.OscCoordSys> coordSystems;
        internal readonly List<ProjectViewer.OscCoordSys> leftRulers;
        internal readonly List<ProjectViewer.OscCoordSys> rightRulers;
        internal readonly List<ProjectViewer.OscillationInfo> dynOscInfo;
        internal List<ProjectViewer.RulersInfo> bottomRulers;
        private int curveDataCounter = 0;
        /// <summary>
        /// Scale and AddCurve take this lock, so those two never run at once on one model.
        /// </summary>
        internal readonly object synchObj = new object();
        internal List<ProjectViewer.OscTextualSummary> dynOscTextInfo;
        internal double SampFreq { get; }
        internal bool areCurvesAdded { get; set; }
        /// <summary>
        /// Curves with another X unit get a point stream but no coordinate system or legend entry.
        /// </summary>
        public string X_axisUnit = ProjectViewer.PlotterStrings.Unit_s;
        internal readonly double ActualWidth = 600;
        internal readonly double ActualHeight = 490;
        internal double displayedTime = 0.0;
        public OscilloscopeModel(double samplingFrequency)
        {
            if (samplingFrequency == 0)
            {
                throw new ArgumentOutOfRangeException("samplingFrequency", "Sampling frequency cannot have value 0.");
            }
            this.SampFreq = samplingFrequency;
            // Seeds the throttle so that a first UpdateOscillatorText call with values usually
            // trips it: at 10 Hz the seed is 1000 / 10 = 100, and 100 × 10 > 500.
            curveDataCounter = 1000 / (int)this.SampFreq;
            sources = new List<ProjectViewer.PointStream>();
            coordSystems = new List<ProjectViewer.OscCoordSys>();
            dynOscInfo = new List<ProjectViewer.OscillationInfo>();
            areCurvesAdded = false;
            dynOscTextInfo = new List<ProjectViewer.OscTextualSummary>();
            bottomRulers = new List<ProjectViewer.RulersInfo>();
            leftRulers = new List<ProjectViewer.OscCoordSys>();
            rightRulers = new List<ProjectViewer.OscCoordSys>();
        }
        internal List<Point> Scale(List<Point> points, ProjectViewer.Interval intervalX, ProjectViewer.Interval intervalY)
        {
            var pointsToRender = new List<Point>();

            lock (this.synchObj)
            {
                for (int i = 0; i < points.Count; ++i)
                {
                    // With width 600, 4 points, intervalX.Range 3, timeRange.Max 10 and X 7, the
                    // point lands at 600 - (3 / 3) × 4 = 596, then at 595 after the shift below. A
                    // zero range puts every point at the right edge.
                    var horizontalPosition = intervalX.Range != 0 ? this.oscillatorWidth - ((this.timeRange.Max - points[i].X) / intervalX.Range) * points.Count : this.oscillatorWidth;
                    var verticalPosition = intervalY.Range != 0 ? ((points[i].Y - intervalY.Min) / intervalY.Range * (this.oscillatorHeight - 1)) : this.oscillatorHeight * 0.5;

                    pointsToRender.Add(new Point(horizontalPosition - 1, verticalPosition));
                }
            }

            return pointsToRender;
        }
        internal void AddValuesToPointStreams(IEnumerable<Tuple<string, double>> values)
        {
            using (IEnumerator<Tuple<string, double>> enumerator = values.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    var value = enumerator.Current;
                    var curve = this.sources.Single(x => x.curveHandle == value.Item1);

                    // Removing only once the count exceeds the width keeps each buffer at most
                    // oscillatorWidth + 1 points.
                    if (curve.rawPoints.Count > this.oscillatorWidth)
                    {
                        curve.rawPoints.RemoveAt(0);
                    }

                    curve.rawPoints.Add(new Point(this.timeRange.Max, curve.scalingFactor * value.Item2));
                }
            }
        }
        /// <summary>
        /// The action runs only when the throttle trips. At 20 Hz with two values per call, the
        /// counter reaches 26 on the 13th call after a reset, and 26 × 20 = 520 &gt; 500. Below 10
        /// Hz every call trips it.
        /// </summary>
        public void UpdateOscillatorText(Action<List<ProjectViewer.OscTextualSummary>> action, IEnumerable<Tuple<string,double>> values)
        {
            this.curveDataCounter += values.Count();
            if (this.curveDataCounter * SampFreq > 500 || SampFreq < 10)
            {
                this.curveDataCounter = 0;
                List<ProjectViewer.OscTextualSummary> textInformation = new List<ProjectViewer.OscTextualSummary>();
                foreach (var value in values)
                {
                    var coordsys = this.coordSystems.Single(x => x.Handles.Contains(value.Item1));
                    var curve = this.sources.Single(x => x.curveHandle == value.Item1);

                    // Wider systems get fewer decimals: a full Y span of 2 gives ceil(log10(500))
                    // = 3 digits, and any span of 1000 or more gives 0.
                    int numberOfDigits = (int)Math.Ceiling(Math.Log10((1000 / Math.Min(1000, coordsys.FullYRange.Range))));
                    string normalizedCurrentValue = (value.Item2 * curve.scalingFactor).ToString("F" + numberOfDigits.ToString());
                    textInformation.Add(new ProjectViewer.OscTextualSummary { LatestValue = normalizedCurrentValue + coordsys.GraphUnitY, TextBrush = coordsys.RenderingColor });
                }
                action(textInformation);
            }
        }
        public void AddCurve(ProjectViewer.PlotInput plotinput, double scalingfactor, double min, double max)
        {
            if (min > max)
            {
                throw new ArgumentException("min is greater than max");
            }
            if (scalingfactor == 0)
            {
                throw new ArgumentOutOfRangeException("scalingfactor");
            }
            lock (this.synchObj)
            {
                this.sources.Add(new ProjectViewer.PointStream(plotinput.plotHandle, scalingfactor));
                if (plotinput.xUnit == this.X_axisUnit)
                {
                    if (!this.coordSystems.Any(x => x.GraphUnitY == plotinput.yUnit))
                    {
                        // The side follows the count of curves, not of systems: the first curve
                        // gets Left, and a new unit on the second curve gets Right.
                        ProjectViewer.GraphSide gs = this.dynOscInfo.Count % 2 == 0 ? ProjectViewer.GraphSide.Left : ProjectViewer.GraphSide.Right;
                        coordSystems.Add(new ProjectViewer.OscCoordSys(this.X_axisUnit, plotinput.yUnit, this.X_axisUnit + plotinput.yUnit, new List<string> { plotinput.plotHandle }, gs, ProjectViewer.ColorHelpers.HueToBrush(plotinput.hsvColor), min, max));
                    }
                    else
                    {
                        if (this.coordSystems.Single(x => x.Name == this.X_axisUnit + plotinput.yUnit).Handles.Contains(plotinput.plotHandle))
                        {
                            throw new InvalidOperationException("Error in Oscillator: There is already a plot with this handle");
                        }
                        this.coordSystems.Single(x => x.Name == this.X_axisUnit + plotinput.yUnit).Handles.Add(plotinput.plotHandle);
                    }
                    this.dynOscInfo.Add(new ProjectViewer.OscillationInfo(plotinput.name, plotinput.plotHandle, plotinput.hsvColor, plotinput.renderingType));
                }
            }
        }
        /// <summary>
        /// If no stream in the system has points, Min over the empty sequence throws
        /// InvalidOperationException.
        /// </summary>
        internal ProjectViewer.Interval CalculateXRange(ProjectViewer.OscCoordSys coordsys)
        {
            var xMin = this.sources.Where(x => x.rawPoints.Any() && coordsys.Handles.Contains(x.curveHandle)).Min(x => x.rawPoints.Min(y => y.X));
            var xMax = this.sources.Where(x => x.rawPoints.Any() && coordsys.Handles.Contains(x.curveHandle)).Max(x => x.rawPoints.Max(y => y.X));

            return new ProjectViewer.Interval(xMin, xMax);
        }
        internal ProjectViewer.Interval CalculateYRange(ProjectViewer.OscCoordSys coordsys, ProjectViewer.OscillatorZoomFactor zoom)
        {
            ProjectViewer.Interval yInterval;

            if (zoom == ProjectViewer.OscillatorZoomFactor.Adaptive)
            {
                yInterval = this.RangeExtender(new ProjectViewer.Interval(this.sources.Where(x => x.rawPoints.Any() && coordsys.Handles.Contains(x.curveHandle)).Min(x => x.rawPoints.Min(y => y.Y)),
                    this.sources.Where(x => x.rawPoints.Any() && coordsys.Handles.Contains(x.curveHandle)).Max(x => x.rawPoints.Max(y => y.Y))));
                // This sets a minimum span per unit. μA data from 3.2 to 3.6 pads to 3.18 to 3.62,
                // which is still under 1 wide, so it becomes 2.95 to 3.95 around the midpoint 3.4.
                if (yInterval.Range < 1 && coordsys.GraphUnitY == "μA")
                {
                    var middleValue = (yInterval.Max + yInterval.Min) / 2;

                    yInterval.Max = middleValue + 0.55;
                    yInterval.Min = middleValue - 0.45;
                    yInterval.Range = 1;
                }
                if (yInterval.Range < 0.001 && coordsys.GraphUnitY == "V")
                {
                    var middleValue = (yInterval.Max + yInterval.Min) / 2;
                    yInterval.Max = middleValue + 0.00045;
                    yInterval.Min = middleValue - 0.00055;
                    yInterval.Range = 0.001;
                }
            }
            else if (zoom == ProjectViewer.OscillatorZoomFactor.X1)
            {
                yInterval = new ProjectViewer.Interval(coordsys.FullYRange.Min, coordsys.FullYRange.Max);
            }
            else
            {
                // The newest point of the first non-empty stream decides the view, even when the
                // system holds several curves.
                var lastValue = this.sources.Where(x => x.rawPoints.Any() && coordsys.Handles.Contains(x.curveHandle)).First().rawPoints.Last().Y;
                var range = coordsys.FullYRange.Range / ((int)zoom);
                var previousInterval = coordsys.PlottedYRange;

                // Because && binds tighter than ||, a NaN sample alone keeps the previous view.
                // Otherwise the view is kept only while the span is unchanged and the sample lies
                // strictly inside it.
                if (double.IsNaN(lastValue) || range == previousInterval.Range && lastValue < previousInterval.Max && lastValue > previousInterval.Min)
                {
                    yInterval = previousInterval;
                } 
                else 
                {
                    var roundedvalue = this.RoundValue(lastValue);

                    // A full span of 2 and a zoom value of 4 give a span of 0.5. A newest value of
                    // -0.37 rounds to -0.5, so the view is -0.75 to -0.25.
                    yInterval = new ProjectViewer.Interval(roundedvalue - (range / 2), roundedvalue + (range / 2));
                }
            }
            return yInterval;
        }
        /// <summary>
        /// Pads by 5 % of the span on each side when the span is wide relative to the mean;
        /// otherwise it adds a small fixed or mean-proportional margin. For 1.0000 to 1.0001 the
        /// ratio is about 0.0001, under 0.0002, so each side moves by 0.0002, giving 0.9998 to
        /// 1.0003.
        /// </summary>
        private ProjectViewer.Interval RangeExtender(ProjectViewer.Interval interval)
        {
            var meanValue = 0.5 * (interval.Max + interval.Min);
            if (Math.Abs(meanValue) < 0.0001)
            {
                if (interval.Range > 0.002)
                {
                    return new ProjectViewer.Interval(interval.Min - 0.05 * interval.Range, interval.Max + 0.05 * interval.Range);
                }
                return new ProjectViewer.Interval(meanValue - 0.0001, meanValue + 0.0001);
            }
            if (interval.Range / (Math.Abs(meanValue)) > 0.0002) 
            {
                return new ProjectViewer.Interval(interval.Min - 0.05 * interval.Range, interval.Max + 0.05 * interval.Range);
            }
            return new ProjectViewer.Interval(interval.Min - 0.0002 * Math.Abs(meanValue), interval.Max + 0.0002 *  Math.Abs(meanValue));
        }
        /// <summary>
        /// Rounds to a multiple of half the power of ten given by the truncated log, using
        /// Math.Round's default ties-to-even. For 37 the rounder is 5 and the result is 35; for
        /// -0.37 the rounder is 0.5 and the result is -0.5.
        /// </summary>
        private double RoundValue(double value)
        {
            double roundedValue = 0;
            if (value != 0)
            {
                var log10oforiginal = Math.Log10(Math.Abs(value));
                var rounder = (Math.Pow(10, (int)log10oforiginal)) / 2;
                roundedValue = Math.Round(value / rounder) * rounder;
            }
            return roundedValue;
        }
    }
}
