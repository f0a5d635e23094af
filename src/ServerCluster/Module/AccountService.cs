/*
 * Loads from the database every account whose incoming protocol is IMAP or POP3.
 */
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.ServerCluster.Module
{
    /// <summary>
    /// Reads the e-mail accounts from the database.
    /// </summary>
    public class AccountService : IAccountService
    {
        /// <summary>
        /// The DAO opens a session for each read, so one instance serves every call.
        /// </summary>
        private readonly ObjectDao<EmailAccount> m_emailAccountDao = new ObjectDao<EmailAccount>();

        public IList<EmailAccount> LoadAllImapAndPopAccounts()
        {
            // The filter runs in the database, and ToList reads every row before the session
            // closes.
            return m_emailAccountDao.GetQuery()
                .Where(a => a.IncomingServer.Protocol == MailProtocol.IMAP
                    || a.IncomingServer.Protocol == MailProtocol.POP3)
                .ToList();
        }
    }
}
