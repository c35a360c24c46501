using System.Collections;
using System.Collections.Generic;

namespace SolbeVex.Common.Collections
{
    /// <summary>
    /// A queue holding at most its capacity of items: enqueuing into a full queue drops the oldest.
    /// </summary>
    public class LimitedQueue<T> : IEnumerable<T>
    {
        private readonly Queue<T> items;
        private readonly int capacity;

        public LimitedQueue(int capacity)
        {
            this.capacity = capacity;
            items = new Queue<T>(capacity);
        }

        public bool IsFull
        {
            get { return items.Count >= capacity; }
        }

        public void Enqueue(T item)
        {
            items.Enqueue(item);
            while (items.Count > capacity)
            {
                items.Dequeue();
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
