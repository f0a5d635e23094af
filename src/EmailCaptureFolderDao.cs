using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    /// <summary>
    /// Data Access Object for EmailCaptureFolder.
    /// </summary>
    public class EmailCaptureFolderDao : ObjectDao<EmailCaptureFolder>, IEmailCaptureFolderDao
    {
        /// <summary>
        /// Saves the emailCaptureFolder.
        /// </summary>
        /// <param name="emailCaptureFolder">The email capture.</param>
        /// <returns></returns>
        public override EmailCaptureFolder Save(EmailCaptureFolder emailCaptureFolder)
        {
            // Assigns the key here so a new folder record always reaches the base save with a
            // non-empty id.
            if (emailCaptureFolder.Id == System.Guid.Empty)
            {
                emailCaptureFolder.Id = System.Guid.NewGuid();
            }
            return base.Save(emailCaptureFolder);
        }
    }
}
