using Telvanex.Shared.Units;

namespace Telvanex.Shared {
    /// <summary>
    /// Info about the current active lens
    /// </summary>
    public interface LensInfo : System.IEquatable<LensInfo>, System.IComparable<LensInfo> {
        /// <summary>
        /// The magnification
        /// </summary>
        double Magnification { get; }
        /// <summary>
        /// The name.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// The actual magnification. Corrects Magnification by the lens adapter factor 
        /// </summary>
        double? ActualMagnification { get; set; }
    }
}
