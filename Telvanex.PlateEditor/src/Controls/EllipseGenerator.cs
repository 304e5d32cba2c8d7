/*
 * Produces an ellipse geometry with fixed radii centred on the given point, so GeometryGenerator's
 * pattern method can repeat it; PointPattern uses it for its round dots.
 */
using System.Windows;
using System.Windows.Media;

namespace Telvanex.PlateEditor.Controls
{
    /// <summary>
    /// An ellipse with the given radii around the centre.
    /// </summary>
    internal class EllipseGenerator : GeometryGenerator
    {
        private readonly double radiusX;
        private readonly double radiusY;

        public EllipseGenerator(double radiusX, double radiusY)
        {
            this.radiusX = radiusX;
            this.radiusY = radiusY;
        }

        public override Geometry Generate(double centerX, double centerY)
            => new EllipseGeometry(new Point(centerX, centerY), radiusX, radiusY);
    }
}
