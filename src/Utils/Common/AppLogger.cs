using System;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.Utils.Common
{
    /// <summary>
    /// Hands out the loggers of one factory. The start replaces Factory before any worker type is
    /// touched; until then the loggers write nowhere.
    /// </summary>
    public static class AppLogger
    {
        public static ILoggerFactory Factory { get; set; } = new LoggerFactory();

        public static ILogger CreateLogger(Type type)
        {
            return Factory.CreateLogger(type);
        }
    }
}
