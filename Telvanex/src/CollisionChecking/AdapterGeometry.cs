using System;
using Telvanex.Settings;

namespace Telvanex.CollisionChecking
{
    /// <summary>
    /// Adapter (plastic consumable and knobs) dimensions in µm, in the frame of the tip apex.
    /// X values are half widths; KnobRadius is halved by the clearance model, so it holds the knob diameter.
    /// </summary>
    public sealed class AdapterGeometry
    {
        public double ZConsumable { get; private init; }
        public double YConsumableMin { get; private init; }
        public double YConsumableMax { get; private init; }
        public double XConsumable { get; private init; }
        public double ConsumableRadius { get; private init; }
        /// <summary>Tilt of the chip in radians.</summary>
        public double ChipAngle { get; private init; }
        public double KnobX { get; private init; }
        public double KnobY { get; private init; }
        public double KnobRadius { get; private init; }
        public double KnobZ { get; private init; }

        // Taken from the legacy AdapterIontipGeometry: holder 5000 µm wide, Y -4800..2030 µm, clearance
        // 507 µm at Y = 0 falling by 0.19 per µm of Y (the chip tilt); knobs at ±750/260 µm, Ø 550 µm, 100 µm high.
        // The edge radius of 100 µm is the one the clearance model's comment works with.
        private static readonly AdapterGeometry V3 = new AdapterGeometry
        {
            ZConsumable = 507,
            YConsumableMin = -4800,
            YConsumableMax = 2030,
            XConsumable = 2500,
            ConsumableRadius = 100,
            ChipAngle = Math.Atan(0.19),
            KnobX = 750,
            KnobY = 260,
            KnobRadius = 550,
            KnobZ = 100
        };

        public static AdapterGeometry For(AdapterVersion version)
        {
            switch (version)
            {
                case AdapterVersion.V3: return V3;
                default: throw new ArgumentOutOfRangeException(nameof(version), version, "Unknown adapter version.");
            }
        }
    }
}
