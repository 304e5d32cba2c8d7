using System.Windows.Media;
using Telvanex.PlateEditor.Utils;

namespace Telvanex.PlateEditor.Controls
{
    /// <summary>
    /// Draws one shape around a centre, and a whole pattern of it.
    /// </summary>
    internal abstract class GeometryGenerator
    {
        public abstract Geometry Generate(double centerX, double centerY);

        /// <summary>
        /// One geometry holding a copy at Offset + i * Spacing for every repetition. Rows go up,
        /// as y does on the plate, and the result is moved so that its bounds start at 0,0: the
        /// element showing it then sits with its lower left corner on its canvas position.
        /// </summary>
        public Geometry Generate(PatternParameters p)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                for (int y = 0; y < p.RepetitionY; y++)
                {
                    for (int x = 0; x < p.RepetitionX; x++)
                    {
                        ctx.DrawGeometry(Generate(p.OffsetX + x * p.SpacingX, -(p.OffsetY + y * p.SpacingY)));
                    }
                }
            }
            var bounds = geometry.Bounds;
            if (!bounds.IsEmpty)
            {
                geometry.Transform = new TranslateTransform(-bounds.Left, -bounds.Top);
            }
            return geometry;
        }
    }
}
