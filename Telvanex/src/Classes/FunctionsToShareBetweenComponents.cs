/*
 * Rotates a point about an offset by an angle, in either direction, and returns the result as a
 * Pos2D in the given coordinate system. The offset is converted to micrometers before it is
 * subtracted, so the raw x and y must already be in micrometers. Two public Action fields let
 * components pass a measured angle, or file lines with a worktable, to one another.
 */
using Telvanex.Shared.Units;
using System;

namespace Telvanex.Classes
{
    public class FunctionsToShareBetweenComponents
    {
        public Action<Angle> ShareMeasuredAngle;
        public Action<string[], Worktable.Worktable> ShareFileDataForSubstrateFeatures;

        /// <summary>
        /// Clockwise rotation with y pointing up, around the offset point. For example, an angle of
        /// 90° with offset (0,0) maps (1,0) to (0,-1), since x' = 1·0 + 0·1 = 0 and y' = -1·1 + 0·0
        /// = -1.
        /// </summary>
        public static Pos2D RotateClockwise(double x, double y, Vector2D offset, Angle angle, CoordinateSystem coordinateSystem)
        {
            double angleRadians = angle.ToRadians();
            double angleSin = Math.Sin(angleRadians);
            double angleCos = Math.Cos(angleRadians);
            double x1Diff = x - offset.X.ToMicrometer();
            double y1Diff = y - offset.Y.ToMicrometer();
            double xRotation = (x1Diff * angleCos) + (y1Diff * angleSin);
            double yRotation = -x1Diff * angleSin + y1Diff * angleCos;
            xRotation += offset.X.ToMicrometer();
            yRotation += offset.Y.ToMicrometer();

            return new Pos2D(
                Length.FromMicrometer(xRotation),
                Length.FromMicrometer(yRotation), coordinateSystem);
        }

        /// <summary>
        /// The counter-clockwise counterpart of RotateClockwise. Only the signs of the sine terms
        /// differ. With the same input of 90°, offset (0,0) and point (1,0), it yields (0,1).
        /// </summary>
        public Pos2D Rotate(double x, double y, Vector2D offset, Angle angle, CoordinateSystem coordinateSystem)
        {
            double angleRadians = angle.ToRadians();
            double angleSin = Math.Sin(angleRadians);
            double angleCos = Math.Cos(angleRadians);
            double x1Diff = x - offset.X.ToMicrometer();
            double y1Diff = y - offset.Y.ToMicrometer();
            double xRotation = (x1Diff * angleCos) - (y1Diff * angleSin);
            double yRotation = x1Diff * angleSin + y1Diff * angleCos;
            xRotation += offset.X.ToMicrometer();
            yRotation += offset.Y.ToMicrometer();

            return new Pos2D(
                Length.FromMicrometer(xRotation),
                Length.FromMicrometer(yRotation), coordinateSystem);
        }
    }
}
