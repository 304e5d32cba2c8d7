/*
 * Draws a cross at the pattern's origin, placing it one leg size before the pattern position and
 * reusing any generator already created.
 */
using Telvanex.PlateEditor.DataTypes;

namespace Telvanex
{
namespace PlateEditor
{
namespace Controls
{
    class OriginPattern: VisiblePattern
    {
        public const double CROSS_THICKNESS = 0.5;
        public const double CROSS_LEG_SIZE = 1;

        /// <summary>
        /// Without a pattern, both coordinates fall back to 0.
        /// </summary>
        public override double UiCanvasLeft => Pattern?.XPosition.ToMillimeter() - CROSS_LEG_SIZE ?? 0;
        public override double UiCanvasBottom => Pattern?.YPosition.ToMillimeter() - CROSS_LEG_SIZE ?? 0;

        protected override GeometryGenerator GetGenerator()
        {
            return Generator ?? new CrossGenerator(CROSS_LEG_SIZE);
        }
    }
}
}
}
