using System;

namespace Telvanex.CollisionChecking
{
    /// <summary>
    /// Iontip dimensions in µm, in the frame of the tip apex (X values are half widths, Z values
    /// heights above the apex before the chip tilt). TipTan is the slope of the pyramid flanks.
    /// </summary>
    public sealed class TipGeometry
    {
        public double TipTan { get; private init; }
        public double XTip { get; private init; }
        public double YTipMin { get; private init; }
        public double YTipMax { get; private init; }
        public double XCantilever { get; private init; }
        public double YCantileverMin { get; private init; }
        public double YCantileverMax { get; private init; }
        public double ZCantilever { get; private init; }
        public double XChipA { get; private init; }
        public double YChipAMin { get; private init; }
        public double YChipAMax { get; private init; }
        public double ZChipA { get; private init; }
        public double XChipB { get; private init; }
        public double YChipBMin { get; private init; }
        public double YChipBMax { get; private init; }
        public double ZChipB { get; private init; }

        // Taken from the legacy AdapterIontipGeometry: pyramid Ø 8 µm (clearance = distance from the apex),
        // cantilever 38 µm wide from Y -180 to 6 µm, chips 1600 µm wide from Y -1200 to -180 (silicon) and
        // -2700 to -1200 (glass), 500 and 600 µm below the holder clearance of 507 µm.
        private static readonly TipGeometry V2 = new TipGeometry
        {
            TipTan = 1,
            XTip = 4,
            YTipMin = -4,
            YTipMax = 4,
            XCantilever = 19,
            YCantileverMin = -180,
            YCantileverMax = 6,
            ZCantilever = 7,
            XChipA = 800,
            YChipAMin = -1200,
            YChipAMax = -180,
            ZChipA = 7,
            XChipB = 800,
            YChipBMin = -2700,
            YChipBMax = -1200,
            ZChipB = -93
        };

        public static TipGeometry For(IontipVersion version)
        {
            switch (version)
            {
                case IontipVersion.V2: return V2;
                default: throw new ArgumentOutOfRangeException(nameof(version), version, "Unknown iontip version.");
            }
        }
    }
}
