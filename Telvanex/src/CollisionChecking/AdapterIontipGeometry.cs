/*
 * Models an ion-tip adapter as a height-clearance map over the plane and as a fixed box that
 * widens another bounding box. The constructor derives every region boundary once from one
 * diameter, and Clearance measures each point against the last list item as reference. Each
 * point's value comes from overlapping region tests applied in a fixed order, plus the Z
 * difference to that reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telvanex.Actions.Print3D;
using Telvanex.Shared.Units;

namespace Telvanex.CollisionChecking
{
    public class AdapterIontipGeometry : IConsumableGeometry

    {
        private double diam;
        private double knobcenterx;
        private double knobcentery;
        private double knobdiam;
        private double knobmaxZ;
        private double plasticholdersizex;
        private double plasticholdersizeyup;
        private double plasticholdersizeydown;
        private double plasticholdermaxZ;
        private double gluedx;
        private double gluedyup;
        private double gluedydown;
        private double chipydown;
        private double gluewidth;
        private double cantileverwidth;
        private double cantiroundheaddiam;
        private double cantipyramiddiam;
        private double Cantiend;
        /// <summary>
        /// Adds the adapter offsets to MinX, MinY, MaxX, MaxY and MaxZ and leaves MinZ unchanged,
        /// so a MinX of 10 mm becomes 7.5 mm.
        /// </summary>
        public BoundingBox GetExpandedBoundingBox(BoundingBox boundingBox)
        {

            boundingBox.MinX = boundingBox.MinX + boundingBoxAdapterIontipGeometry.MinX;
            boundingBox.MinY = boundingBox.MinY + boundingBoxAdapterIontipGeometry.MinY;
            boundingBox.MaxX = boundingBox.MaxX + boundingBoxAdapterIontipGeometry.MaxX;
            boundingBox.MaxY = boundingBox.MaxY + boundingBoxAdapterIontipGeometry.MaxY;
            boundingBox.MaxZ = boundingBox.MaxZ + boundingBoxAdapterIontipGeometry.MaxZ;

            return boundingBox;
        }
        private BoundingBox boundingBoxAdapterIontipGeometry = new BoundingBox(
            Length.FromMillimeter(-2.5), Length.FromMillimeter(2.5),        // X axis: -2.5 to +2.5 mm
            Length.FromMillimeter(-50), Length.FromMicrometer(2050), // Y axis: -50 mm to +2050 µm
            Length.FromMillimeter(0), Length.FromMillimeter(5));   // Z axis: 0 to +5 mm
        /// <summary>
        /// Widths grow by twice the diameter, lower Y bounds drop by twice it, and cantilever sizes
        /// grow by one diameter, so with diameter 10 the holder is 5020 wide and reaches down to
        /// -4820.
        /// </summary>
        public AdapterIontipGeometry(double diameter)
        {

            diam = diameter;
            knobcenterx = 750;
            knobcentery = 260;
            knobdiam = 550 + 2 * diam;
            knobmaxZ = 100;

            plasticholdersizex = 5000 + 2 * diam;
            plasticholdersizeyup = 2030 + 2 * diam;
            plasticholdersizeydown = -4800 - 2 * diam;
            plasticholdermaxZ = 190;

            gluedx = 1600 + 2 * diam;
            gluedyup = -180 - 2 * diam;
            gluedydown = -1200 - 2 * diam;
            chipydown = -2700 - 2 * diam;

            gluewidth = 1600 + diam;

            cantileverwidth = 38 + diam;
            cantiroundheaddiam = 18 + diam;
            cantipyramiddiam = 8 + diam;
            Cantiend = 6 + diam / 2;
        }

        /// <summary>
        /// The last entry stays 0 because the last item is the reference, so an empty list gives an
        /// empty array.
        /// </summary>
        public double[] Clearance(IList<StructureBatchItem> itemsForCheck)
        {
            double[] distToCenter = new double[itemsForCheck.Count()];
            double[] Ydeviated = new double[itemsForCheck.Count()];
            double[] clearance = new double[itemsForCheck.Count()];
            for (int i = 0; i < itemsForCheck.Count() - 1; i++)
            {

                distToCenter[i] = itemsForCheck[i].X - itemsForCheck[itemsForCheck.Count() - 1].X;
                Ydeviated[i] = itemsForCheck[i].Y - itemsForCheck[itemsForCheck.Count() - 1].Y;
                clearance[i] = ClearanceModel.PaddingHigh;
                // These distances use Y before the diameter shift below, so the circle tests
                // ignore that shift.
                double distToCenterT = Math.Pow(Math.Pow(distToCenter[i] - 0, 2) + Math.Pow(Ydeviated[i] - 0, 2), 0.5);
                double distToKnobCenterT = Math.Pow(Math.Pow(distToCenter[i] - knobcenterx, 2) + Math.Pow(Ydeviated[i] - knobcentery, 2), 0.5);
                double distToKnobCenterR = Math.Pow(Math.Pow(distToCenter[i] + knobcenterx, 2) + Math.Pow(Ydeviated[i] - knobcentery, 2), 0.5);

                Ydeviated[i] = Ydeviated[i] + diam;

                if (Math.Abs(distToCenter[i]) <= (plasticholdersizex / 2) && Ydeviated[i] <= plasticholdersizeyup && Ydeviated[i] >= plasticholdersizeydown)
                {
                    // The base value falls linearly with Y, giving 507 at Y 0 and 317 at Y 1000,
                    // and the 190 floor takes over past about Y 1668.
                    clearance[i] = (-0.19) * Ydeviated[i] + 507;
                    if (clearance[i] < plasticholdermaxZ)
                    {
                        clearance[i] = plasticholdermaxZ;
                    }
                }
                // The upper part of the glue band subtracts 500 and the lower part subtracts 600.
                // They split at gluedydown, so at most one of them applies.
                if (Math.Abs(distToCenter[i]) < (gluewidth / 2) && Ydeviated[i] <= gluedyup && Ydeviated[i] >= chipydown)
                {
                    if (Math.Abs(distToCenter[i]) < (gluedx / 2) && Ydeviated[i] <= gluedyup && Ydeviated[i] > gluedydown)
                    {
                        clearance[i] = clearance[i] - 500;
                    }
                    if (Math.Abs(distToCenter[i]) < (gluedx / 2) && Ydeviated[i] <= gluedydown && Ydeviated[i] >= chipydown)
                    {
                        clearance[i] = clearance[i] - 600;
                    }
                }

                // A hit on either knob circle replaces the holder and glue results outright.
                if (distToKnobCenterR <= knobdiam / 2)
                {
                    clearance[i] = knobmaxZ;
                }
                if (distToKnobCenterT <= knobdiam / 2)
                {
                    clearance[i] = knobmaxZ;
                }
                // Because && binds tighter than ||, this matches the narrow strip up to Cantiend
                // or, on its own, the round-head circle.
                if ((Math.Abs(distToCenter[i]) < cantileverwidth / 2) && (Ydeviated[i] > gluedyup) && (Ydeviated[i] <= Cantiend) || (distToCenterT <= (cantiroundheaddiam / 2)))
                {
                    clearance[i] = clearance[i] - 500;
                }
                // Inside the pyramid circle the value becomes the radial distance, which is 0 at
                // the reference point.
                if (distToCenterT <= (cantipyramiddiam / 2))
                {
                    clearance[i] = distToCenterT;
                }
                // An item lying 50 below the reference gains 50.
                clearance[i] = clearance[i] + (-itemsForCheck[i].Z + itemsForCheck[itemsForCheck.Count() - 1].Z);
            }
            return clearance;
        }
    }
}
