namespace Telvanex.Shared {
    /// <summary>
    /// Reports the current frame rate.
    /// </summary>
    public interface IFrameRateReporter {
        /// <summary>
        /// Gets the current frames per second.
        /// </summary>
        double GetCurrentFPS();
    }
}
