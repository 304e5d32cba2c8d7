namespace Telvanex.Actions.InitializeHardware
{
    /// <summary>
    /// What <see cref="ReadHwState"/> found out about the axes, for <see cref="HardstopInit"/>.
    /// </summary>
    public class HardstopStateInfo
    {
        /// <summary>
        /// True when the X, Y and Z axes already know their hard stops.
        /// </summary>
        public bool AxesInitialized { get; set; }
    }
}
