using System.Collections.Generic;

namespace Telvanex.Shared {
    /// <summary>
    /// Finds the attached devices of one kind and creates a driver for each.
    /// </summary>
    public interface IDeviceEnumerator<T> where T : IConnectableDriver {
        /// <summary>
        /// Returns one driver per device found; an empty list when there is none.
        /// </summary>
        IList<T> DetectDevices();
    }
}
