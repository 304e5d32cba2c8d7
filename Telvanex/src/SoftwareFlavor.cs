using System;

namespace Telvanex
{
    /// <summary>
    /// <para>
    /// Bit wise flags of software types that can be associated with
    /// components in their respective <see cref="ComponentInfo"/>.
    /// </para>
    /// <para>
    /// <code>
    /// [ SoftwareFlavor(SoftwareFlavor.Maintenance | SoftwareFlavor.Development) ]
    /// </code>
    /// </para>
    /// </summary>
    [Flags]
    public enum SoftwareFlavor
    {
        /// <summary>
        /// Zero is the empty set; a component tagged None matches no flavor when tested with a
        /// bitwise AND.
        /// </summary>
        None = 0,

        /// <summary>
        /// Each flavor occupies its own bit so values can be combined, as in Maintenance |
        /// Development giving 0x03.
        /// </summary>
        Development = 0x01,
        Maintenance = 0x02
    }
}
