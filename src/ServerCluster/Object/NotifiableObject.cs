using System;

namespace PELDEBEX.ServerCluster.Object
{
    /// <summary>
    /// Base of the serializable settings objects.
    /// </summary>
    [Serializable]
    public abstract class NotifiableObject
    {
    }
}
