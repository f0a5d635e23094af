/*
 * Builds the internal headers attached to captured email: the account it was downloaded from, its
 * direction, and optionally the capturing user's id. Both public overloads pass their values to
 * the private one, and the two-argument form passes Guid.Empty so that no user header is added.
 */
using System;
using System.Collections.Generic;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Mail;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    public class HeaderProvider : IHeaderProvider
    {
        #region Public Methods

        /// <summary>
        /// A null folder is treated as Incoming. The user-id header is added only when config.UserId
        /// is not Guid.Empty.
        /// </summary>
        public IDictionary<string, string> AddHeaders(MailWorkerConfig config, IMailFolder folder)
        {
            var downloadFromEmailAccount = config.EmailAddress;
            // For example, a config paired with a null folder produces direction Incoming.
            var emailDir = folder?.Direction ?? EmailDirection.Incoming;
            return AddHeaders(downloadFromEmailAccount, emailDir, config.UserId);
        }

        public IDictionary<string, string> AddHeaders(string downloadFromEmailAccount,
            EmailDirection emailDirection)
        {
            return AddHeaders(downloadFromEmailAccount, emailDirection, Guid.Empty);
        }

        #endregion // Public Methods

        #region Private Methods

        private IDictionary<string, string> AddHeaders(string downloadFromEmailAccount,
            EmailDirection emailDirection, Guid userId)
        {
            // A new dictionary is created on each call, so callers get their own instance.
            IDictionary<string, string> addHeaders = new Dictionary<string, string>();
            addHeaders.Add(
                InternalEmailHeaderType.GetHeaderName(EmailHeaderType.DownloadFromEmailAccount),
                downloadFromEmailAccount);
            addHeaders.Add(InternalEmailHeaderType.GetHeaderName(EmailHeaderType.EmailDirection),
                emailDirection.ToString());
            if (userId != Guid.Empty)
            {
                addHeaders.Add(
                    InternalEmailHeaderType.GetHeaderName(EmailHeaderType.EmailCaptureUserId),
                    userId.ToString());
            }
            return addHeaders;
        }

        #endregion // Private Methods
    }
}
