using System;
using System.Collections.Generic;
using PELDEBEX.Config;

namespace PELDEBEX.Utils.Mail
{
    /// <summary>
    /// A POP3 session as Pop3Worker uses it. Messages are named by 1-based message number, and
    /// sets are runs of consecutive numbers as (first, count).
    /// </summary>
    public interface IPop3Provider
    {
        void New();
        bool IsDisposed { get; }
        bool ThrowExceptions { get; set; }
        SslStartupMode SslMode { get; set; }
        bool Connect(string server, int port);
        bool Login(string username, string password);
        bool Login(string username, string password, AuthenticationMethods method);
        AuthenticationMethods GetSupportedAuthMethods();
        IList<string> GetMessageUids();
        IList<Tuple<int, int>> GetBatchUidSet(List<int> positions, int count);
        IList<MailHeader> DownloadHeaders(int first, int count);
        IList<Tuple<int, int>> GetBatchDownloadSet(Dictionary<int, MailHeader> headers, int count, long size);
        IList<IMailMessage> DownloadEntireMessages(int first, int count);
        void DeleteMessages(int first, int count);
        void Disconnect();
        void Dispose();
        event EventHandler<ErrorEventArgs> ErrorOccurred;
    }
}
