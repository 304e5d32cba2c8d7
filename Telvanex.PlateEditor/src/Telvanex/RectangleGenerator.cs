/*
 * Builds axis-aligned rectangle geometry at a fixed offset from a given centre point. The
 * four-argument constructor takes the corner offset explicitly, while the two-argument constructor
 * centres the rectangle by offsetting it by half its size.
 */
using System.Windows;
using System.Windows.Media;

namespace Telvanex
{
namespace PlateEditor
{
namespace Controls
{
    class RectangleGenerator : GeometryGenerator
    {
        private readonly double shapeSizeX;
        private readonly double shapeSizeY;
        private readonly double offsetX;
        private readonly double offsetY;

        public RectangleGenerator(double offsetX, double offsetY, double shapeSizeX, double shapeSizeY)
        {
            this.shapeSizeX = shapeSizeX;
            this.shapeSizeY = shapeSizeY;
            this.offsetX = offsetX;
            this.offsetY = offsetY;
        }

        public RectangleGenerator(double shapeSizeX, double shapeSizeY)
            : this(-shapeSizeX / 2, -shapeSizeY / 2, shapeSizeX, shapeSizeY)
        {
        }

        /// <summary>
        /// For example, a centred 2.2 by 1.4 generator at centre (5, 5) yields Rect(3.9, 4.3, 2.2,
        /// 1.4).
        /// </summary>
        public override Geometry Generate(double centerX, double centerY)
        {
            return new RectangleGeometry(new Rect(
                centerX + offsetX,
                centerY + offsetY,
                shapeSizeX,
                shapeSizeY
            ));
        }
    }
}
}
}
