namespace Telvanex.Shared {
    /// <summary>
    /// A microscope driver that several of can be connected at once, told apart by Id.
    /// </summary>
    public interface IConnectableMicroscopeDriver : IMicroscopeDriver, IConnectableDriver {
        /// <summary>
        /// Identifies this driver instance among the connected microscope drivers.
        /// </summary>
        string Id { get; }
    }
}
