using System;

namespace PELDEBEX.Utils.Common
{
    /// <summary>
    /// Random GUIDs from Guid.NewGuid.
    /// </summary>
    public class GuidProvider : IGuid
    {
        public Guid NewGuid()
        {
            return Guid.NewGuid();
        }
    }
}
