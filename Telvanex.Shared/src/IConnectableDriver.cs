namespace Telvanex.Shared {
    /// <summary>
    /// A driver that is connected once and then switched between active and inactive.
    /// </summary>
    public interface IConnectableDriver : IDriver {
        /// <summary>
        /// Connects to the device.
        /// </summary>
        void Connect();
        /// <summary>
        /// Makes the connected device the one in use.
        /// </summary>
        void Activate();
        /// <summary>
        /// Stops using the device; it stays connected.
        /// </summary>
        void Deactivate();
    }
}
