/*
 * Holds a curve handle, a scaling factor and two point lists that start empty; nothing here fills
 * the lists or applies the factor.
 */
using System.Collections.Generic;
using System.Windows;
using Point = System.Windows.Point;

namespace Telvanex.ProjectViewer
{
    internal class PointStream
    {
        internal List<Point> rawPoints;
        internal List<Point> scaledPoints;
        internal string curveHandle;
        internal double scalingFactor;

        internal PointStream(string handle, double scalingfactor)
        {
            rawPoints = new List<Point>();
            scaledPoints = new List<Point>();
            curveHandle = handle;
            scalingFactor = scalingfactor;
        }
    }
}
