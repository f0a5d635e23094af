using System;

namespace PELDEBEX.Utils.Mail
{
    /// <summary>
    /// A notice from the IMAP server, such as an ALERT.
    /// </summary>
    public class ImapServerStatusEventArgs : EventArgs
    {
        public ImapServerStatusEventArgs(bool isAlert, string humanReadable)
        {
            IsAlert = isAlert;
            HumanReadable = humanReadable;
        }

        public bool IsAlert { get; }
        public string HumanReadable { get; }
    }
}
