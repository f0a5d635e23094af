/*
 * Exception that carries only a message and can be serialized.
 */
using System;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    [Serializable]
    public class EmailCaptureException : ApplicationException
    {
        public EmailCaptureException(string message) : base(message)
        {
        }
    }
}
