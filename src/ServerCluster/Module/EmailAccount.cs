using System;
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Module
{
    /// <summary>
    /// A mailbox to capture: where it is, how to log in, and what to do with its mail.
    /// </summary>
    public class EmailAccount
    {
        public Guid Id { get; set; }
        public string EmailAddress { get; set; }
        /// <summary>
        /// Raised whenever the account changes, so the Scheduler rebuilds its workers.
        /// </summary>
        public DateTime Timestamp { get; set; }
        public EmailServer IncomingServer { get; set; }
        public bool DeleteEmail { get; set; }
        public int DeleteAfter { get; set; }
        public int CheckIntervalBySeconds { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public DateTime StartDownloadDate { get; set; }
        public Guid OwnerId { get; set; }
        public IList<ImapFolder> IncomingFolders { get; set; } = new List<ImapFolder>();
        public IList<ImapFolder> OutgoingFolders { get; set; } = new List<ImapFolder>();
    }
}
