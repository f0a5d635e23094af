/*
 * Supplies the current UTC time; DateTimeProvider reads the system clock.
 */
using System;

namespace PELDEBEX.Utils.Common
{
    public interface IDateTime
    {
        DateTime UtcNow { get; }
    }
}
