using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.Utils.Common
{
    /// <summary>
    /// Logs, at debug level, how long the using block that it covers took.
    /// </summary>
    public sealed class MeasureExecutionTime : IDisposable
    {
        private static readonly ILogger m_logger = AppLogger.CreateLogger(typeof(MeasureExecutionTime));
        private readonly string m_name;
        private readonly Stopwatch m_stopwatch = Stopwatch.StartNew();

        public MeasureExecutionTime(string name)
        {
            m_name = name;
        }

        public void Dispose()
        {
            m_logger.LogDebug("{Name} took {Milliseconds} ms", m_name, m_stopwatch.ElapsedMilliseconds);
        }
    }
}
