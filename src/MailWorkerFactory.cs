/*
 * Builds a configured mail worker for the protocol in a config: IMAP gets an ImapWorker on a
 * MailBeeImap client, and POP3 gets a Pop3Worker on a MailBeePop3 client. Every worker it creates
 * shares the uid provider given to the constructor. Header and save providers are made fresh on
 * each call.
 */
using System;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.Utils.Mail;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    public class MailWorkerFactory : IMailWorkerFactory
    {
        private readonly IUidProvider _uidProvider;

        public MailWorkerFactory(IUidProvider uidProvider)
        {
            _uidProvider = uidProvider;
        }

        public IMailWorker Create(int id, MailWorkerConfig mailWorkerConfig)
        {
            if (mailWorkerConfig == null)
            {
                throw new ArgumentNullException("mailWorkerConfig");
            }
            var protocol = mailWorkerConfig.Protocol;
            IMailWorker worker = null;

            HeaderProvider headerProvider = new HeaderProvider();
            ISaveProvider saveProvider = new BaseSaveProvider(new PELDEBEX.Utils.Common.GuidProvider());

            if (protocol == MailProtocol.IMAP)
            {
                var imap = new MailBeeImap();
                imap.New();
                worker = new ImapWorker(id, imap, _uidProvider, headerProvider, saveProvider);
            }
            if (protocol == MailProtocol.POP3)
            {
                var pop3 = new MailBeePop3();
                pop3.New();
                worker = new Pop3Worker(id, pop3, _uidProvider, headerProvider, saveProvider);
            }

            // Any other protocol leaves worker null, and the null is returned without being
            // configured, so callers must check it.
            if (worker != null)
            {
                worker.Config(mailWorkerConfig);
            }

            return worker;
        }
    }
}
