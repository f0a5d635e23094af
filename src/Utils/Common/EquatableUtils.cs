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
    }
}
