/*
 * Renders measurement curves as standalone SVG plots, one file per plot type: thermal spectrum,
 * Lorentzian fit, time trace, and raw and real force curves. Each public-facing Draw method
 * fetches subsampled curves and plot ranges from a helper, checks that the needed phases exist,
 * and then opens a stream through StreamWriterWrapper. It writes the parts in a fixed order:
 * header, frame, unit labels, ticks, curves, legend, and finally the closing tags. The low-level
 * writers all place elements relative to the leftMargin and topMargin fields, which are shared
 * across every call on the same instance. Curve values are treated as pixel offsets inside a
 * pixelwidth by pixelheight frame, with the y axis flipped so that larger values plot higher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Telvanex.Data;
using Telvanex.ProjectViewer;

using CurveAnalysisAPI;


namespace Telvanex.Export
{
    public class SvgHelper
    {
        #region Constants

        /// <summary>
        /// The suffixes are joined in pairs to name each output, for example RawSuffix + SvgSuffix
        /// gives ".raw.svg" for StreamWriterWrapper.
        /// </summary>
        private const String SvgSuffix      = ".svg";
        private const String TimeSuffix     = ".time";
        private const String RawSuffix      = ".raw";
        private const String RealSuffix     = ".real";
        private const String SpectrumSuffix = ".spectrum";
        private const String FitSuffix      = ".fit";

        /// <summary>
        /// These two lines become the whole content of the file that WriteError produces when a
        /// helper cannot supply force data.
        /// </summary>
        private const String E_NotForceCapable1 = "Insufficient data to create a force plot. Are you missing a phase?";
        private const String E_NotForceCapable2 = "To create a force plot, there must be several point in both the 'approach' and 'retract' phases";

        private const String FwdColor     = "green";
        private const String BwdColor     = "red";
        private const String HeightColor  = "darkgreen";
        private const String VoltageColor = "darkorange";
        private const String ThermalColor = "darkblue";
        private const String FitColor     = "teal";

        private const String FwdLegend     = "Approach";
        private const String BwdLegend     = "Retract";
        private const String HeightLegend  = "Height above sample";
        private const String VoltageLegend = "Voltage";
        private const String ThermalLegend = "Cantilever spectrum";
        private const String FitLegend     = "Lorentzian fit";

        private const String UnitFontColor = "black";
        private const String TextFontColor = "black";

        private const String FrameStrokeColor = "black";
        private const String TickStrokeColor  = "black";

        /// <summary>
        /// Stroke widths are in SVG user units. PhaseStrokeWidth also sets the height of the legend
        /// colour swatch, so the swatch matches the curve thickness.
        /// </summary>
        private const int    FrameStrokeWidth = 2;
        private const int      TickStrokeWidth = 2;
        private const int    PhaseStrokeWidth = 3;
        private const int   LegendStrokeWidth = 1;

        /// <summary>
        /// The margins are added to the plot size to give the SVG canvas room for labels and the
        /// legend. For example, a 400 by 300 plot gives a 600 by 600 canvas.
        /// </summary>
        private const int ViewBoxHorMargin = 200;
        private const int ViewBoxVerMargin = 300;
        /// <summary>
        /// The whole drawing is shifted by this offset through the group transform opened in
        /// WriteHeader.
        /// </summary>
        private const int OriginTranslation_X = 50;
        private const int OriginTranslation_Y = 50;
        #endregion

        /// <summary>
        /// This is the offset of the plot frame inside the translated group, and every element is
        /// positioned relative to it. DrawTime sets it to 75 to make room for left-side labels, and
        /// nothing resets it, so later plots drawn by the same instance keep that offset.
        /// </summary>
        private int leftMargin;
        /// <summary>
        /// This field is never assigned in this class, so it keeps its default of 0 and frames
        /// start at the top of the translated group.
        /// </summary>
        private int topMargin;

        #region Internal

        internal void DrawSpectrum(
            IExportStreamCreator f,
            ThermalTuningHelper helper,
            uint pixelwidth,
            uint pixelheight
            )
        {
            // The check below only confirms that a noise-correction phase is present. The curve
            // actually plotted is the thermal phase with frequency-averaged refinement.
            BetaResult data = helper.GetSampledData(pixelwidth, pixelheight, CalcOptions.NoiseCorrect);

            if (!data.sharpSubSampledCurves.SubSampSweep.Any(
                x => x.phaseName == TagDefinitions.Description_NoiseCorrection
                )) throw new ApplicationException("Subsampled spectrum data not found.");

            // Single throws unless exactly one thermal phase carries this refinement, so
            // duplicates in the sweep fail here rather than being drawn twice.
            SharpPhase thermalSpec = data.sharpSubSampledCurves.SubSampSweep.Single(
                x => x.phaseName == TagDefinitions.Phase_Thermal
                && x.refinement == TagDefinitions.Refinement_Freq_Av
                );

            List<BetaPlotRanges> ranges = data.sharpPlotRangesList;
            // Only the first range set is used, for both the x and the right-hand y ticks.
            if (ranges.Count <= 0) throw new ApplicationException("Not enough plot ranges to draw a Thermal spectrum");

            using (StreamWriterWrapper writerWrapper = new StreamWriterWrapper(f, SpectrumSuffix + SvgSuffix))
            {
                StreamWriter sw = writerWrapper.Writer;

                // The order matters: the header opens the svg and g elements that CloseSvg ends,
                // and later elements paint over earlier ones, so the curve lies above the frame
                // and ticks.
                WriteHeader(sw, pixelwidth, pixelheight);
                DrawFrame(sw, pixelwidth, pixelheight);

                DrawUnits_Absc_Hz(sw, pixelwidth, pixelheight);
                DrawUnits_Ord_V(sw, pixelwidth, pixelheight);

                DrawTicks_X(sw, pixelwidth, pixelheight, ranges[0], false);
                DrawTicks_Y(sw, pixelwidth, pixelheight, ranges[0], GraphSide.Right, false);

                DrawPhase_TvsY(sw, pixelwidth, pixelheight, thermalSpec, ThermalColor);

                DrawLegend(sw, pixelwidth, pixelheight, ThermalColor, ThermalLegend, 0);
                CloseSvg(sw);
            }
        }

        internal void DrawFit(
            IExportStreamCreator f,
            ThermalTuningHelper helper,
            uint pixelwidth,
            uint pixelheight
            )
        {
            // The sampling call is the same one DrawSpectrum uses, so the averaged spectrum here
            // matches the spectrum plot.
            BetaResult data = helper.GetSampledData(pixelwidth, pixelheight, CalcOptions.NoiseCorrect);

            List<BetaPlotRanges> ranges = data.sharpPlotRangesList;
            if (ranges.Count <= 0) throw new ApplicationException("Not enough plot ranges to draw a Lorentz fit");

            bool specAv  = data.sharpSubSampledCurves.SubSampSweep.Any(
                x => x.phaseName == TagDefinitions.Description_NoiseCorrection
                );
            bool fitData = data.sharpSubSampledCurves.SubSampSweep.Any(
                x => x.phaseName == TagDefinitions.Phase_FitPeak
                );

            // A file is written only when both the averaged spectrum and the fit peak exist. If
            // either is missing but a thermal phase exists, the method returns without writing
            // anything.
            if (specAv && fitData)
            {
                // Single throws if more than one fit-peak phase is present.
                SharpPhase lorenz = data.sharpSubSampledCurves.SubSampSweep.Single(
                    x => x.phaseName == TagDefinitions.Phase_FitPeak
                    );
                SharpPhase freqAv = data.sharpSubSampledCurves.SubSampSweep.Single(
                    x => x.phaseName == TagDefinitions.Description_NoiseCorrection
                    );

                using (StreamWriterWrapper writerWrapper = new StreamWriterWrapper(f, FitSuffix + SvgSuffix))
                {
                    StreamWriter sw = writerWrapper.Writer;

                    WriteHeader(sw, pixelwidth, pixelheight);
                    DrawFrame(sw, pixelwidth, pixelheight);

                    DrawUnits_Absc_Hz(sw, pixelwidth, pixelheight);
                    DrawUnits_Ord_V(sw, pixelwidth, pixelheight);

                    DrawTicks_X(sw, pixelwidth, pixelheight, ranges[0], false);
                    DrawTicks_Y(sw, pixelwidth, pixelheight, ranges[0], GraphSide.Right, false);

                    // The spectrum is drawn before the fit, so the fit curve is painted on top.
                    // Legend indices 0 and 1 stack the two entries 20 units apart.
                    DrawPhase_TvsY(sw, pixelwidth, pixelheight, freqAv, ThermalColor);
                    DrawLegend(sw, pixelwidth, pixelheight, ThermalColor, ThermalLegend, 0);

                    DrawPhase_TvsY(sw, pixelwidth, pixelheight, lorenz, FitColor);
                    DrawLegend(sw, pixelwidth, pixelheight, FitColor, FitLegend, 1);

                    CloseSvg(sw);
                }
            }
            else if (!data.sharpSubSampledCurves.SubSampSweep.Any(
                x => x.phaseName == TagDefinitions.Phase_Thermal)
                ) throw new ApplicationException("Subsampled spectrum data not found.");
        }

        internal void DrawTime(
            IExportStreamCreator f,
            SpecExportHelper helper,
            uint pixelwidth,
            uint pixelheight
            )
        {
            // Heights come from a separate sampling pass with the z option. Only their curves are
            // kept, while the ranges for both axes are read from the voltage pass below.
            List<SharpPhase> heights = helper.GetSampledData(
                pixelwidth,
                pixelheight,
                CalcOptions.SubSampZ,
                PlotterStrings.Unit_Time_x,
                PlotterStrings.Unit_TimeZ_y
                ).sharpSubSampledCurves.SubSampTimeZ;

            BetaResult volTime = helper.GetSampledData(
                pixelwidth,
                pixelheight,
                CalcOptions.SubSampV,
                PlotterStrings.Unit_Time_x,
                PlotterStrings.Unit_TimeV_y
                );
            List<SharpPhase>    voltages = volTime.sharpSubSampledCurves.SubSampTimeV;
            // Single throws unless the voltage pass returns exactly one range set for each unit
            // pair, time against z and time against voltage.
            BetaPlotRanges zRanges = volTime.sharpPlotRangesList.Single(
                x => x.xUnit == PlotterStrings.Unit_Time_x
                && x.yUnit == PlotterStrings.Unit_TimeZ_y
                );
            BetaPlotRanges vRanges = volTime.sharpPlotRangesList.Single(
                x => x.xUnit == PlotterStrings.Unit_Time_x
                && x.yUnit == PlotterStrings.Unit_TimeV_y
                );

            // The wider left offset leaves space for the z tick labels and unit text that
            // DrawTicks_Y and DrawUnits_Ord_z place at fixed x positions near 0.
            this.leftMargin = 75;

            using (StreamWriterWrapper writerWrapper = new StreamWriterWrapper(f, TimeSuffix + SvgSuffix))
            {
                StreamWriter sw = writerWrapper.Writer;

                WriteHeader(sw, pixelwidth, pixelheight);
                DrawFrame(sw, pixelwidth, pixelheight);

                DrawUnits_Absc_T(sw, pixelwidth, pixelheight);
                DrawUnits_Ord_z(sw, pixelheight);
                DrawUnits_Ord_V(sw, pixelwidth, pixelheight);

                // The time axis uses the z ranges. The left y ticks use z and the right y ticks
                // use voltage, so each curve has its own scale on the two sides.
                DrawTicks_X(sw, pixelwidth, pixelheight, zRanges, false);
                DrawTicks_Y(sw, pixelwidth, pixelheight, zRanges, GraphSide.Left, false);
                DrawTicks_Y(sw, pixelwidth, pixelheight, vRanges, GraphSide.Right, false);

                foreach (SharpPhase height in heights)
                {
                    // Height curves plot tValues against xValues, while voltage curves below plot
                    // tValues against yValues.
                    DrawPhase_TvsX(sw, pixelwidth, pixelheight, height, HeightColor);
                }
                foreach (SharpPhase voltage in voltages)
                {
                    DrawPhase_TvsY(sw, pixelwidth, pixelheight, voltage, VoltageColor);
                }

                DrawLegend(sw, pixelwidth, pixelheight, HeightColor, HeightLegend, 0);
                DrawLegend(sw, pixelwidth, pixelheight, VoltageColor, VoltageLegend, 1);
                CloseSvg(sw);
            }
        }

        internal void DrawRaw(
            IExportStreamCreator f,
            SpecExportHelper helper,
            uint pixelwidth,
            uint pixelheight
            )
        {
            // When the helper cannot supply force data, an error text file is written under the
            // same suffix instead of a plot, and no data is sampled.
            if (!helper.IsForceCapable)
            {
                this.WriteError(f, RawSuffix);
                return;
            }

            BetaResult data = helper.GetSampledData(
                pixelwidth,
                pixelheight,
                CalcOptions.SubSampRaw,
                PlotterStrings.Unit_Force_x,
                PlotterStrings.Unit_Force_y
                );
            List<SharpPhase> raw = data.sharpSubSampledCurves.SubSampRaw;
            // The check requires at least two phases and at least one approach and one retract
            // phase. If several phases share a name, First below takes the earliest of them.
            if (
                   raw.Count < 2
                || !raw.Any(x => x.phaseName == TagDefinitions.Phase_Fwd)
                || !raw.Any(x => x.phaseName == TagDefinitions.Phase_Bwd)
                ) throw new ApplicationException("Not enough phases to draw a force curve");

            // Single throws unless exactly one range set uses the force unit pair.
            BetaPlotRanges ranges = data.sharpPlotRangesList.Single(
                x => x.xUnit == PlotterStrings.Unit_Force_x
                && x.yUnit == PlotterStrings.Unit_Force_y
                );

            SharpPhase fwd = raw.First(x => x.phaseName == TagDefinitions.Phase_Fwd);
            SharpPhase bwd = raw.First(x => x.phaseName == TagDefinitions.Phase_Bwd);

            using (StreamWriterWrapper writerWrapper = new StreamWriterWrapper(f, RawSuffix + SvgSuffix))
            {
                StreamWriter sw = writerWrapper.Writer;

                WriteHeader(sw, pixelwidth, pixelheight);
                DrawFrame(sw, pixelwidth, pixelheight);

                DrawUnits_Absc_z(sw, pixelwidth, pixelheight);
                DrawUnits_Ord_V(sw, pixelwidth, pixelheight);

                DrawTicks_X(sw, pixelwidth, pixelheight, ranges, false);
                DrawTicks_Y(sw, pixelwidth, pixelheight, ranges, GraphSide.Right, false);

                // Approach is drawn before retract, so retract is painted over it where they
                // overlap.
                DrawPhase_XvsY(sw, pixelwidth, pixelheight, fwd, FwdColor);
                DrawPhase_XvsY(sw, pixelwidth, pixelheight, bwd, BwdColor);

                DrawLegend(sw, pixelwidth, pixelheight, FwdColor, FwdLegend, 0);
                DrawLegend(sw, pixelwidth, pixelheight, BwdColor, BwdLegend, 1);

                CloseSvg(sw);
            }
        }

        internal void DrawReal(
            IExportStreamCreator f,
            SpecExportHelper helper,
            uint pixelwidth,
            uint pixelheight
            )
        {
            if (!helper.IsForceCapable)
            {
                this.WriteError(f, RealSuffix);
                return;
            }

            // This method repeats DrawRaw step for step, except that it uses the real-valued
            // sampling option, the SubSampReal list and the ".real" suffix.
            BetaResult data = helper.GetSampledData(
                pixelwidth,
                pixelheight,
                CalcOptions.SubSampReal,
                PlotterStrings.Unit_Force_x,
                PlotterStrings.Unit_Force_y
                );
            List<SharpPhase> real = data.sharpSubSampledCurves.SubSampReal;
            if (
                   real.Count < 2
                || !real.Any(x => x.phaseName == TagDefinitions.Phase_Fwd)
                || !real.Any(x => x.phaseName == TagDefinitions.Phase_Bwd)
                ) throw new ApplicationException("Not enough phases to draw a force curve");

            BetaPlotRanges ranges = data.sharpPlotRangesList.Single(
                x => x.xUnit == PlotterStrings.Unit_Force_x
                && x.yUnit == PlotterStrings.Unit_Force_y
                );

            SharpPhase fwd = real.First(x => x.phaseName == TagDefinitions.Phase_Fwd);
            SharpPhase bwd = real.First(x => x.phaseName == TagDefinitions.Phase_Bwd);

            using (StreamWriterWrapper writerWrapper = new StreamWriterWrapper(f, RealSuffix + SvgSuffix))
            {
                StreamWriter sw = writerWrapper.Writer;

                WriteHeader(sw, pixelwidth, pixelheight);
                DrawFrame(sw, pixelwidth, pixelheight);

                DrawUnits_Absc_z(sw, pixelwidth, pixelheight);
                DrawUnits_Ord_V(sw, pixelwidth, pixelheight);

                DrawTicks_X(sw, pixelwidth, pixelheight, ranges, false);
                DrawTicks_Y(sw, pixelwidth, pixelheight, ranges, GraphSide.Right, false);

                DrawPhase_XvsY(sw, pixelwidth, pixelheight, fwd, FwdColor);
                DrawPhase_XvsY(sw, pixelwidth, pixelheight, bwd, BwdColor);

                DrawLegend(sw, pixelwidth, pixelheight, FwdColor, FwdLegend, 0);
                DrawLegend(sw, pixelwidth, pixelheight, BwdColor, BwdLegend, 1);

                CloseSvg(sw);
            }
        }

        #endregion

        #region Low-level method
        
        #region Main

        private void WriteHeader (StreamWriter sw, uint pixelwidth, uint pixelheight)
        {
            // The document starts with an XML declaration and the SVG 1.0 doctype, and then opens
            // the root svg element. The svg and g elements stay open until CloseSvg writes their
            // end tags.
            sw.WriteLine("<?xml version=\"1.0\" standalone=\"no\"?>");
            sw.WriteLine("<!DOCTYPE svg PUBLIC \"-//W3C//DTD SVG 20010904//EN\"");
            sw.WriteLine("\"http://www.w3.org/TR/2001/REC-SVG-20010904/DTD/svg10.dtd\">");
            sw.WriteLine("<svg \tversion=\"1.0\" xmlns=\"http://www.w3.org/2000/svg\"");
            // Canvas width and height equal the plot size plus the margins, and the viewBox
            // matches them, so one user unit equals one pixel.
            sw.WriteLine("width=\"" + (pixelwidth + ViewBoxHorMargin).ToString() + "\" height=\"" + (pixelheight + ViewBoxVerMargin).ToString() + "\"");
            sw.WriteLine("viewBox=\"0 0 " + (pixelwidth + ViewBoxHorMargin).ToString() + " " + (pixelheight + ViewBoxVerMargin).ToString() + "\">");
            // The translated group shifts every later coordinate by 50,50 away from the canvas
            // edge.
            sw.WriteLine("<g transform=\"translate(" + OriginTranslation_X.ToString() + "," + OriginTranslation_Y.ToString() + ")\">");
        }

        private void DrawFrame(StreamWriter sw, uint pixelwidth, uint pixelheight)
        {
            // The frame is exactly pixelwidth by pixelheight at the margin offset, which is the
            // region the curve points are clipped to.
            sw.WriteLine("<rect x=\"" + this.leftMargin.ToString() + "\" y=\"" + this.topMargin.ToString() + "\"");
            sw.WriteLine("      width=\"" + pixelwidth.ToString() + "\" height=\"" + pixelheight.ToString() + "\"");
            sw.WriteLine("      style=\"fill:none;stroke:" + FrameStrokeColor + ";stroke-width:" + FrameStrokeWidth.ToString() + "\" />");
        }

        private void DrawTicks_X (StreamWriter sw, uint pixelwidth, uint pixelheight, BetaPlotRanges ranges, bool drawGrid)
        {
            // TickMaker returns pairs of a data value and its pixel offset along the axis, and the
            // offsets are added to leftMargin to get x positions.
            List<Tuple<double, uint>> ticks = HelperFunctions.TickMaker(
                new Interval(ranges.PlotXmin, ranges.PlotXmax), pixelwidth, AxisOrientation.Bottom
                );
            
            foreach (Tuple<double, uint> tick in ticks)
            {
                // Each tick is a 10-unit vertical stroke rising from the bottom frame edge, from
                // pixelheight-11 to pixelheight-1.
                sw.WriteLine("<line x1=\"" + (this.leftMargin + tick.Item2).ToString() + "\" y1=\"" + (this.topMargin + pixelheight - 11).ToString() + "\"");
                sw.WriteLine("      x2=\"" + (this.leftMargin + tick.Item2).ToString() + "\" y2=\"" + (this.topMargin + pixelheight - 1).ToString() + "\"");
                sw.WriteLine("      style=\"stroke:" + TickStrokeColor + ";stroke-width:" + TickStrokeWidth.ToString() + "\" />");
                // The label starts 25 units left of the tick so that it sits roughly centred. The
                // value is computed as an int and clamped at 0, so a tick at offset 10 with
                // leftMargin 0 gives x=0 instead of -15.
                sw.WriteLine("<text x=\"" + Math.Max(this.leftMargin + (int)tick.Item2 - 25, 0).ToString() + "\" y=\"" + (this.topMargin + pixelheight + 20).ToString() + "\"");
                sw.WriteLine("      fill=\"black\">" + tick.Item1.ToString() + " </text>");
            }

            if (drawGrid)
            {
                // The grid step is the spacing between the first two ticks, so drawing a grid
                // requires at least two ticks.
                uint drawX = ticks[0].Item2;
                while (drawX < pixelwidth)
                {
                    sw.WriteLine("<line x1=\"" + (this.leftMargin + drawX).ToString() + "\" y1=\"" + (this.topMargin + 1).ToString() + "\" x2=\"" + (this.leftMargin + drawX).ToString() + "\" y2=\"" + (this.leftMargin + pixelheight - 1).ToString() + "\" style=\"stroke:rgb(200,200,200);stroke-width:1\" />");
                    drawX += ticks[1].Item2 - ticks[0].Item2;
                }
            }
        }

        private void DrawTicks_Y (StreamWriter sw, uint pixelwidth, uint pixelheight, BetaPlotRanges ranges, GraphSide side, bool drawGrid)
        {
            // Y ticks are computed over pixelheight for the range's y interval. Item2 is then
            // added directly to topMargin as the vertical position.
            List<Tuple<double, uint>> ticks = HelperFunctions.TickMaker(
                new Interval(ranges.PlotYmin, ranges.PlotYmax), pixelheight, AxisOrientation.Right
                );

            foreach (Tuple<double, uint> tick in ticks)
            {
                if (side == GraphSide.Right)
                {
                    // On the right side the tick runs 10 units inward from the right frame edge,
                    // and the label is placed 10 units outside it. The +5 on y lowers the baseline
                    // so the text sits about level with the tick.
                    sw.WriteLine("<line x1=\"" + (this.leftMargin + pixelwidth - 11).ToString() + "\" y1=\"" + (this.topMargin + tick.Item2).ToString() + "\"");
                    sw.WriteLine("      x2=\"" + (this.leftMargin + pixelwidth - 1).ToString() + "\" y2=\"" + (this.topMargin + tick.Item2).ToString() + "\"");
                    sw.WriteLine("      style=\"stroke:" + TickStrokeColor + ";stroke-width:" + TickStrokeWidth.ToString() + "\" />");
                    sw.WriteLine("<text x=\"" + (this.leftMargin + pixelwidth + 10).ToString() + "\" y=\"" + (this.topMargin + tick.Item2 + 5).ToString() + "\"");
                    sw.WriteLine("      fill=\"black\">" + tick.Item1.ToString() + " </text>");
                }
                else if (side == GraphSide.Left)
                {
                    // On the left side the tick runs inward from the left frame edge, but the
                    // label x is a fixed 11 and does not depend on leftMargin. The labels
                    // therefore sit in the gutter that DrawTime opens with leftMargin 75.
                    sw.WriteLine("<line x1=\"" + (this.leftMargin + 1).ToString() + "\" y1=\"" + (this.topMargin + tick.Item2).ToString() + "\"");
                    sw.WriteLine("      x2=\"" + (this.leftMargin + 11).ToString() + "\" y2=\"" + (this.topMargin + tick.Item2).ToString() + "\"");
                    sw.WriteLine("      style=\"stroke:" + TickStrokeColor + ";stroke-width:" + TickStrokeWidth.ToString() + "\" />");
                    sw.WriteLine("<text x=\"" + 11.ToString() + "\" y=\"" + (this.topMargin + tick.Item2 + 5).ToString() + "\"");
                    sw.WriteLine("      fill=\"black\">" + tick.Item1.ToString() + " </text>");
                }
                else throw new ApplicationException("Undefined graph side when drawing ticks.");
            }

            if (drawGrid)
            {
                // The grid starts at the last tick's offset and steps by the difference between
                // the first two ticks.
                uint drawY = ticks[ticks.Count - 1].Item2;
                while (drawY < pixelheight)
                {
                    sw.WriteLine("<line x1=\"" + (this.leftMargin + 1).ToString() + "\" y1=\"" + (this.topMargin + 1).ToString() + "\" x2=\"" + (this.leftMargin + pixelwidth - 1).ToString() + "\" y2=\"" + (this.topMargin + 1).ToString() + "\" style=\"stroke:rgb(200,200,200);stroke-width:1\" />");
                    drawY += ticks[0].Item2 - ticks[1].Item2;
                }
            }
        }

        private void DrawPhase_XvsY (
            StreamWriter sw,
            uint pixelwidth,
            uint pixelheight,
            SharpPhase phase,
            String color
            )
        {
            // The curve is written as a single polyline whose points attribute holds one "x,y"
            // pair per line, and SVG accepts newlines as separators.
            sw.WriteLine("<polyline\tstyle=\"fill:none;stroke:" + color + ";stroke-width:" + PhaseStrokeWidth.ToString() + "\"");
            sw.WriteLine("          points=\"");

            // A point is kept only if its value lies in the half-open range 0 to pixels. Points
            // outside the frame are dropped instead of being clamped, so the line jumps straight
            // across any gap.
            Func<double, uint, bool> is_in_plot = (point, pixels) => ((point >= 0.0) && (point < pixels));

            for (int i = 0; i < phase.xValues.Count; i++)
            {
                // The y value is flipped so that larger values plot higher. For example, with
                // pixelheight 300 and topMargin 0, a y of 50 is written as 250. InvariantCulture
                // keeps '.' as the decimal separator, which SVG requires.
                if (is_in_plot(phase.xValues[i], pixelwidth) && is_in_plot(phase.yValues[i], pixelheight))
                    sw.WriteLine(
                        "\t\t\t\t\t" +
                        (phase.xValues[i]        + this.leftMargin).ToString(CultureInfo.InvariantCulture) + "," +
                        (this.topMargin + pixelheight - phase.yValues[i]).ToString(CultureInfo.InvariantCulture)
                        );
            }
            sw.WriteLine("\"/>");
        }

        /// <summary>
        /// This works like DrawPhase_XvsY but takes tValues as the horizontal coordinate and
        /// xValues as the vertical one, as used for height over time.
        /// </summary>
        private void DrawPhase_TvsX (
            StreamWriter sw,
            uint pixelwidth,
            uint pixelheight,
            SharpPhase phase,
            String color)
        {
            sw.WriteLine("<polyline\tstyle=\"fill:none;stroke:" + color + ";stroke-width:" + PhaseStrokeWidth.ToString() + "\"");
            sw.WriteLine("          points=\"");

            Func<double, uint, bool> is_in_plot = (point, pixels) => ((point >= 0.0) && (point < pixels));

            // The loop runs over tValues.Count and indexes xValues with the same index, so both
            // lists must be at least that long.
            for (int i = 0; i < phase.tValues.Count; i++)
            {
                if (is_in_plot(phase.tValues[i], pixelwidth) && is_in_plot(phase.xValues[i], pixelheight))
                    sw.WriteLine(
                        "\t\t\t\t\t" +
                        (phase.tValues[i]        + this.leftMargin).ToString(CultureInfo.InvariantCulture) + "," +
                        (this.topMargin + pixelheight - phase.xValues[i]).ToString(CultureInfo.InvariantCulture)
                        );
            }
            sw.WriteLine("\"/>");
        }
        
        /// <summary>
        /// This works like DrawPhase_TvsX but takes yValues as the vertical coordinate. It is used
        /// for voltage traces and spectra.
        /// </summary>
        private void DrawPhase_TvsY (
            StreamWriter sw,
            uint pixelwidth,
            uint pixelheight,
            SharpPhase phase,
            String color)
        {
            sw.WriteLine("<polyline\tstyle=\"fill:none;stroke:" + color + ";stroke-width:" + PhaseStrokeWidth.ToString() + "\"");
            sw.WriteLine("          points=\"");

            Func<double, uint, bool> is_in_plot = (point, pixels) => ((point >= 0.0) && (point < pixels));

            for (int i = 0; i < phase.tValues.Count; i++)
            {
                if (is_in_plot(phase.tValues[i], pixelwidth) && is_in_plot(phase.yValues[i], pixelheight))
                    sw.WriteLine(
                        "\t\t\t\t\t" +
                        (phase.tValues[i]        + this.leftMargin).ToString(CultureInfo.InvariantCulture) + "," +
                        (this.topMargin + pixelheight - phase.yValues[i]).ToString(CultureInfo.InvariantCulture)
                        );
            }
            sw.WriteLine("\"/>");
        }

        #endregion

        #region Units

        /// <summary>
        /// Abscissa unit labels sit 5 units left of the frame's horizontal centre and 60 below its
        /// bottom edge, below the tick labels. pixelwidth / 2 is integer division, so 401 gives
        /// 200.
        /// </summary>
        private void DrawUnits_Absc_T (StreamWriter sw, uint pixelwidth, uint pixelheight)
        {
            sw.WriteLine("<text x=\"" + (this.leftMargin + pixelwidth / 2 - 5).ToString() + "\" y=\"" + (this.topMargin + pixelheight + 60).ToString() + "\"");
            sw.WriteLine("      fill=\"black\"> [s] </text>");
        }

        private void DrawUnits_Absc_z (StreamWriter sw, uint pixelwidth, uint pixelheight)
        {
            sw.WriteLine("<text x=\"" + (this.leftMargin + pixelwidth / 2 - 5).ToString() + "\" y=\"" + (this.topMargin + pixelheight + 60).ToString() + "\"");
            sw.WriteLine("      fill=\"black\"> [mm] </text>");
        }

        private void DrawUnits_Absc_Hz (StreamWriter sw, uint pixelwidth, uint pixelheight)
        {
            sw.WriteLine("<text x=\"" + (this.leftMargin + pixelwidth / 2 - 5).ToString() + "\" y=\"" + (this.topMargin + pixelheight + 60).ToString() + "\"");
            sw.WriteLine("      fill=\"black\"> [Hz] </text>");
        }

        /// <summary>
        /// The label is placed 60 units right of the frame and rotated 90 degrees about its own
        /// anchor, so the text reads top to bottom beside the right tick labels.
        /// </summary>
        private void DrawUnits_Ord_V (StreamWriter sw, uint pixelwidth, uint pixelheight)
        {
            sw.WriteLine("<text x=\"" + (this.leftMargin + pixelwidth + 60).ToString() + "\" y=\"" + (this.topMargin + pixelheight / 2).ToString() + "\"");
            sw.WriteLine("      transform=\"rotate(90," + (this.leftMargin + pixelwidth + 60).ToString() + "," + (this.topMargin + pixelheight / 2).ToString() + ")\"");
            sw.WriteLine("      fill=\"black\"> [V] </text>");
        }

        /// <summary>
        /// The label is anchored at x=0 and rotated -90 degrees so it reads bottom to top. It uses
        /// the left gutter whatever leftMargin is.
        /// </summary>
        private void DrawUnits_Ord_z (StreamWriter sw, uint pixelheight)
        {
            sw.WriteLine("<text x=\"" + (0).ToString() + "\" y=\"" + (this.topMargin + pixelheight / 2).ToString() + "\"");
            sw.WriteLine("      transform=\"rotate(-90,"+(0).ToString()+"," + (this.topMargin + pixelheight / 2).ToString() + ")\"");
            sw.WriteLine("      fill=\"black\"> [mm] </text>");
        }

        #endregion

        #region Legend

        private void DrawLegend (StreamWriter sw, uint pixelwidth, uint pixelheight, String color, String name, int i)
        {
            // The legend box is centred under the frame and starts 75 units below it. Its width
            // reuses ViewBoxVerMargin, which is 300.
            long x = leftMargin + pixelwidth / 2;
            long y = topMargin + pixelheight + 75;
            int legendWidth = ViewBoxVerMargin;
            int legendLineWidth = 60;
            // The 300 by 80 outline is redrawn on every call at the same spot, so the calls with
            // index 0 and 1 share one box.
            sw.WriteLine("<rect x=\"" + (x - legendWidth / 2).ToString() + "\" y=\"" + y.ToString() + "\"");
            sw.WriteLine("      width=\"" + legendWidth.ToString() + "\" height=\"" + 80.ToString() + "\"");
            sw.WriteLine("      style=\"fill:none;stroke:black;stroke-width:" + LegendStrokeWidth.ToString() + "\" />");
            // Each entry moves down 20 units per index. For example, with pixelwidth 400,
            // leftMargin 0 and pixelheight 300, entry 1 has a swatch at x=80, y=425 and text at
            // x=195, y=430.
            sw.WriteLine("<rect x=\"" + (x - legendWidth / 2 + 30).ToString() + "\" y=\"" + (y + 30 + 20 * i).ToString() + "\"");
            sw.WriteLine("      width=\"" + (legendLineWidth).ToString() + "\" height=\"" + (PhaseStrokeWidth).ToString() + "\"");
            sw.WriteLine("      style=\"fill:" + color + ";stroke:" + color + ";stroke-width:" + LegendStrokeWidth.ToString() + "\" />");
            // The text starts just left of the box centre, and the +35 lines its baseline up with
            // the 3-unit swatch drawn at +30.
            sw.WriteLine("<text x=\"" + (x - 5).ToString() + "\" y=\"" + (y + 35 + 20 * i).ToString() + "\"");
            sw.WriteLine("      fill=\"" + color + "\">" + name + "</text>");
        }

        #endregion

        /// <summary>
        /// This closes the translate group and the root element opened by WriteHeader, in that
        /// order, so it must run last.
        /// </summary>
        private void CloseSvg (StreamWriter sw)
        {
            sw.WriteLine("</g>");
            sw.WriteLine("</svg>");
        }

        /// <summary>
        /// The output uses the .svg ending but contains only the two plain message lines and no SVG
        /// markup.
        /// </summary>
        private void WriteError(IExportStreamCreator f, string suffix)
        {
            using (StreamWriterWrapper writerWrapper = new StreamWriterWrapper(f, suffix + SvgSuffix))
            {
                StreamWriter sw = writerWrapper.Writer;
                sw.WriteLine(E_NotForceCapable1);
                sw.WriteLine(E_NotForceCapable2);
            }
        }

        #endregion
    }
}
