/*
 * Saves a mail message as an .eml file named by a fresh id from the injected IGuid, writing it
 * into the temporary folder first and then moving it into the destination folder. The returned
 * list holds the destination path on success, or is empty when the message's own Save reports
 * failure.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Mail;

// ReSharper disable once CheckNamespace
namespace PELDEBEX.ServerCluster.Email.Capture
{
    public class BaseSaveProvider : ISaveProvider
    {
        private static readonly ILogger m_logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        private readonly IGuid m_guid;

        #region Public Methods

        internal BaseSaveProvider(IGuid guid)
        {
            m_guid = guid;
        }

        #endregion

        public IList<string> Save(IMailMessage mailMessage, string tempFolder, string destFolder)
        {
            // Both paths use this one name, so the moved file keeps the name it was written under.
            var f = $"{m_guid.NewGuid()}.eml";

            Disk.SafeCreateDirectory(tempFolder);
            Disk.SafeCreateDirectory(destFolder);

            var tempFile = Path.Combine(tempFolder, f);
            var destFile = Path.Combine(destFolder, f);
            if (mailMessage.Save(tempFile))
            {
                File.Move(tempFile, destFile);
                return new List<string>() { destFile };
            }

            m_logger.LogError("Cannot save email: " + mailMessage.Subject + "! Exception.");
            return new List<string>();
        }
    }
}
