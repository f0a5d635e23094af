namespace PELDEBEX.Utils.Common
{
    /// <summary>
    /// The headers that the capture stamps on every message it saves.
    /// </summary>
    public enum EmailHeaderType
    {
        DownloadFromEmailAccount,
        EmailDirection,
        EmailCaptureUserId,
    }

    public static class InternalEmailHeaderType
    {
        /// <summary>
        /// The header name is the type's name behind "X-", e.g. X-EmailDirection.
        /// </summary>
        public static string GetHeaderName(EmailHeaderType type)
        {
            return "X-" + type;
        }
    }
}
