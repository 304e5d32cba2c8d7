/*
 * Bit flags choosing which spec export outputs to write, including SVG forms; None is zero.
 */
using System;

namespace Telvanex.Export
{
    [Flags]
    public enum SpecExportOptions 
    {
        None = 0,
        Time = 0x1,
        Raw = 0x2,
        Real = 0x4,
        Adhesion = 0x8,
        TimeSvg = 0x10,
        RawSvg = 0x20,
        RealSvg = 0x40
    }
}
