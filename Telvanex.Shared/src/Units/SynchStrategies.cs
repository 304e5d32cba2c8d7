using System.Xml.Serialization;

namespace Telvanex.Shared.Units {
    /// <summary>
    /// SynchStrategies settings related to a physical property.
    /// </summary>
    public enum SynchStrategies {
        /// <summary>
        /// Don't do any special. Just set. Don't wait. 
        /// </summary>
        None,
        /// <summary>
        /// Synch the GUI with the settings, but don't change the GUI settings if the settings has been changed (report this to the user for example).
        /// </summary>
        SynchAndAccept,
        /// <summary>
        /// Synch the GUI with the settings, but wait for the GUI to be synched by the user.
        /// </summary>
        SynchAndWaitForResynch,
        /// <summary>
        /// The device takes the value later and reports it back; the value is busy until then.
        /// </summary>
        Async,
        /// <summary>
        /// Values reported by the device are ignored.
        /// </summary>
        IgnoreExternal,
        /// <summary>
        /// While a change is pending, other values reported by the device are ignored.
        /// </summary>
        IgnoreYoungerValues,
        /// <summary>
        /// SynchRequired is raised later, on a worker thread.
        /// </summary>
        Delayed,
        /// <summary>
        /// Kept in step by hand: no SynchRequired.
        /// </summary>
        Manual,
        /// <summary>
        /// Not synchronised: no SynchRequired.
        /// </summary>
        NoSynch
    }
}
