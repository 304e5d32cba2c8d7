using System;

namespace Telvanex.Actions
{
    /// <summary>
    /// Mode of operation for visual element selector 
    /// (implemented in <see cref="VideoView"/>).
    /// </summary>
    [Flags]
    public enum SelectorMode
    {
        /// <summary>
        /// Zero means no mode; modes are single bits so several can be enabled together.
        /// </summary>
        None = 0,
        /// <summary>
        /// A crosshair with 4 arrows
        /// </summary>
        CrossHair = 0x1,
        /// <summary>
        /// Multiple crosshairs
        /// </summary>
        MultiCrossHair = 0x2,
        /// <summary>
        /// Grid chooser
        /// </summary>
        Grid = 0x4,
        /// <summary>
        /// Freeform polygon drawing
        /// </summary>
        FreeForm = 0x8,
        /// <summary>
        /// Any mode
        /// </summary>
        All = ~0
    }
}
