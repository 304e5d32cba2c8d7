/*
 * Computes, for a batch of points whose last entry is the current voxel, how far each point sits
 * below the underside of the tip and consumable placed over that voxel. Evaluate shifts X and Y to
 * a frame centred on the last point and marks which part footprints each point falls in. It then
 * assigns heights from a rounded plastic-edge model, then from the flat parts and the pyramid tip,
 * and converts these chip-frame heights to the tip frame. Finally it stamps the knobs and
 * subtracts each point's own height above the current voxel. ClearanceScratch holds the
 * intermediate arrays and only grows between calls.
 */
using System;
using Telvanex.Actions.Print3D;
using Telvanex.Settings;

namespace Telvanex.CollisionChecking
{
    public static class ClearanceModel
    {
        /// <summary>Clearance value used where no part lies above a point.</summary>
        public const double PaddingHigh = 10000.0;

        /// <summary>
        /// Z-clearance of every point. Each point is taken relative to the last one of the batch (the
        /// current voxel), and the clearance of the consumable parts above it is returned per point,
        /// plus the part (if any) that produced it.
        /// </summary>
        public static void Evaluate(double[] x, double[] y, double[] z, int n,
            double diameter, ConsumableConfiguration consumable, ClearanceScratch scratch,
            double[] zMap, ClearancePart[] part)
        {
            // A non-positive count leaves zMap and part untouched.
            if (n <= 0) return;

            // The gluing tolerance acts as a rotation of the consumable, and its sine and cosine
            // widen every footprint below.
            double cmd = consumable.GluingToleranceInDegrees * Math.PI / 180.0;
            double sinCmd = Math.Sin(cmd);
            double cosCmd = Math.Cos(cmd);

            // The buffers may be longer than n and may still hold data from earlier calls, but
            // every index below n is written before it is read.
            scratch.EnsureCapacity(n);
            double[] xRelative = scratch.XRelative;
            double[] yRelative = scratch.YRelative;
            double[] yTilt = scratch.YTilt;
            double[] zTilt = scratch.ZTilt;

            // 0a: Coordinates transformation — relative to the last point (the current voxel).
            double xCurrent = x[n - 1];
            double yCurrent = y[n - 1];
            double zCurrent = z[n - 1];
            for (int i = 0; i < n; i++)
            {
                // Only X and Y are made relative here. Z stays absolute until step 6 subtracts
                // each point's height.
                xRelative[i] = x[i] - xCurrent;
                yRelative[i] = y[i] - yCurrent;
                part[i] = ClearancePart.None;
            }

            // 0b: Adapter geometry.
            AdapterGeometry adapter = AdapterGeometry.For(consumable.AdapterVersion);
            double zConsumable = adapter.ZConsumable;
            double yConsumableMinMax = Math.Max(Math.Abs(adapter.YConsumableMin), Math.Abs(adapter.YConsumableMax));
            // Each Y bound is rotated by the tolerance, pushed out by the X extent times its sine,
            // and padded by half the diameter. The X bound takes the full diameter instead.
            double yConsumableMinMod = adapter.YConsumableMin * cosCmd - adapter.XConsumable * sinCmd - diameter / 2.0;
            double yConsumableMaxMod = adapter.YConsumableMax * cosCmd + adapter.XConsumable * sinCmd + diameter / 2.0;
            double cylinderRadius = adapter.ConsumableRadius;
            double xConsumableMax = adapter.XConsumable * cosCmd + yConsumableMinMax * sinCmd + diameter;
            double chipAngle = adapter.ChipAngle;
            double knobX = adapter.KnobX;
            double knobY = adapter.KnobY;
            double knobRadius = adapter.KnobRadius;
            double knobZ = adapter.KnobZ;

            // 0c: Tip geometry.
            TipGeometry tip = TipGeometry.For(consumable.IontipVersion);
            double tipTan = tip.TipTan;
            // The tip bounds get no padding, unlike the cantilever and chip bounds, which add half
            // the diameter.
            double xTipMax = tip.XTip * cosCmd;
            double yTipMinMod = tip.YTipMin * cosCmd - tip.XTip * sinCmd;
            double yTipMaxMod = tip.YTipMax * cosCmd + tip.XTip * sinCmd;
            double xCantileverMax = tip.XCantilever * cosCmd + diameter / 2.0;
            double yCantileverMinMod = tip.YCantileverMin * cosCmd - tip.XCantilever * sinCmd - diameter / 2.0;
            double yCantileverMaxMod = tip.YCantileverMax * cosCmd + tip.XCantilever * sinCmd + diameter / 2.0;
            double xChipAMax = tip.XChipA * cosCmd + diameter / 2.0;
            double yChipAMinMod = tip.YChipAMin * cosCmd - tip.XChipA * sinCmd - diameter / 2.0;
            double yChipAMaxMod = tip.YChipAMax * cosCmd + tip.XChipA * sinCmd + diameter / 2.0;
            double xChipBMax = tip.XChipB * cosCmd + diameter / 2.0;
            double yChipBMinMod = tip.YChipBMin * cosCmd - tip.XChipB * sinCmd - diameter / 2.0;
            double yChipBMaxMod = tip.YChipBMax * cosCmd + tip.XChipB * sinCmd + diameter / 2.0;

            // 0d: Point preparation.
            double cosAngle = Math.Cos(chipAngle);
            for (int i = 0; i < n; i++)
            {
                // Y coordinates are transformed with respect to the chip angle difference.
                yTilt[i] = yRelative[i] / cosAngle;
                // PaddingHigh marks a point with no part above it, and it stays unless a later
                // step assigns a height.
                zTilt[i] = PaddingHigh;
            }

            bool[] inTip = scratch.InTip;
            bool[] inCantilever = scratch.InCantilever;
            bool[] inChipA = scratch.InChipA;
            bool[] inChipB = scratch.InChipB;
            bool[] inConsumable = scratch.InConsumable;

            // 1: First filter — which points lie below tip bounding boxes.
            for (int i = 0; i < n; i++)
            {
                double xAbs = Math.Abs(xRelative[i]);
                // For the tip parts, the X half-width grows by the tolerance sine times |yTilt|,
                // so footprints widen farther from the current voxel. The consumable box does not
                // use this term.
                double yTiltAbs = sinCmd * Math.Abs(yTilt[i]);

                inTip[i] = xAbs < xTipMax + yTiltAbs &&
                           yTilt[i] > yTipMinMod &&
                           yTilt[i] < yTipMaxMod;

                inCantilever[i] = xAbs < xCantileverMax + yTiltAbs &&
                                  yTilt[i] > yCantileverMinMod &&
                                  yTilt[i] < yCantileverMaxMod;

                inChipA[i] = xAbs < xChipAMax + yTiltAbs &&
                             yTilt[i] > yChipAMinMod &&
                             yTilt[i] < yChipAMaxMod;

                inChipB[i] = xAbs < xChipBMax + yTiltAbs &&
                             yTilt[i] > yChipBMinMod &&
                             yTilt[i] < yChipBMaxMod;

                inConsumable[i] = xAbs < xConsumableMax &&
                                  yTilt[i] > yConsumableMinMod &&
                                  yTilt[i] < yConsumableMaxMod;
            }

            // 2a: Plastic consumable.
            double cylinderRadiusPad = cylinderRadius;
            for (int i = 0; i < n; i++)
            {
                double xRel = xRelative[i];
                double yTiltVal = yTilt[i];

                // Points within one edge radius outside the consumable box get a rounded-edge
                // height, zConsumable + r − sqrt(r² − d²), where d is the distance beyond the box.
                // Example: r = 100 and d = 60 give zConsumable + 100 − 80 = zConsumable + 20.
                // Inside the box nothing is set here; step 2b sets the flat height.
                if (yTiltVal > yConsumableMinMod - cylinderRadiusPad &&
                    yTiltVal < yConsumableMaxMod + cylinderRadiusPad &&
                    xRel < xConsumableMax + cylinderRadiusPad &&
                    xRel > -xConsumableMax - cylinderRadiusPad)
                {
                    if (xRel > xConsumableMax)
                    {
                        zTilt[i] = zConsumable + cylinderRadiusPad -
                                   Math.Sqrt(cylinderRadiusPad * cylinderRadiusPad -
                                             (xRel - xConsumableMax) * (xRel - xConsumableMax));
                        part[i] = ClearancePart.PlasticConsumable;
                    }
                    else if (xRel < -xConsumableMax)
                    {
                        zTilt[i] = zConsumable + cylinderRadiusPad -
                                   Math.Sqrt(cylinderRadiusPad * cylinderRadiusPad -
                                             (xRel + xConsumableMax) * (xRel + xConsumableMax));
                        part[i] = ClearancePart.PlasticConsumable;
                    }

                    // The Y checks run after the X checks and overwrite them, and the corner
                    // checks below overwrite both.
                    if (yTiltVal < yConsumableMinMod)
                    {
                        zTilt[i] = zConsumable + cylinderRadiusPad -
                                   Math.Sqrt(cylinderRadiusPad * cylinderRadiusPad -
                                             (yTiltVal - yConsumableMinMod) * (yTiltVal - yConsumableMinMod));
                        part[i] = ClearancePart.PlasticConsumable;
                    }
                    else if (yTiltVal > yConsumableMaxMod)
                    {
                        zTilt[i] = zConsumable + cylinderRadiusPad -
                                   Math.Sqrt(cylinderRadiusPad * cylinderRadiusPad -
                                             (yTiltVal - yConsumableMaxMod) * (yTiltVal - yConsumableMaxMod));
                        part[i] = ClearancePart.PlasticConsumable;
                    }

                    // At a corner the distance is measured to the box corner. A point farther than
                    // one radius lies outside the rounded edge, so it returns to PaddingHigh but
                    // keeps the PlasticConsumable label.
                    if (yTiltVal < yConsumableMinMod && Math.Abs(xRel) > xConsumableMax)
                    {
                        double distance = Math.Sqrt((Math.Abs(xRel) - xConsumableMax) * (Math.Abs(xRel) - xConsumableMax) +
                                                    (yConsumableMinMod - yTiltVal) * (yConsumableMinMod - yTiltVal));
                        zTilt[i] = distance < cylinderRadiusPad
                            ? zConsumable + cylinderRadiusPad - Math.Sqrt(cylinderRadiusPad * cylinderRadiusPad - distance * distance)
                            : PaddingHigh;
                        part[i] = ClearancePart.PlasticConsumable;
                    }

                    if (yTiltVal > yConsumableMaxMod && Math.Abs(xRel) > xConsumableMax)
                    {
                        double distance = Math.Sqrt((Math.Abs(xRel) - xConsumableMax) * (Math.Abs(xRel) - xConsumableMax) +
                                                    (yConsumableMaxMod - yTiltVal) * (yConsumableMaxMod - yTiltVal));
                        zTilt[i] = distance < cylinderRadiusPad
                            ? zConsumable + cylinderRadiusPad - Math.Sqrt(cylinderRadiusPad * cylinderRadiusPad - distance * distance)
                            : PaddingHigh;
                        part[i] = ClearancePart.PlasticConsumable;
                    }
                }
            }

            // 2b: Overwrite by other parts.
            for (int i = 0; i < n; i++)
            {
                // Each flat-part loop overwrites the ones before it. The tip therefore wins over
                // the cantilever, the cantilever over chip A, chip A over chip B, and chip B over
                // the consumable.
                if (inConsumable[i]) zTilt[i] = zConsumable;
            }
            for (int i = 0; i < n; i++)
            {
                if (inChipB[i]) zTilt[i] = tip.ZChipB;
            }
            for (int i = 0; i < n; i++)
            {
                if (inChipA[i]) zTilt[i] = tip.ZChipA;
            }
            for (int i = 0; i < n; i++)
            {
                if (inCantilever[i]) zTilt[i] = tip.ZCantilever;
            }
            for (int i = 0; i < n; i++)
            {
                // The pyramid height grows with the larger of the |x| and |y| offsets, which gives
                // a square-based pyramid. It uses the untilted Y offset.
                if (inTip[i]) zTilt[i] = tipTan * Math.Max(Math.Abs(xRelative[i]), Math.Abs(yRelative[i]));
            }

            // 3: Final assignments.
            part[n - 1] = ClearancePart.CurrentVoxel;
            for (int i = 0; i < n; i++)
            {
                if (inConsumable[i]) part[i] = ClearancePart.PlasticConsumable;
            }
            for (int i = 0; i < n; i++)
            {
                if (inChipB[i]) part[i] = ClearancePart.GlassChip;
            }
            for (int i = 0; i < n; i++)
            {
                if (inChipA[i]) part[i] = ClearancePart.SiliconChip;
            }
            for (int i = 0; i < n; i++)
            {
                if (inCantilever[i]) part[i] = ClearancePart.Cantilever;
            }
            for (int i = 0; i < n; i++)
            {
                if (inTip[i]) part[i] = ClearancePart.PyramidTip;
            }

            // 4: Transformation back into the tip frame.
            double tanChipAngle = Math.Tan(chipAngle);
            for (int i = 0; i < n; i++)
            {
                // The Y offset times the tangent of the chip angle is subtracted, and the height
                // is scaled by its cosine. PaddingHigh passes through this too, so an unobstructed
                // point does not end at exactly PaddingHigh.
                zMap[i] = -yTilt[i] * tanChipAngle + zTilt[i] * cosAngle;
            }

            // 5: Knobs are only added to the z-clearance map, the part is assigned afterwards.
            double knobCheck = Math.Sqrt(knobX * knobX + knobY * knobY) * sinCmd;
            // The catch radius is half the knob radius plus the knob centre's distance times the
            // tolerance sine.
            double radiusKnobCheck = knobRadius / 2.0 + knobCheck;
            for (int i = 0; i < n; i++)
            {
                // Knob centres sit at (−knobX, knobY) and (knobX, knobY). knobZ is written
                // straight into the tip-frame map, so it skips the step 4 transform and replaces
                // any other height.
                double xK1 = xRelative[i] + knobX;
                double yK1 = yRelative[i] - knobY;
                if (Math.Sqrt(xK1 * xK1 + yK1 * yK1) <= radiusKnobCheck) zMap[i] = knobZ;
            }
            for (int i = 0; i < n; i++)
            {
                double xK2 = xRelative[i] - knobX;
                double yK2 = yRelative[i] - knobY;
                // The centre at +knobX labels PlasticRightKnob and the one at −knobX labels
                // PlasticLeftKnob, each overriding earlier labels.
                if (Math.Sqrt(xK2 * xK2 + yK2 * yK2) <= radiusKnobCheck) part[i] = ClearancePart.PlasticRightKnob;
            }
            for (int i = 0; i < n; i++)
            {
                double xK3 = xRelative[i] - knobX;
                double yK3 = yRelative[i] - knobY;
                if (Math.Sqrt(xK3 * xK3 + yK3 * yK3) <= radiusKnobCheck) zMap[i] = knobZ;
            }
            for (int i = 0; i < n; i++)
            {
                double xK4 = xRelative[i] + knobX;
                double yK4 = yRelative[i] - knobY;
                if (Math.Sqrt(xK4 * xK4 + yK4 * yK4) <= radiusKnobCheck) part[i] = ClearancePart.PlasticLeftKnob;
            }

            // 6: Make the map relative to the current point.
            for (int i = 0; i < n; i++)
            {
                // zMap becomes the part height minus the point's own height above the current
                // voxel, and callers treat a negative result as a collision. For the last point
                // that offset is zero.
                zMap[i] = zMap[i] - z[i] + zCurrent;
            }
        }
    }

