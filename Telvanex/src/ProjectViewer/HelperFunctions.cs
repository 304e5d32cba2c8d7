using CurveAnalysisAPI;
using Telvanex.Shared.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvanex.ProjectViewer
{
    /// <summary>
    /// Static helper functions
    /// </summary>
    public static class HelperFunctions
    {
        /// <summary>
        /// Create a collection of phases suitable for curve calculators for phase resonance measurement.
        /// </summary>
        /// <param name="acqCol">The acquisition container containing the data groups (phases).</param>
        /// <returns></returns>
        public static List<SharpPhase> LoadSweepPhase(AcqCol acqCol)
        {
            // Running end time of all phases added so far; each new phase's time axis starts here,
            // so phases line up end to end.
            var timeoffset = 0.0;

            List<SharpPhase> phaselist = new List<SharpPhase>();
            var phase = new SharpPhase();

            foreach (var agrp in acqCol)
            {
                phase = new SharpPhase();
                InitPhaseName(phase, agrp);
                phase.sampRateT = agrp.SamplingRate;
                phase.sampRateX = 0.0;
                phase.sampRateY = agrp.SamplingRate;

                // Single throws when the group has no d channel or has more than one.
                phase.yValues.AddRange(agrp.Channels.Single(x => x.SignalName == PlotterStrings.Channel_d).Data);

                // Appends one time per y sample and advances timeoffset by count / rate, e.g. 1000
                // samples at 500 Hz move the next phase's start by 2.0 s.
                phaselist.Add(InitTimeValues(phase, ref timeoffset));

                if (phase.tValues.Count != phase.yValues.Count)
                {
                    throw new ArgumentException("Vectors in phase have inconsistent lengths.");
                }

            }

            List<SharpPhase> thermalPhases = new List<SharpPhase>();

            if (phaselist.Any(x => x.phaseName == TagDefinitions.Phase_Thermal))
            {
                thermalPhases = phaselist.Where(x => x.phaseName == TagDefinitions.Phase_Thermal).ToList();
            }

            // Every thermal phase must match the first thermal phase's length; an
            // empty collection passes because All never evaluates First.
            if (!thermalPhases.All(x => x.tValues.Count == thermalPhases.First().tValues.Count))
            {
                throw new ArgumentException("Thermal tuning samples have inconsistent lengths.");
            }

            // Only thermal phases receive descriptions here; the others keep whatever description
            // they had.
            InitPhaseDescriptions(thermalPhases);

            return phaselist;
        }

        /// <summary>
        /// Builds phases from the z channel (x) and d channel (y) of each group and decides whether
        /// the data can be used for force analysis.
        /// </summary>
        public static List<SharpPhase> LoadTXYPhase(AcqCol acqCol, ref bool forcecapable)
        {
            var timeoffset = 0.0;

            List<SharpPhase> phaselist = new List<SharpPhase>();
            var phase = new SharpPhase();

            foreach (var agrp in acqCol)
            {
                phase = new SharpPhase();
                InitPhaseName(phase, agrp);
                phase.sampRateT = agrp.SamplingRate;
                phase.sampRateX = agrp.SamplingRate;
                phase.sampRateY = agrp.SamplingRate;

                phase.xValues.AddRange(agrp.Channels.Single(x => x.SignalName == PlotterStrings.Channel_z).Data);
                phase.yValues.AddRange(agrp.Channels.Single(x => x.SignalName == PlotterStrings.Channel_d).Data);

                //sanity check
                if (phase.xValues.Count != phase.yValues.Count)
                {
                    throw new ArgumentException("Vectors in phase have inconsistent lengths.");
                }

                // Groups without samples are dropped and do not advance the time offset.
                if (phase.xValues.Count != 0)
                {
                    phaselist.Add(InitTimeValues(phase, ref timeoffset));
                }
            }

            // forcecapable is written only when there is exactly one forward and one backward
            // phase, otherwise it keeps the caller's value; each of the two needs more than 10
            // samples.
            if (phaselist.Count(x => x.phaseName == TagDefinitions.Phase_Fwd) == 1 && phaselist.Count(x => x.phaseName == TagDefinitions.Phase_Bwd) == 1)
            {
                if (phaselist.Single(x => x.phaseName == TagDefinitions.Phase_Fwd).tValues.Count > 10 && phaselist.Single(x => x.phaseName == TagDefinitions.Phase_Bwd).tValues.Count > 10)
                {
                    forcecapable = true;
                }
                else
                {
                    forcecapable = false;
                }
            }

            InitPhaseDescriptions(phaselist);

            return phaselist;
        }

        #region Support methods

        /// <summary>
        /// Known phase names get fixed descriptions; empty and unknown names share one counter and
        /// become Phase0, Phase1 and so on in list order. Empty names are also renamed
        /// unspecified0, unspecified1, and so on.
        /// </summary>
        internal static void InitPhaseDescriptions(List<SharpPhase> phaselist)
        {
            UInt32 unspecifiedphaseId = 0;
            foreach (var phs in phaselist)
            {
                if (phs.phaseName == TagDefinitions.Phase_Fwd)
                {
                    phs.description = TagDefinitions.Description_Fwd;
                }
                else if (phs.phaseName == TagDefinitions.Phase_Pause)
                {
                    phs.description = TagDefinitions.Description_Pause;
                }
                else if (phs.phaseName == TagDefinitions.Phase_Bwd)
                {
                    phs.description = TagDefinitions.Description_Bwd;
                }
                else if (phs.phaseName == TagDefinitions.Phase_Thermal)
                {
                    phs.description = TagDefinitions.Description_Thermal;
                }
                else if (string.IsNullOrEmpty(phs.phaseName))
                {
                    phs.phaseName = "unspecified" + unspecifiedphaseId.ToString();
                    phs.description = "Phase" + unspecifiedphaseId.ToString();
                    ++unspecifiedphaseId;
                }
                else
                {
                    phs.description = "Phase" + unspecifiedphaseId.ToString();
                    ++unspecifiedphaseId;
                }
            }
        }

        /// <summary>
        /// Tags match exactly and case-sensitively; an unknown non-empty tag leaves phaseName
        /// untouched.
        /// </summary>
        internal static void InitPhaseName(SharpPhase phase, AcqGrp acqgrp)
        {
            if (acqgrp.UserTag == "fwd")
            {
                phase.phaseName = TagDefinitions.Phase_Fwd;
            }
            else if (acqgrp.UserTag == "pause")
            {
                phase.phaseName = TagDefinitions.Phase_Pause;
            }
            else if (acqgrp.UserTag == "bwd")
            {
                phase.phaseName = TagDefinitions.Phase_Bwd;
            }
            else if (acqgrp.UserTag == "freqsweep")
            {
                phase.phaseName = TagDefinitions.Phase_Thermal;
            }
            else if (string.IsNullOrEmpty(acqgrp.UserTag))
            {
                phase.phaseName = "unspecified";
            }
        }

        /// <summary>
        /// Sample i gets time offset + i / sampRateY; the rate must be non-zero and the y values
        /// must be filled before this call.
        /// </summary>
        internal static SharpPhase InitTimeValues(SharpPhase phase, ref double totaltimeoffset)
        {
            for (int i = 0; i < phase.yValues.Count; ++i)
            {
                phase.tValues.Add(totaltimeoffset + i / phase.sampRateY);
            }
            totaltimeoffset = totaltimeoffset + phase.yValues.Count / phase.sampRateY;
            return phase;
        }

        /// <summary>
        /// Computes integer exponent of 10, corresponding to the increment to be used by the TickMaker
        /// </summary>
        /// <param name="interval"></param>
        /// <returns></returns>
        internal static int FindIncr(double interval)
        {
            int iterfind = 0;
            while (--iterfind > -20 && interval >= 10.0)
            {
                interval *= 0.1;
            }
            while (++iterfind < 20 && interval < 1.0)
            {
                interval *= 10.0;
            }

            interval *= Math.Pow(10.0, -iterfind);

            return iterfind;
        }

        /// <summary>
        /// Helper function to make ticks for rulers. Starts with ticks that align with the points at integer exponent of 10. Then calculates the number of ticks that would fit on a ruler of 'pixelNumber' length. Returns list of points to draw on a canvas.
        /// </summary>
        /// <param name="interval"> data to be distributed on a spatial range</param>
        /// <param name="pixelNumber">the available spatial range in pixels</param>
        /// <returns>Returns with a list of ticks to be drawn on the ruler.</returns>
        /// <exception cref="InvalidOperationException"></exception>
        internal static List<Tuple<double, uint>> TickMaker(Interval interval, uint pixelNumber, AxisOrientation rulerorienteation)
        {
            // I'll get an interval, I want to display some ticks on it that correspond to axis locations ideally, but not essentially, in geometric order: 10^a*2^n
            // I'll get the interval here, e.g. [3.282;4.455]
            var totalinterval = interval.Max - interval.Min;

            // Integer division on uint: 999 pixels still yield 4 ticks.
            var ticksApproximated = 2 + 3 * pixelNumber / 1000; // 2 + 3 ticks for 1000 pixels, 2 + 6 ticks for 2000 pixel
            var distanceInterTicks = totalinterval / ticksApproximated;
            int fndIncr = FindIncr(distanceInterTicks);
            var exactDist = distanceInterTicks * Math.Pow(10, fndIncr);
            if (Math.Abs(fndIncr) >= 20) throw new InvalidOperationException("TickMaker loop didn't terminate.");
            // --- Distance inter ticks computed.

            //We search for the first tick location that is greater than the value of interval.Min (so it is within 0, pixelNumber pixels)
            var firstPosition = (Math.Ceiling(exactDist) * Math.Pow(10, -fndIncr));
            // Start is Min rounded up to the same power of ten, not to a multiple of the step. For
            // [3.282;4.455] at 1000 pixels: step 0.3, start 3.3, ticks 3.3, 3.6, 3.9, 4.2; 4.5
            // ends the loop.
            var firstlocation = (Math.Ceiling(interval.Min * Math.Pow(10, fndIncr)) * Math.Pow(10, -fndIncr));
            bool isVertical = rulerorienteation == AxisOrientation.Left || rulerorienteation == AxisOrientation.Right;

            var ticks = new List<Tuple<double, uint>>();
            uint i = 0;

            // The do-while always emits at least one tick, even when the first one lies past Max.
            do
            {
                double ticExactVal = firstlocation + firstPosition * i;
                // Adjustment based on the resolution of the ruler canvas where lines are drawn.
                if (Math.Abs(ticExactVal) < 1e-10)
                {
                    ticExactVal = 0.0; // Should fix the case when value can be zero, but it's computed to near-zero.
                }
                var ticPixLoc = (uint)((ticExactVal - interval.Min) / (interval.Range) * pixelNumber);
                // Vertical rulers are flipped so Min sits at pixel pixelNumber (bottom) and Max at
                // 0 (top).
                var ticPixLocAdj = isVertical ? pixelNumber - ticPixLoc : ticPixLoc;

                ticks.Add(new Tuple<double, uint>(ticExactVal, ticPixLocAdj));
            } while (firstlocation + firstPosition * ++i < interval.Max);

            return ticks;
        }
        /// <summary>
        /// Computes an offset, counts distance between ticks and computes number of ticks needed to cover the area
        /// </summary>
        /// <param name="interval">Given interval with fixed range, but can be offset</param>
        /// <param name="pixelNumber"></param>
        /// <param name="rulerorienteation"></param>
        /// <returns></returns>
        internal static List<Tuple<double, uint>> TickMakerOffset(Interval interval, uint pixelNumber, uint wishedTicks, AxisOrientation rulerorienteation)
        {
            var distanceInterTicks = (interval.Max - interval.Min) / wishedTicks;
            int fndIncr = FindIncr(distanceInterTicks);
            var exactDist = distanceInterTicks * Math.Pow(10, fndIncr);
            int firstSignificantDigit = FindIncr(interval.Range);
            // offVal is Min truncated at the range's leading digit, e.g. [1234.5;1240.5] (range 6)
            // gives 1230.
            var offVal = Math.Pow(10, -firstSignificantDigit + 1) * Math.Truncate(interval.Min * Math.Pow(10, firstSignificantDigit - 1));
            if (Math.Abs(fndIncr) >= 20) throw new InvalidOperationException("TickMaker loop didn't terminate.");
            // --- Distance inter ticks computed.

            //We search for the first tick location that is greater than the value of interval.Min (so it is within 0, pixelNumber pixels)
            var firstPosition = (Math.Ceiling(exactDist) * Math.Pow(10, -fndIncr));
            // Continuing that example with 3 wished ticks: step 2, first label 1235 - 1230 = 5,
            // labels 5, 7, 9.
            var firstlocation = (Math.Ceiling(interval.Min * Math.Pow(10, fndIncr)) * Math.Pow(10, -fndIncr)) - offVal;
            bool isVertical = rulerorienteation == AxisOrientation.Left || rulerorienteation == AxisOrientation.Right;

            var ticks = new List<Tuple<double, uint>>();
            uint i = 0;

            do
            {
                double ticExactVal = firstlocation + firstPosition * i;
                // Adjustment based on the resolution of the ruler canvas where lines are drawn.
                if (Math.Abs(ticExactVal) < 1e-10)
                {
                    ticExactVal = 0.0; // Should fix the case when value can be zero, but it's computed to near-zero.
                }
                // offVal is added back so pixel positions use absolute values while the labels
                // stay relative.
                var ticPixLoc = (uint)((ticExactVal + offVal - interval.Min) / (interval.Range) * pixelNumber);
                var ticPixLocAdj = isVertical ? pixelNumber - ticPixLoc : ticPixLoc;

                ticks.Add(new Tuple<double, uint>(ticExactVal, ticPixLocAdj));
            } while (offVal + firstlocation + firstPosition * ++i < interval.Max);

            return ticks;
        }
        #endregion
    }
}
