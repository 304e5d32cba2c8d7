/*
 * Keeps a change-notifying list of log entries capped at a size set at construction, dropping the
 * oldest entry when an addition exceeds it.
 */
using System.Collections.ObjectModel;

namespace Telvanex.LogCollection.Model
{
    public class LogItemCollection : ObservableCollection<LogItem>
    {
        private readonly int _maxNumberOfItems;

        public LogItemCollection(int maxNumberOfItems)
        {
            _maxNumberOfItems = maxNumberOfItems;
        }

        public new void Add(LogItem item)
        {
            base.Add(item);

            // With a limit of 3, the fourth Add makes Count 4, so index 0, the oldest entry, is
            // removed.
            if (Count > _maxNumberOfItems)
            {
                RemoveAt(0);
            }
        }
    }
}
