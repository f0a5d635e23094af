using System;
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    /// <summary>
    /// The capture state of one message (by UIDL) in one capture folder.
    /// </summary>
    [Serializable]
    public class EmailCapture
    {
        public Guid Id { get; set; }
        public Guid EmailCaptureFolderId { get; set; }
        public string UIDL { get; set; }
        public DateTime ReceivedDate { get; set; }
        public long Size { get; set; }
        public DownloadStatus Status { get; set; }
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// A retired record: the message left the server, or a newer record took its place.
        /// </summary>
        public bool IsRemoved { get; set; }
        public IList<string> EmailFiles { get; set; }
    }
}
