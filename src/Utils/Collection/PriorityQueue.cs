/*
 * Keeps items in an unsorted list in arrival order. Each Peek or Dequeue scans the whole list for
 * the highest-ranked item, so Enqueue takes constant time and both reads take time linear in the
 * count.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace PELDEBEX.Utils.Collection
{
    /// <summary>
    /// Dequeue and Peek give the item that the comparer ranks highest; among equals, the one that
    /// was enqueued first. Not thread-safe: the caller locks.
    /// </summary>
    public class PriorityQueue<T> : IQueue<T>
    {
        private readonly IComparer<T> m_comparer;
        private readonly List<T> m_items = new List<T>();

        public PriorityQueue(IComparer<T> comparer)
        {
            m_comparer = comparer;
        }

        public int Count => m_items.Count;

        public void Enqueue(T item)
        {
            // Appending keeps arrival order, and the rule for equal items depends on it.
            m_items.Add(item);
        }

        public T Dequeue()
        {
            var index = IndexOfHighest();
            var item = m_items[index];
            m_items.RemoveAt(index);
            return item;
        }

        public T Peek()
        {
            return m_items[IndexOfHighest()];
        }

        public bool Remove(T item)
        {
            // Removes the first item equal to the given one, and returns false when none is
            // present.
            return m_items.Remove(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Enumerates in arrival order, not in priority order.
            return m_items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private int IndexOfHighest()
        {
            if (m_items.Count == 0)
            {
                // Peek and Dequeue on an empty queue both end up here.
                throw new InvalidOperationException("The queue is empty");
            }

            var highest = 0;
            for (var i = 1; i < m_items.Count; i++)
            {
                // Only a strictly greater item replaces the current best, so the earliest of equal
                // items wins; for example, ranks 2, 5, 5 give index 1.
                if (m_comparer.Compare(m_items[i], m_items[highest]) > 0)
                {
                    highest = i;
                }
            }
            return highest;
        }
    }
}
