/*
 * Covers one IMAP session: creating the client, connecting, logging in, selecting a folder,
 * searching, downloading headers and messages in batches, deleting and idle waiting. Message sets
 * are passed as strings built by GetMessageIndexSet. The three events report folder changes,
 * server notices and failures.
 */
using System;
using System.Collections.Generic;

namespace PELDEBEX.Utils.Mail
{
    /// <summary>
    /// An IMAP session as ImapWorker uses it. With ThrowExceptions set, a failed call throws after
    /// ErrorOccurred; without it, it returns false or null.
    /// </summary>
    public interface IImapProvider
    {
        void New();
        bool IsDisposed { get; }
        bool ThrowExceptions { get; set; }
        SslStartupMode SslMode { get; set; }
        bool Connect(string server, int port);
        bool Login(string username, string password);
        bool SelectFolder(string path);
        IList<long> Search();
        IList<IList<long>> GetBatchUidSet(IList<long> uids, int count);
        /// <summary>
        /// The string it returns is the messageSet that the download and delete calls take.
        /// </summary>
        string GetMessageIndexSet(IList<long> uids);
        IList<MailHeader> DownloadMailHeaders(string messageSet);
        IList<IList<long>> GetBatchDownloadSet(IList<MailHeader> headers, int count, long size);
        IList<IMailMessage> DownloadEntireMessages(string messageSet);
        void DeleteMessages(string messageSet);
        void CloseFolder();
        bool IsIdleSupported { get; }
        bool IsIdle { get; }
        IAsyncResult BeginIdle(AsyncCallback callback, object state);
        void EndIdle();
        void StopIdle();
        void Disconnect();
        void Dispose();
        /// <summary>
        /// Raised with StatusID "168" when a new message arrives in the selected folder.
        /// </summary>
        event EventHandler<ImapMessageStatusEventArgs> MessageStatus;
        event EventHandler<ImapServerStatusEventArgs> ServerStatus;
        event EventHandler<ErrorEventArgs> ErrorOccurred;
    }
}
