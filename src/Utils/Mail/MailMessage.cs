/*
 * Wraps a parsed MimeKit message together with the UID, UTC received date and size that a protocol
 * adapter supplies. Callers can add or replace headers and write the message to a file.
 */
using System;
using System.IO;
using MimeKit;

namespace PELDEBEX.Utils.Mail
{
    /// <summary>
    /// A MimeKit message as the workers see it.
    /// </summary>
    public class MailMessage : IMailMessage
    {
        private readonly MimeMessage m_message;

        public MailMessage(MimeMessage message, string uid, DateTime dateReceived, long size)
        {
            m_message = message;
            Uid = uid;
            DateReceived = dateReceived;
            Size = size;
        }

        public string Subject => m_message.Subject;
        public string Uid { get; }
        public DateTime DateReceived { get; }
        public long Size { get; }

        public void AddHeader(string name, string value, bool replace)
        {
            // Replace sets the header and adds it when it is absent. Add appends another copy even
            // if one already exists.
            if (replace)
            {
                m_message.Headers.Replace(name, value);
            }
            else
            {
                m_message.Headers.Add(name, value);
            }
        }

        public bool Save(string path)
        {
            try
            {
                // I/O and permission failures give false, and any other exception propagates to
                // the caller.
                m_message.WriteTo(path);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
