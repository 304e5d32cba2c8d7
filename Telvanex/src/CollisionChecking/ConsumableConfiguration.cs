using Telvanex.Settings;

namespace Telvanex.CollisionChecking
{
    /// <summary>
    /// Tip and consumable configuration used by the collision checks.
    /// </summary>
    public sealed class ConsumableConfiguration
    {
        public IontipVersion IontipVersion { get; set; } = IontipVersion.V2;
        public AdapterVersion AdapterVersion { get; set; } = AdapterVersion.V3;
        /// <summary>
        /// This is the default tilt, converted to radians wherever its sine and cosine are taken.
        /// </summary>
        public double GluingToleranceInDegrees { get; set; } = 2.0;
    }
}
