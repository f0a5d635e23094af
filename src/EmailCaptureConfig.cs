/*
 * Supplies email capture folder paths and worker limits. The mail folder is a relative path, while
 * the temp folder is resolved against the process's current directory each time it is read. The
 * worker counts are fetched from local app settings on every access.
 */
using System;
using System.IO;
using PELDEBEX.ServerCluster.Server.Config;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    [Serializable]
    public class EmailCaptureConfig : IEmailCaptureConfig
    {
        private readonly ILocalAppSettingsDao m_localAppSettingsDao;

        public EmailCaptureConfig(ILocalAppSettingsDao localAppSettingsDao)
        {
            m_localAppSettingsDao = localAppSettingsDao;
        }

        public string MailFolder => @"EmailCapture\Inbox\Original";
        public string TempFolder => Path.Combine(Environment.CurrentDirectory, @"EmailCapture\Inbox\Temp");
        public int MaxInboxWorker => m_localAppSettingsDao.MaxInboxEmailCaptureWorker;
        public int MaxOtherWorker => m_localAppSettingsDao.MaxOtherEmailCaptureWorker;
    }
}
