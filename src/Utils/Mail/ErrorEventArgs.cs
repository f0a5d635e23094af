using System;

namespace PELDEBEX.Utils.Mail
{
    /// <summary>
    /// A failed call to the mail server; final when the connection was lost with it.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception reason, bool isFinalError)
        {
            Reason = reason;
            IsFinalError = isFinalError;
        }

        public Exception Reason { get; }
        public bool IsFinalError { get; }
    }
}
