namespace PELDEBEX.Utils.Common
{
    /// <summary>
    /// Whether a folder holds mail that came in or mail that was sent.
    /// </summary>
    public enum EmailDirection
    {
        Incoming,
        Outgoing,
    }
}
