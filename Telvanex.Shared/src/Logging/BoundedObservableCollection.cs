using System.Collections.ObjectModel;

namespace Telvanex.Shared.Logging
{
    /// <summary>
    /// Fixed-size ObservableCollection. Once <paramref name="maxSize"/> is reached, old elements are removed.
    /// </summary>
    /// <typeparam name="T">Element type.</typeparam>
    public class BoundedObservableCollection<T> : ObservableCollection<T>
    {
        private readonly int _maxSize;

        public BoundedObservableCollection(int maxSize)
        {
            _maxSize = maxSize;
        }

        /// <summary>
        /// The index is ignored and items are always appended; at capacity the oldest item at
        /// position 0 is removed first, so with a size of 50 the 51st add drops item 0.
        /// </summary>
        protected override void InsertItem(int index, T item)
        {
            if (Count >= _maxSize)
            {
                RemoveAt(0);
            }
            // Count is read after any removal, so the new item always lands at the end.
            base.InsertItem(Count, item);
        }
    }
}
