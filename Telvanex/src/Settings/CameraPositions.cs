/*
 * Camera position stored as uint: Bottom is 0, Top is 1.
 */
namespace Telvanex.Settings
{
    public enum CameraPositions: uint
    {
      Bottom = 0,
      Top = 1
    }
}
