/*
 * A queue whose dequeue order the implementation decides, and which can remove any item.
 */
using System.Collections.Generic;

namespace PELDEBEX.Utils.Collection
{
    public interface IQueue<T> : IEnumerable<T>
    {
        int Count { get; }
        void Enqueue(T item);
        T Dequeue();
        T Peek();
        bool Remove(T item);
    }
}
