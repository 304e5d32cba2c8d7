using System.Collections;
using System.Collections.Generic;

namespace Telvanex.Shared.Classes
{
    /// <summary>
    /// Keeps the last <c>capacity</c> items; enqueuing into a full queue drops the oldest one.
    /// Enumeration runs from the oldest to the newest item over a copy, so it is safe while other
    /// threads enqueue.
    /// </summary>
    public class FixedSizeQueue<T> : IEnumerable<T>
    {
        private readonly Queue<T> queue = new Queue<T>();
        private readonly int capacity;

        public FixedSizeQueue(int capacity)
        {
            this.capacity = capacity;
        }

        public void Enqueue(T item)
        {
            lock (queue)
            {
                queue.Enqueue(item);
                while (queue.Count > capacity)
                {
                    queue.Dequeue();
                }
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (queue)
            {
                return new List<T>(queue).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
