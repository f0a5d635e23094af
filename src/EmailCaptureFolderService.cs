using System.Linq;
using PELDEBEX.ServerCluster.Email.Capture.Interface;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    public class EmailCaptureFolderService : IEmailCaptureFolderService
    {
        private readonly IEmailCaptureFolderDao m_emailCaptureFolderDao;

        public EmailCaptureFolderService(IEmailCaptureFolderDao emailCaptureFolderDao)
        {
            m_emailCaptureFolderDao = emailCaptureFolderDao;
        }

        /// <summary>
        /// The capture folder of that address and folder path, or null when there is none.
        /// </summary>
        public EmailCaptureFolder Get(string emailAddress, string folder)
        {
            return m_emailCaptureFolderDao.GetQuery()
                .FirstOrDefault(f => f.EmailAddress == emailAddress && f.FolderPath == folder);
        }
    }
}
