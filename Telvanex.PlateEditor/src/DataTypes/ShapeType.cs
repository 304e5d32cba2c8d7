/*
 * Shapes that ShapePattern can draw; any other value makes GetGenerator throw.
 */
namespace Telvanex.PlateEditor.DataTypes {
    public enum ShapeType { Circle, Rectangle  }
}
