using System;

namespace PELDEBEX.Utils.Common
{
    public static class StringUtils
    {
        /// <summary>
        /// Compares by the invariant culture, ignoring case.
        /// </summary>
        public static bool EqualsInvariant(string a, string b)
        {
            return string.Equals(a, b, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
