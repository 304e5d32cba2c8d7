using System.Windows;

namespace Telvanex.PlateEditor.Controls
{
    /// <summary>
    /// Produce a right-angled rectangle, centered around the center of shape.
    /// </summary>
    internal class RectangleGenerator : GeometryGenerator
    {
        private readonly double shapeSizeX;
        private readonly double shapeSizeY;
        private readonly double offsetX;
        private readonly double offsetY;

        /// <summary>
        /// Construct a rectangle generator.
        /// </summary>
        /// <param name="offsetX">The left-top offset in x coordinate relative to generator's origin.</param>
        /// <param name="offsetY">The left-top offset in y coordinate relative to generator's origin.</param>
        /// <param name="shapeSizeX">Rectangle's size X.</param>
        /// <param name="shapeSizeY">Rectangle's size Y.</param>
        public RectangleGenerator(double offsetX, double offsetY, double shapeSizeX, double shapeSizeY)
        {
            this.shapeSizeX = shapeSizeX;
            this.shapeSizeY = shapeSizeY;
            this.offsetX = offsetX;
            this.offsetY = offsetY;
        }

        /// <summary>
        /// Centres the rectangle on the generator's point. Example: size 4 by 2 gives offsets -2
        /// and -1, spanning centre ±2 by ±1.
        /// </summary>
        public RectangleGenerator(double shapeSizeX, double shapeSizeY)
            : this(-shapeSizeX / 2, -shapeSizeY / 2, shapeSizeX, shapeSizeY)
        {
        }

        /// <summary>
        /// Rect throws on a negative width or height, so sizes must not be negative.
        /// </summary>
        public override System.Windows.Media.Geometry Generate(double centerX, double centerY)
            => new System.Windows.Media.RectangleGeometry(
                new Rect(centerX + offsetX, centerY + offsetY, shapeSizeX, shapeSizeY));
    }
}
