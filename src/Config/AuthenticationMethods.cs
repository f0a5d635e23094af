using System;

namespace PELDEBEX.Config
{
    /// <summary>
    /// POP3 login methods. The names are parsed back from ToString(), so they must not change;
    /// a higher value is tried first.
    /// </summary>
    [Flags]
    public enum AuthenticationMethods
    {
        None = 0,
        Auto = 1,
        /// <summary>USER and PASS.</summary>
        Regular = 2,
        Apop = 4,
        SaslLogin = 8,
        SaslPlain = 16,
        SaslCramMD5 = 32,
    }
}
