namespace Telvanex.StatusManager
{
    /// <summary>
    /// Represents the high level error state of a component under management 
    /// of the status facility. 
    /// 
    /// These states imply how serious an error state a component is in. The main
    /// attention of the application should be directed to the most serious components
    /// state.
    /// </summary>
    public enum ComponentState
    {
        /// <summary>
        /// Okay, can proceed!
        /// </summary>
        Running,

        /// <summary>
        /// Can still proceed
        /// </summary>
        Warning,

        /// <summary>
        /// Waiting for a device / component to fulfill a pending request (e.g. os).
        /// </summary>
        Waiting,

        /// <summary>
        /// Could not deliver all the requested functionality.
        /// 
        /// Most components of the application will not be able to operate, while this
        /// state is present.
        /// </summary>
        Faulted,

        /// <summary>
        /// Application is reconnecting (occurs quite often at initialization time)
        /// </summary>
        Reconnecting,

        /// <summary>
        /// Error cant be restored by runtime, restart is required
        /// </summary>
        Fatal,
    }
}