    /// <summary>
    /// Per-run buffers for <see cref="ClearanceModel.Evaluate"/>, reallocated only when a batch is
    /// larger than the current buffers.
    /// </summary>
    public sealed class ClearanceScratch
    {
        public double[] XRelative;
        public double[] YRelative;
        public double[] YTilt;
        public double[] ZTilt;

        public bool[] InTip;
        public bool[] InCantilever;
        public bool[] InChipA;
        public bool[] InChipB;
        public bool[] InConsumable;

        public void EnsureCapacity(int n)
        {
            // Only XRelative's length is checked, since EnsureCapacity replaces all nine arrays
            // together at one length.
            if (XRelative != null && XRelative.Length >= n) return;

            // The new length is n, 64 on first use, or double the current length, whichever is
            // largest; old contents are discarded. Example: a length of 64 and n = 100 give 128.
            int allocation = Math.Max(n, XRelative == null ? 64 : XRelative.Length * 2);
            XRelative = new double[allocation];
            YRelative = new double[allocation];
            YTilt = new double[allocation];
            ZTilt = new double[allocation];
            InTip = new bool[allocation];
            InCantilever = new bool[allocation];
            InChipA = new bool[allocation];
            InChipB = new bool[allocation];
            InConsumable = new bool[allocation];
        }
    }
}
