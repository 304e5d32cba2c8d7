namespace Telvanex
{
    /// <summary>
    /// states of live mode
    /// </summary>
    public enum LiveModeState
    {
        /// <summary>
        /// Members carry implicit values 0 to 4, so None is the default and reordering changes
        /// stored values.
        /// </summary>
        None,
        Starting,
        Running,
        ShuttingDown,
        ShutDown
    }
}
