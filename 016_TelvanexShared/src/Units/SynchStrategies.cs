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
        SynchAndWaitForResynch
    }
}
