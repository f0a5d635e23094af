/*
 * Holds the settings one mail worker needs: server and login, protocol, folders to watch, batch
 * limits, timing intervals and delete rules. The constructor fills in defaults and callers set the
 * rest. Configs compare by value over most of their fields, so two configs with the same settings
 * count as equal. IsInbox is derived from the protocol and the folder list rather than stored.
 */
using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Collection;
using PELDEBEX.Utils.Mail;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    [Serializable]
    public class MailWorkerConfig : NotifiableObject, IEquatable<MailWorkerConfig>
    {
        /// <summary>
        /// Defaults are error-retry and new-mail poll intervals of 3 minutes and a push interval of
        /// 15 minutes. Batches hold 300 deletes, 60 mails or 1000 headers, with no SSL and an empty
        /// folder list.
        /// </summary>
        public MailWorkerConfig()
        {
            ErrorRetryInterval = TimeSpan.FromMinutes(3);
            NewMailPollInterval = TimeSpan.FromMinutes(3);
            NewMailPushInterval = TimeSpan.FromMinutes(15);

            NumberOfDeletesPerBatch = 300;
            NumberOfMailsPerBatch = 60;
            NumberOfHeadersPerBatch = 1000;
            // 25 * 1024 * 1024 is 26,214,400, the cap on the summed size of one batch of mails.
            TotalSizeOfMailsPerBatch = 25 * 1024 * 1024;
            SslMode = SslStartupMode.None;

            // Starting with an empty list keeps Folders non-null unless a caller sets it to null,
            // a case that IsInbox checks for.
            Folders = new List<IMailFolder>();
        }

        public TimeSpan NewMailPollInterval { get; set; }
        public TimeSpan NewMailPushInterval { get; set; }
        public TimeSpan ErrorRetryInterval { get; set; }


        public string MailSaveFolder { get; set; }
        public IList<IMailFolder> Folders { get; set; }
        public IdleMode IdleMode { get; set; }

        public int NumberOfDeletesPerBatch { get; set; }
        public int NumberOfHeadersPerBatch { get; set; }
        public int NumberOfMailsPerBatch { get; set; }
        public SslStartupMode SslMode { get; set; }
        public long TotalSizeOfMailsPerBatch { get; set; }

        public string ServerName { get; set; }
        public int ServerPort { get; set; }
        public string Username { get; set; }
        public string Password { get; set; } 
        public string EmailAddress { get; set; } 

        public DateTime StartDownloadDate { get; set; }
        public bool Delete { get; set; }
        public int DeleteAfter { get; set; }
        public MailProtocol Protocol { get; set; }
        public DateTime Timestamp { get; set; }
        public Guid UserId { get; set; }

        /// <summary>
        /// POP3 always counts as inbox. IMAP counts only when exactly one folder is configured,
        /// that folder is incoming and its path matches "inbox" through
        /// StringUtils.EqualsInvariant. Any other protocol, or two or more folders, gives false.
        /// </summary>
        public bool IsInbox
        {
            get
            {
                if (Protocol == MailProtocol.POP3)
                {
                    return true;
                }

                return Protocol == MailProtocol.IMAP && Folders != null
                    && Folders.Count == 1 && Folders[0].Direction == EmailDirection.Incoming && StringUtils.EqualsInvariant(Folders[0].Path, "inbox");
            }
        }

        public string TempFolder { get; set; }
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            if (obj == null)
            {
                return false;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            // The type check above guarantees this cast succeeds, and the typed Equals then does
            // the field comparison.
            var otherObj = (MailWorkerConfig)obj;
            return Equals(otherObj);
        }

        public static bool operator ==(MailWorkerConfig obj1, MailWorkerConfig obj2)
        {
            if (ReferenceEquals(obj1, obj2))
            {
                return true;
            }

            if (obj1 is null || obj2 is null)
            {
                return false;
            }

            return (obj1).Equals(obj2);
        }

        public static bool operator !=(MailWorkerConfig obj1, MailWorkerConfig obj2) => (!(obj1 == obj2));

        /// <summary>
        /// Mixed-type overloads let a config be compared with a plain object, and both sides reach
        /// Equals only after the reference and null checks.
        /// </summary>
        public static bool operator ==(MailWorkerConfig obj1, object obj2)
        {
            if (ReferenceEquals(obj1, obj2))
            {
                return true;
            }

            if (obj1 is null || obj2 == null)
            {
                return false;
            }

            return ((obj1).Equals(obj2));
        } 

        public static bool operator !=(MailWorkerConfig obj1, object obj2) => (!(obj1 == obj2));

        /// <summary>
        /// The arguments are swapped so the config's own Equals runs, whichever side the config is
        /// on.
        /// </summary>
        public static bool operator ==(object obj1, MailWorkerConfig obj2)
        {
            if (ReferenceEquals(obj1, obj2))
            {
                return true;
            }

            if (obj1 == null || obj2 is null)
            {
                return false;
            }

            return ((obj2).Equals(obj1));
        }

        public static bool operator !=(object obj1, MailWorkerConfig obj2) => (!(obj1 == obj2));

        /// <summary>
        /// Keep these fields in step with Equals. Folders is hashed by its items, which Equals
        /// compares, so equal configs with distinct folder lists hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                // Each step multiplies the running value by 397 and XORs in one field. The
                // unchecked block lets the products wrap instead of throwing on overflow.
                var hashCode = NumberOfMailsPerBatch;
                hashCode = (hashCode * 397) ^ NumberOfHeadersPerBatch;
                hashCode = (hashCode * 397) ^ (int)SslMode;
                hashCode = (hashCode * 397) ^ (ServerName != null ? ServerName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Username != null ? Username.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ TotalSizeOfMailsPerBatch.GetHashCode();
                hashCode = (hashCode * 397) ^ ServerPort;
                hashCode = (hashCode * 397) ^ (Password != null ? Password.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (EmailAddress != null ? EmailAddress.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ StartDownloadDate.GetHashCode();
                hashCode = (hashCode * 397) ^ Delete.GetHashCode();
                hashCode = (hashCode * 397) ^ DeleteAfter;
                hashCode = (hashCode * 397) ^ NumberOfDeletesPerBatch;
                hashCode = (hashCode * 397) ^ (int)IdleMode;
                hashCode = (hashCode * 397) ^ EquatableUtils.GetListHashCode(Folders);
                hashCode = (hashCode * 397) ^ (MailSaveFolder != null ? MailSaveFolder.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ ErrorRetryInterval.GetHashCode();
                hashCode = (hashCode * 397) ^ NewMailPushInterval.GetHashCode();
                hashCode = (hashCode * 397) ^ NewMailPollInterval.GetHashCode();
                hashCode = (hashCode * 397) ^ Protocol.GetHashCode();
                hashCode = (hashCode * 397) ^ Timestamp.GetHashCode();
                hashCode = (hashCode * 397) ^ UserId.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// Compares, field by field, every setting that GetHashCode mixes, with folder lists
        /// compared through EquatableUtils.IsListEqual. The timestamp and user id count too, so two
        /// otherwise identical configs stamped at different times are unequal.
        /// </summary>
        public bool Equals(MailWorkerConfig other)
        {
            if (ReferenceEquals(other, this))
            {
                return true;
            }

            // This goes to the typed == operator, which handles null with reference checks before
            // any Equals call, so the call does not recurse.
            if (other == null)
            {
                return false;
            }

            return NumberOfMailsPerBatch == other.NumberOfMailsPerBatch && NumberOfHeadersPerBatch == other.NumberOfHeadersPerBatch && SslMode == other.SslMode && string.Equals(ServerName, other.ServerName) && string.Equals(Username, other.Username) && TotalSizeOfMailsPerBatch == other.TotalSizeOfMailsPerBatch && ServerPort == other.ServerPort && string.Equals(Password, other.Password) && string.Equals(EmailAddress, other.EmailAddress) && StartDownloadDate.Equals(other.StartDownloadDate) && Delete.Equals(other.Delete) && DeleteAfter == other.DeleteAfter && NumberOfDeletesPerBatch == other.NumberOfDeletesPerBatch && IdleMode == other.IdleMode && EquatableUtils.IsListEqual(Folders, other.Folders) && string.Equals(MailSaveFolder, other.MailSaveFolder) && ErrorRetryInterval.Equals(other.ErrorRetryInterval) && NewMailPushInterval.Equals(other.NewMailPushInterval) && NewMailPollInterval.Equals(other.NewMailPollInterval) && Protocol == other.Protocol && Timestamp == other.Timestamp && UserId == other.UserId;
        }
    }
}
