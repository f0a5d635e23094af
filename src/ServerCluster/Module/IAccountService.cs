/*
 * The account source that Program hands to the Scheduler.
 */
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Module
{
    public interface IAccountService
    {
        IList<EmailAccount> LoadAllImapAndPopAccounts();
    }
}
