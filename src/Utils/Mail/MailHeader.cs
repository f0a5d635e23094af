using System;
using System.Collections.Generic;

namespace PELDEBEX.Utils.Mail
{
    /// <summary>
    /// What the capture keeps of a message: its UID, received date (UTC) and size, and the files
    /// it was saved to.
    /// </summary>
    public class MailHeader
    {
        public MailHeader(string uid, DateTime dateReceived, long size)
        {
            Uid = uid;
            DateReceived = dateReceived;
            Size = size;
        }

        public MailHeader(IMailMessage message) : this(message.Uid, message.DateReceived, message.Size)
        {
        }

        public string Uid { get; }
        public DateTime DateReceived { get; }
        public long Size { get; }
        public IList<string> EmailFiles { get; set; }
    }
}
