/*
 * Orders mail workers by their Priority, ascending by default or descending when the comparer is
 * built reversed.
 */
using System;
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    public class MailWorkerComparer : IComparer<IMailWorker>
    {
        private readonly bool _reversed;

        public MailWorkerComparer(bool reversed = false)
        {
            _reversed = reversed;
        }
        public int Compare(IMailWorker x, IMailWorker y)
        {
            if (ReferenceEquals(x, y)) return 0;
            // Null sorts before any worker in normal order and after it when reversed.
            if (x == null)
            {
                if (!_reversed)
                {
                    return -1;
                }

                return 1;
            }

            if (y == null)
            {
                if (!_reversed)
                {
                    return 1;
                }

                return -1;
            }

            if (!_reversed)
            {
                return x.Priority.CompareTo(y.Priority);
            }

            // Swapping the operands reverses the order, so priorities 1 and 5 put 5 first.
            return y.Priority.CompareTo(x.Priority);
        }
    }
}
