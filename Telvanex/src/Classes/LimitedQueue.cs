/*
 * Wraps a Queue<T> with a capacity enforced in two ways. Enqueue refuses items once the queue is
 * full, while EnqueueAndDequeueIfLimitIsPassed always adds and then drops the oldest item, keeping
 * the newest capacity items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvanex.Classes
{
    class LimitedQueue<T>
    {
        private Queue<T> items = new Queue<T>();
        int capacity;
        public LimitedQueue(int capacity)
        {
            this.capacity = capacity;
        }

        public bool Enqueue(T item)
        {
            if(this.items.Count < capacity)
            {
                this.items.Enqueue(item);
                return true;
            }

            return false;
        }

        public void EnqueueAndDequeueIfLimitIsPassed(T item)
        {
            this.items.Enqueue(item);
            if (this.items.Count > capacity)
                this.items.Dequeue();
        }

        public int GetNumberOfQueuedItems()
        {
            return items.Count;
        }

        /// <summary>
        /// Returns the live inner queue, so items added through it are not held to the capacity.
        /// </summary>
        public Queue<T> GetNormalQueue()
        {
            return items;
        }

        public void ClearLimitedQueue()
        {
            this.items.Clear();
        }

        /// <summary>
        /// On an empty queue this throws InvalidOperationException, as Queue&lt;T&gt;.Dequeue does.
        /// </summary>
        public void Dequeue()
        {
            items.Dequeue();
        }
    }
}
