/*
 * Bit flags for axis placement; sides combine, and Center sets no bit.
 */
using System;

namespace Telvanex.ProjectViewer
{
    /// <summary>
    /// Left | Bottom gives 1 + 8 = 9.
    /// </summary>
    [Flags]
    public enum AxisOrientation
    {
        Center = 0,
        Left = 1,
        Top = 2,
        Right = 4,
        Bottom = 8
    }
}
