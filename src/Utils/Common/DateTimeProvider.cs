using System;

namespace PELDEBEX.Utils.Common
{
    /// <summary>
    /// The system clock.
    /// </summary>
    public class DateTimeProvider : IDateTime
    {
        public DateTime UtcNow => DateTime.UtcNow;
    }
}
