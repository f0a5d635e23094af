using System.Collections.Generic;
using System.Linq;

namespace PELDEBEX.Utils.Common
{
    public static class EquatableUtils
    {
        /// <summary>
        /// Two lists are equal when both are null, or when they hold equal items in the same order.
        /// </summary>
        public static bool IsListEqual<T>(IList<T> a, IList<T> b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (a == null || b == null)
            {
                return false;
            }
            return a.SequenceEqual(b);
        }

        /// <summary>
        /// A hash of the items in order, so that lists that IsListEqual finds equal hash alike; a
        /// null list gives 0.
        /// </summary>
        public static int GetListHashCode<T>(IList<T> list)
        {
            unchecked
            {
                var hashCode = 0;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        hashCode = (hashCode * 397) ^ (item != null ? item.GetHashCode() : 0);
                    }
                }
                return hashCode;
            }
        }
    }
}
