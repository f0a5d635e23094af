using System;
using System.Threading;

namespace PELDEBEX.Utils.Common
{
    /// <summary>
    /// A monitor lock taken for a using block. Waiting longer than a minute for the lock throws a
    /// TimeoutException instead of hanging for ever.
    /// </summary>
    public struct TimedLock : IDisposable
    {
        private static readonly TimeSpan s_timeout = TimeSpan.FromMinutes(1);
        private readonly object m_target;

        private TimedLock(object target)
        {
            m_target = target;
        }

        public static TimedLock Lock(object target)
        {
            if (!Monitor.TryEnter(target, s_timeout))
            {
                throw new TimeoutException("Timed out waiting for a lock");
            }
            return new TimedLock(target);
        }

        public void Dispose()
        {
            Monitor.Exit(m_target);
        }
    }
}
