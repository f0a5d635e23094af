/*
 * Hands out sequential integer ids starting at 0 from a static counter shared by all instances;
 * the lock stops two callers from getting the same value.
 */
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    public class IdGenerator : IIdGenerator
    {
        #region Fields

        private static int s_id;
        private static readonly object s_mutex = new object();

        #endregion // Fields

        #region Public Methods

        public int GetId()
        {
            using (TimedLock.Lock(s_mutex))
            {
                return s_id++;
            }
        }

        #endregion // Public Methods
    }
}
