/*
 * Holds one static, application-wide list of log entries capped at MaxEntries.
 */
using System.Collections.ObjectModel;

namespace Telvanex.Shared.Logging
{
    public static class LogViewerVM
    {
        /// <summary>
        /// Once 50 entries exist, each new one removes the oldest.
        /// </summary>
        private const int MaxEntries = 50;
        public static ObservableCollection<LogEntry> LogEntries = new BoundedObservableCollection<LogEntry>(MaxEntries);
    }
}
