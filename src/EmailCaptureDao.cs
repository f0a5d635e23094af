using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    /// <summary>
    /// Data Access Object for EmailCapture.
    /// </summary>
    public class EmailCaptureDao : ObjectDao<EmailCapture>, IEmailCaptureDao
    {
    }
}
