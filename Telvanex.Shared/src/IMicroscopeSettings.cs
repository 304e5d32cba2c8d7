using System.Xml.Serialization;
using Telvanex.Shared.Units;

namespace Telvanex.Shared {
    /// <summary>
    /// Interface for communication with microscope driver when applying changes to the microscope settings
    /// </summary>
    public interface IMicroscopeSettings : IDriverSettings {

        /// <summary>
        /// Gets the target lens.
        /// </summary>
        /// <value>The target lens.</value>
        QuantifiedSelectionR<LensInfo> TargetLens { get; }
        /// <summary>
        /// Call to update the actual selected magnifciation.
        /// </summary>
        /// <param name="lensInfo"></param>
        /// <param name="actualMagnification"></param>
        void SetActualLensMagnification(LensInfo lensInfo, double? actualMagnification);
        /// <summary>
        /// Gets the driver identifier.
        /// </summary>
        /// <returns></returns>
        string GetDriverId();
    }

}
