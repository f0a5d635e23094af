namespace PELDEBEX.Utils.Mail
{
    public enum SslStartupMode
    {
        /// <summary>Plain text.</summary>
        None,
        /// <summary>Plain text first, then STARTTLS (STLS for POP3).</summary>
        ExplicitSsl,
        /// <summary>TLS from the first byte.</summary>
        ImplicitSsl,
    }
}
