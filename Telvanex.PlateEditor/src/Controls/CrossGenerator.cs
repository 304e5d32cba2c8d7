/*
 * Builds a plus-shaped geometry of two line segments crossing at the given centre, usable wherever
 * GeometryGenerator draws one shape or a repeated pattern.
 */
using System.Windows;
using System.Windows.Media;

namespace Telvanex.PlateEditor.Controls
{
    /// <summary>
    /// A cross whose legs reach legSize from the centre in each direction.
    /// </summary>
    internal class CrossGenerator : GeometryGenerator
    {
        private readonly double legSize;

        public CrossGenerator(double legSize)
        {
            this.legSize = legSize;
        }

        public override Geometry Generate(double centerX, double centerY)
        {
            var cross = new GeometryGroup();
            // Horizontal leg spanning 2 * legSize; with legSize 2 at centre (10, 10) it runs from
            // x 8 to x 12.
            cross.Children.Add(new LineGeometry(new Point(centerX - legSize, centerY), new Point(centerX + legSize, centerY)));
            cross.Children.Add(new LineGeometry(new Point(centerX, centerY - legSize), new Point(centerX, centerY + legSize)));
            return cross;
        }
    }
}
