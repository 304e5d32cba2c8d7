using System;

namespace Telvanex.Shared {
    /// <summary>
    /// Base of every device driver. DllLoader finds implementations by reflection.
    /// </summary>
    public interface IDriver : IDisposable {
    }
}
