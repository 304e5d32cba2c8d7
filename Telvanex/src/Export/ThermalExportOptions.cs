/*
 * Bit flags choosing thermal export outputs, including SVG forms of spectrum and fit.
 */
using System;

namespace Telvanex.Export
{
    [Flags]
    public enum ThermalExportOptions
    {
        None = 0x0,
        Samples = 0x1,
        Spectrum = 0x2,
        Fit = 0x4,
        SpectrumSvg = 0x8,
        FitSvg = 0x10
    }
}
