/*
 * Flags for the horizontal, vertical and reset arrows; each is one bit, so they can be combined.
 */
using System;

namespace Telvanex.Controls
{

    [Flags]
    public enum NavigationArrowDirection
    {
        Horizontal = 0x1,
        Vertical = 0x2,
        Reset = 0x4
    }
}
