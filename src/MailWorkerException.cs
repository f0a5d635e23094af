/*
 * Application exception for mail worker failures, with constructors for no message, a message, or
 * a message wrapping an inner exception.
 */
using System;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    [Serializable()]
    public class MailWorkerException : ApplicationException
    {
        public MailWorkerException(string message, System.Exception ex) : base(message, ex)
        {
        }

        public MailWorkerException(string message) : base(message)
        {
        }

        public MailWorkerException()
        {
        }
    }
}
