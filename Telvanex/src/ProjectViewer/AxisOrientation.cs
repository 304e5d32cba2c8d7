using System;

namespace Telvanex.ProjectViewer
{
    /// <summary>
    /// Values are sequential, not powers of two, so Left | Top equals Right and combined values
    /// cannot be told apart.
    /// </summary>
    [Flags]
    public enum AxisOrientation
    {
        Center = 0,
        Left = 1,
        Top = 2,
        Right = 3,
        Bottom = 4
    }
}
