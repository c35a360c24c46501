// Stand-in for MediaInjectorCommon.Collections.PriorityQueue<T> from the MediaInjectorCommon
// library, which is not available. Only the members SolbeVex.Common's TimerQueue<T> calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace MediaInjectorCommon.Collections
{
    /// <summary>
    /// Binary min-heap: Peek and Dequeue give the smallest item by CompareTo. Not thread-safe.
    /// </summary>
    public class PriorityQueue<T> : IEnumerable<T> where T : IComparable<T>
    {
        private readonly List<T> heap = new List<T>();

        public int Count
        {
            get { return heap.Count; }
        }

        public void Enqueue(T item)
        {
            heap.Add(item);
            SiftUp(heap.Count - 1);
        }

        /// <summary>
        /// The smallest item, or default(T) when the queue is empty.
        /// </summary>
        public T Peek()
        {
            return heap.Count == 0 ? default(T) : heap[0];
        }

        public T Dequeue()
        {
            if (heap.Count == 0)
                throw new InvalidOperationException("The queue is empty.");
            var head = heap[0];
            RemoveAt(0);
            return head;
        }

        public bool Remove(T item)
        {
            var index = heap.IndexOf(item);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }

        public bool Contains(T item)
        {
            return heap.Contains(item);
        }

        public void Clear()
        {
            heap.Clear();
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            heap.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Enumerates in heap order, not in priority order.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return heap.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private void RemoveAt(int index)
        {
            var last = heap.Count - 1;
            heap[index] = heap[last];
            heap.RemoveAt(last);
            if (index < heap.Count)
            {
                SiftDown(index);
                SiftUp(index);
            }
        }

        private void SiftUp(int index)
        {
            while (index > 0)
            {
                var parent = (index - 1) / 2;
                if (heap[index].CompareTo(heap[parent]) >= 0)
                    break;
                Swap(index, parent);
                index = parent;
            }
        }

        private void SiftDown(int index)
        {
            while (true)
            {
                var smallest = index;
                var left = 2 * index + 1;
                var right = left + 1;
                if (left < heap.Count && heap[left].CompareTo(heap[smallest]) < 0)
                    smallest = left;
                if (right < heap.Count && heap[right].CompareTo(heap[smallest]) < 0)
                    smallest = right;
                if (smallest == index)
                    return;
                Swap(index, smallest);
                index = smallest;
            }
        }

        private void Swap(int a, int b)
        {
            var t = heap[a];
            heap[a] = heap[b];
            heap[b] = t;
        }
    }
}
