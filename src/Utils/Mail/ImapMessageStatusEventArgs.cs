using System;

namespace PELDEBEX.Utils.Mail
{
    /// <summary>
    /// A change in the selected folder that the server reported. StatusID "168" is a new message,
    /// the id that ImapWorker takes as its new-mail signal.
    /// </summary>
    public class ImapMessageStatusEventArgs : EventArgs
    {
        public ImapMessageStatusEventArgs(string statusId)
        {
            StatusID = statusId;
        }

        public string StatusID { get; }
    }
}
