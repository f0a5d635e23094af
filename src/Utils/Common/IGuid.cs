/*
 * Supplies new GUIDs; GuidProvider returns random ones from Guid.NewGuid.
 */
using System;

namespace PELDEBEX.Utils.Common
{
    public interface IGuid
    {
        Guid NewGuid();
    }
}
