/*
 * Declares the contracts for an email capture component, with interfaces only and no
 * implementation. Workers are built by a factory from an id and a MailWorkerConfig, and they are
 * configured, started and stopped. Workers raise events for started, stopped, new mail and deleted
 * mail. Providers add headers, hand out ids and save messages, while services and DAOs load,
 * cache, sync and persist capture and capture-folder records.
 */
using System;
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    /// <summary>
    /// Pairs a folder path with an EmailDirection, and IHeaderProvider accepts a folder of this
    /// type when building headers.
    /// </summary>
    public interface IMailFolder
    {
        string Path
        {
            get;
        }
        PELDEBEX.Utils.Common.EmailDirection Direction
        {
            get;
        }
    }

    /// <summary>
    /// Lifecycle is expressed through Config, Start and Stop, with Started and Stopped events; mail
    /// changes are reported through NewMail and DeleteMail with their own event-argument types.
    /// </summary>
    public interface IMailWorker
    {
        int Id
        {
            get;
            set;
        }
        DateTime LastActivity
        {
            get;
        }
        int Priority
        {
            get;
            set;
        }
        bool IsInbox
        {
            get;
        }
        string EmailAddress
        {
            get;
        }
        bool AddToWatingListAfterStop
        {
            get;
            set;
        }
        void Config(MailWorkerConfig config);
        void Start();
        void Stop();
        event EventHandler Started;
        event EventHandler Stopped;
        event EventHandler<NewMailEventArgs> NewMail;
        event EventHandler<DeleteMailEventArgs> DeleteMail;
    }

    public interface IMailWorkerFactory
    {
        IMailWorker Create(int id, MailWorkerConfig mailWorkerConfig);
    }

    public interface IGlobal
    {
        string DataPath
        {
            get;
        }
    }

    public interface IHeaderProvider
    {
        /// <summary>
        /// Both overloads return headers as a name-to-value dictionary: one derives them from a
        /// worker config and folder, the other from an account string and a direction.
        /// </summary>
        IDictionary<string, string> AddHeaders(MailWorkerConfig config, IMailFolder folder);
        IDictionary<string, string> AddHeaders(string downloadFromEmailAccount, PELDEBEX.Utils.Common.EmailDirection emailDirection);
    }

    public interface IIdGenerator
    {
        int GetId();
    }

    public interface ISaveProvider
    {
        /// <summary>
        /// Takes one message plus a temporary and a destination folder and returns a list of
        /// strings.
        /// </summary>
        IList<string> Save(PELDEBEX.Utils.Mail.IMailMessage mailMessage, string tempFolder, string destFolder);
    }

    /// <summary>
    /// The idle mode supported by a worker
    /// </summary>
    public enum IdleMode
    {
        /// <summary>
        /// Use the worker default or if missing depend on the server
        /// </summary>
        Auto = 0,

        /// <summary>
        /// Always use the poll / query method rather then push notification
        /// </summary>
        Poll = 1,

        /// <summary>
        /// Use the push notification method
        /// </summary>
        Push = 2,
    }

    public interface IEmailCaptureConfig
    {
        string MailFolder { get; }
        string TempFolder { get; }
        /// <summary>
        /// Worker limits are split into two counts, one for inbox workers and one for all others.
        /// </summary>
        int MaxInboxWorker { get; }
        int MaxOtherWorker { get; }
    }

    public interface IEmailCaptureService
    {
        /// <summary>
        /// Returns a list filtered by folder id and timestamp, while the overload returns a
        /// string-keyed dictionary and can be told to refresh its cache.
        /// </summary>
        IList<EmailCapture> LoadAll(Guid emailCaptureFolderId, DateTime timestamp);
        IDictionary<string, EmailCapture> LoadAll(Guid emailCaptureFolderId, bool refreshCache = false);
        void ClearCache(Guid emailCaptureFolderId);
        void Sync(EmailCapture emailCapture);
    }

    public interface IEmailCaptureDao
    {
        System.Linq.IQueryable<EmailCapture> GetQuery();
        EmailCapture Save(EmailCapture emailCapture);
        void Update(EmailCapture emailCapture);
    }

    public interface IEmailCaptureFolderDao
    {
        System.Linq.IQueryable<EmailCaptureFolder> GetQuery();
        EmailCaptureFolder Save(EmailCaptureFolder emailCaptureFolder);
        void Update(EmailCaptureFolder emailCaptureFolder);
    }
}

namespace PELDEBEX.ServerCluster.Email.Capture.Interface
{
    public interface IEmailCaptureFolderService
    {
        EmailCaptureFolder Get(string emailAddress, string folder);
    }
}
