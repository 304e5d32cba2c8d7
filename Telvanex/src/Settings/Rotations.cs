/*
 * Rotation choices with explicit values 0 to 3; None is 0.
 */
namespace Telvanex.Settings
{
    public enum Rotations
    {
      None = 0,
      Rotate90cw = 1,
      Rotate90ccw = 2,
      Rotate180 = 3
    }
}
