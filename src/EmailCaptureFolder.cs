using System;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    /// <summary>
    /// One folder of one captured mailbox; its Id keys the folder's EmailCapture records.
    /// </summary>
    public class EmailCaptureFolder
    {
        public Guid Id { get; set; }
        public string EmailAddress { get; set; }
        public string FolderPath { get; set; }
    }
}
