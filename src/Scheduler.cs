/*
 * Runs mail capture workers for IMAP and POP3 accounts and keeps only a bounded number of them
 * running at once. Each account becomes one worker configuration per IMAP folder, or one per POP3
 * account, and each worker goes into an inbox group or an other group. A background loop rotates
 * workers between each group's active and waiting queues once per interval. Stopped workers sit in
 * PendingStopList until their Stopped event decides whether they return to waiting. Queues,
 * Accounts and the limits are shared state guarded by syncRoot; UpdateAccounts and SwitchWorker
 * take no lock and are only called here with it held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.ServerCluster.Server.Config;
using PELDEBEX.Utils.Collection;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Mail;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    public class Scheduler : IScheduler, IBufferedEventTarget
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(Scheduler));
        private readonly IAccountService accountService;
        /// <summary>
        /// Pause between rotation passes, and also the back-off after a failed pass.
        /// </summary>
        private readonly TimeSpan loopInterval = TimeSpan.FromMinutes(2d);
        private readonly IEmailCaptureConfig emailCaptureConfig;
        private readonly IIdGenerator idGenerator;
        private readonly object syncRoot = new object();
        private readonly IMailWorkerFactory mailWorkerFactory;
        private bool paused;
        /// <summary>
        /// Defaults until SchedulerLoop overwrites both from configuration. Their sum is the total
        /// number of workers allowed to run across both groups.
        /// </summary>
        private int maxInboxWorker = 7;
        private int maxOtherWorker = 3;
        /// <summary>
        /// Inbox group's share of the total, recomputed by each UpdateAccounts. The other group
        /// gets the total minus this value.
        /// </summary>
        private int maxConcurrencyInboxWorker;
        private Thread loopThread;
        private readonly ILocalAppSettingsDao localAppSettingsDao;
        /// <summary>
        /// Workers asked to stop whose Stopped event has not fired yet. Those with
        /// AddToWatingListAfterStop set still count toward their group in priority and size
        /// calculations.
        /// </summary>
        private readonly IList<IMailWorker> pendingStopList = new List<IMailWorker>();
        private readonly IQueue<IMailWorker> inboxActiveList = new PriorityQueue<IMailWorker>(new MailWorkerComparer(false));
        /// <summary>
        /// SwitchWorker takes waiting workers from the head with Peek and Dequeue, so this comparer
        /// decides which waiting worker is started or swapped in first.
        /// </summary>
        private readonly IQueue<IMailWorker> inboxWaitingList = new PriorityQueue<IMailWorker>(new MailWorkerComparer(true));
        private readonly IQueue<IMailWorker> otherActiveList = new PriorityQueue<IMailWorker>(new MailWorkerComparer(false));
        private readonly IQueue<IMailWorker> otherWaitingList = new PriorityQueue<IMailWorker>(new MailWorkerComparer(true));

        internal Scheduler(
            IMailWorkerFactory mailWorkerFactory,
            IEmailCaptureConfig emailCaptureConfig,
            IAccountService accountService,
            ILocalAppSettingsDao localAppSettingsDao,
            IIdGenerator idGenerator)
        {
            this.mailWorkerFactory = mailWorkerFactory;
            this.emailCaptureConfig = emailCaptureConfig;
            this.accountService = accountService;
            this.localAppSettingsDao = localAppSettingsDao;
            this.idGenerator = idGenerator;
        }

        internal IList<IMailWorker> PendingStopList => this.pendingStopList;

        internal IQueue<IMailWorker> InboxActiveList => this.inboxActiveList;

        internal IQueue<IMailWorker> InboxWaitingList => this.inboxWaitingList;

        internal IQueue<IMailWorker> OtherActiveList => this.otherActiveList;

        internal IQueue<IMailWorker> OtherWaitingList => this.otherWaitingList;

        /// <summary>
        /// Maps each known address to the newest account timestamp seen. Null means accounts are
        /// not loaded, either before the first pass or after Pause, and the loop then reloads them.
        /// </summary>
        internal IDictionary<string, DateTime> Accounts { get; set; }

        public void Start()
        {
            // A background thread, so the loop does not keep the process alive.
            this.loopThread = new Thread(this.SchedulerLoop)
            {
                Name = l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(7918),
                IsBackground = true
            };
            this.loopThread.Start();
            Logger.LogDebug(l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(7984));
        }

        public void Stop()
        {
            this.Pause();
            if (this.loopThread != null && this.loopThread.IsAlive)
            {
                // Pause has already stopped the active workers and dropped Accounts. The loop
                // catches the abort, resets it and breaks, and Join waits for that exit.
                this.loopThread.Abort();
                this.loopThread.Join();
            }
        }

        /// <summary>
        /// Stops every active worker by rotating with a limit of 0, then retires every worker as
        /// UpdateAccounts retires those of removed addresses: waiting workers are dropped and
        /// stopping ones do not return to a waiting queue. Then it drops Accounts. After Resume,
        /// the loop reloads all accounts and creates workers from scratch.
        /// </summary>
        public void Pause()
        {
            using (TimedLock.Lock(this.syncRoot))
            {
                this.paused = true;
                if (this.Accounts != null)
                {
                    this.SwitchWorker(this.InboxActiveList, this.InboxWaitingList, 0);
                    this.SwitchWorker(this.OtherActiveList, this.OtherWaitingList, 0);
                    // Copied to a list because CancelRestart removes these keys from Accounts
                    // while it walks them.
                    IList<string> pausedAddresses = this.Accounts.Keys.ToList();
                    this.RemoveWorkers(pausedAddresses, this.InboxWaitingList, false);
                    this.RemoveWorkers(pausedAddresses, this.OtherWaitingList, false);
                    this.CancelRestart(pausedAddresses, this.PendingStopList);
                    this.Accounts = null;
                }
            }
        }

        public void Resume()
        {
            using (TimedLock.Lock(this.syncRoot))
            {
                // Only the flag is cleared. Accounts stays null, so the next loop pass reloads
                // every account and builds new workers.
                this.paused = false;
            }
        }

        /// <summary>
        /// Diffs the given accounts against Accounts and replaces the workers of changed addresses.
        /// For example, with Accounts {a:10, b:10} and input {a:12, c}, removed becomes [b, a] and
        /// changed becomes [a, c]. The workers of a and b are retired, then new workers for a and c
        /// are queued. The call does nothing while paused or before accounts are loaded. The paused
        /// check comes before the null check, so a null list is accepted silently while paused.
        /// </summary>
        internal void UpdateAccounts(
            IList<EmailAccount> accounts)
        {
            if (this.paused)
            {
                return;
            }

            if (accounts == null)
            {
                throw new ArgumentNullException(l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(8066));
            }

            // Returns here when Run is called before the loop has created Accounts, or after
            // Pause.
            if (this.Accounts == null)
            {
                return;
            }

            IList<EmailAccount> changedAccounts = new List<EmailAccount>();
            // Known addresses that are missing from the input, matched with
            // StringUtils.EqualsInvariant.
            IList<string> removedAddresses = this.Accounts.Keys
                .Where(address => accounts.All(account => !StringUtils.EqualsInvariant(account.EmailAddress, address)))
                .ToList();
            foreach (EmailAccount emailAccount in accounts)
            {
                if (this.Accounts.TryGetValue(emailAccount.EmailAddress, out DateTime knownTimestamp))
                {
                    if (emailAccount.Timestamp > knownTimestamp)
                    {
                        changedAccounts.Add(emailAccount);
                        // A newer timestamp counts as both a removal and an addition, so the old
                        // workers are retired and rebuilt from the new settings. An equal or older
                        // timestamp leaves the account untouched.
                        removedAddresses.Add(emailAccount.EmailAddress);
                    }
                }
                else
                {
                    changedAccounts.Add(emailAccount);
                }
            }

            // Active workers of both groups go to PendingStopList with restart off. Inbox waiting
            // workers are simply dropped. The other waiting queue is passed true, so its workers
            // are also put on the pending list and asked to stop.
            this.RemoveWorkers(removedAddresses, this.InboxActiveList, true);
            this.RemoveWorkers(removedAddresses, this.InboxWaitingList, false);
            this.RemoveWorkers(removedAddresses, this.OtherActiveList, true);
            this.RemoveWorkers(removedAddresses, this.OtherWaitingList, true);
            // CancelRestart also deletes these addresses from Accounts. Changed addresses are
            // written back by the loops below.
            this.CancelRestart(removedAddresses, this.PendingStopList);

            MailWorkerConfigList configList = this.CreateWorkerConfigList(changedAccounts);
            foreach (MailWorkerConfig inboxConfig in configList.InboxList)
            {
                // Every folder config of one IMAP account writes the same address and timestamp,
                // so the key is simply overwritten.
                this.Accounts[inboxConfig.EmailAddress] = inboxConfig.Timestamp;
                IMailWorker inboxWorker = this.mailWorkerFactory.Create(this.idGenerator.GetId(), inboxConfig);
                // Each new worker gets the current group average. Because it is enqueued before
                // the next one is priced, it joins the next average. For example, with existing
                // priorities 4 and 6, the first new worker gets 5 and the second gets (4+6+5)/3 =
                // 5.
                inboxWorker.Priority = this.GetNewWorkerPriority(
                    this.InboxActiveList,
                    this.InboxWaitingList,
                    this.PendingStopList);
                this.InboxWaitingList.Enqueue(inboxWorker);
            }

            foreach (MailWorkerConfig otherConfig in configList.OtherList)
            {
                this.Accounts[otherConfig.EmailAddress] = otherConfig.Timestamp;
                IMailWorker otherWorker = this.mailWorkerFactory.Create(this.idGenerator.GetId(), otherConfig);
                otherWorker.Priority = this.GetNewWorkerPriority(
                    this.OtherActiveList,
                    this.OtherWaitingList,
                    this.PendingStopList);
                this.OtherWaitingList.Enqueue(otherWorker);
            }

            // Pending workers count only if they will return to waiting, so retired workers do not
            // inflate the group size.
            int inboxWorkerCount = this.InboxActiveList.Count + this.InboxWaitingList.Count
                + this.PendingStopList.Count(pending => pending.IsInbox && pending.AddToWatingListAfterStop);

            int otherWorkerCount = this.OtherActiveList.Count + this.OtherWaitingList.Count
                + this.PendingStopList.Count(pending => !pending.IsInbox && pending.AddToWatingListAfterStop);

            this.maxConcurrencyInboxWorker = this.GetMaxConcurrencyInboxWorker(inboxWorkerCount, otherWorkerCount);
        }

        /// <summary>
        /// Integer average of the priorities in a group. A null list counts as empty, and pending
        /// workers count only if they will return. For example, active {3,5}, waiting {4} and
        /// pending {7 returning, 9 not} give (3+5+4+7)/4 = 19/4 = 4, truncated.
        /// </summary>
        internal int GetNewWorkerPriority(
            IQueue<IMailWorker> activeList,
            IQueue<IMailWorker> waitingList,
            IList<IMailWorker> pendingStopList)
        {
            int totalWorkerPriority = (activeList != null ? activeList.Sum(worker => worker.Priority) : 0)
                + (waitingList != null ? waitingList.Sum(worker => worker.Priority) : 0)
                + (pendingStopList != null
                    ? pendingStopList.Where(worker => worker.AddToWatingListAfterStop).Sum(worker => worker.Priority)
                    : 0);

            int workerCount = (activeList != null ? activeList.Count : 0)
                + (waitingList != null ? waitingList.Count : 0)
                + (pendingStopList != null ? pendingStopList.Count(worker => worker.AddToWatingListAfterStop) : 0);

            if (workerCount == 0)
            {
                // An empty group yields 0, which also avoids dividing by zero.
                return 0;
            }

            return totalWorkerPriority / workerCount;
        }

        /// <summary>
        /// Clears the restart flag of matching pending workers, so OnWorkerStopped drops them
        /// instead of re-queuing them, and removes each address from Accounts. Accounts must be
        /// non-null; both callers check this first.
        /// </summary>
        private void CancelRestart(
            IEnumerable<string> emailAddresses,
            IList<IMailWorker> workers)
        {
            foreach (string emailAddress in emailAddresses)
            {
                foreach (IMailWorker pendingWorker in workers
                    .Where(worker => StringUtils.EqualsInvariant(worker.EmailAddress, emailAddress)
                        && worker.AddToWatingListAfterStop)
                    .ToList())
                {
                    pendingWorker.AddToWatingListAfterStop = false;
                }

                this.Accounts.Remove(emailAddress);
            }
        }

        /// <summary>
        /// Takes every worker of the given addresses out of the queue. With stopWorkers set, each
        /// one is also put on PendingStopList with restart off and told to stop. It joins the list
        /// before Stop, as in SwitchWorker. The matches are copied to a list so the queue can be
        /// changed during the loop.
        /// </summary>
        private void RemoveWorkers(
            IEnumerable<string> emailAddresses,
            IQueue<IMailWorker> queue,
            bool stopWorkers)
        {
            foreach (string emailAddress in emailAddresses)
            {
                foreach (IMailWorker worker in queue
                    .Where(candidate => StringUtils.EqualsInvariant(candidate.EmailAddress, emailAddress))
                    .ToList())
                {
                    queue.Remove(worker);
                    if (stopWorkers)
                    {
                        this.PendingStopList.Add(worker);
                        worker.AddToWatingListAfterStop = false;
                        worker.Stopped += this.OnWorkerStopped;
                        worker.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Splits the total slots between the groups. With limits 7 and 3 (total 10): inbox 4 and
        /// other 5 fit, giving 4. Inbox 8 and other 3 give 8, since ceil(3/5)+8 = 9 ≤ 10. Inbox 12
        /// and other 2 give 10-1 = 9. Inbox 12 and other 20 give 7, because 20/5 = 4 is not below
        /// 3. Inbox 5 and other 20 give 5.
        /// </summary>
        internal int GetMaxConcurrencyInboxWorker(int inboxCount, int otherCount)
        {
            if (inboxCount + otherCount <= this.maxInboxWorker + this.maxOtherWorker)
            {
                return inboxCount;
            }

            if (inboxCount > this.maxInboxWorker)
            {
                // (otherCount + 4) / 5 is otherCount/5 rounded up, so the other group keeps one
                // slot per five of its workers.
                if (((otherCount + 4) / 5) + inboxCount > this.maxInboxWorker + this.maxOtherWorker)
                {
                    if (otherCount / 5 < this.maxOtherWorker)
                    {
                        return (this.maxInboxWorker + this.maxOtherWorker) - ((otherCount + 4) / 5);
                    }
                    return this.maxInboxWorker;
                }
                return inboxCount;
            }

            return inboxCount;
        }

        /// <summary>
        /// An IMAP account yields one config per folder. The incoming folder with a fixed path,
        /// compared case-insensitively, goes to the inbox list and every other folder goes to the
        /// other list. A POP3 account yields a single inbox config. Any other protocol yields
        /// nothing.
        /// </summary>
        private MailWorkerConfigList CreateWorkerConfigList(
            IEnumerable<EmailAccount> accounts)
        {
            MailWorkerConfigList configList = new MailWorkerConfigList();
            foreach (EmailAccount account in accounts)
            {
                MailWorkerConfig accountConfig = this.CreateWorkerConfig(account);
                if (accountConfig.Protocol == MailProtocol.IMAP)
                {
                    foreach (IMailFolder folder in accountConfig.Folders)
                    {
                        // Each folder gets its own copy so that replacing Folders below does not
                        // touch the account-level config or its siblings.
                        MailWorkerConfig folderConfig = accountConfig.Clone();
                        folderConfig.Folders = new List<IMailFolder> { folder };
                        if (folder.Direction == EmailDirection.Incoming && string.Compare(folder.Path, l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(4932), StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            configList.InboxList.Add(folderConfig);
                        }
                        else
                        {
                            configList.OtherList.Add(folderConfig);
                        }
                    }
                }
                else if (accountConfig.Protocol == MailProtocol.POP3)
                {
                    configList.InboxList.Add(accountConfig);
                }
            }

            return configList;
        }

        private MailWorkerConfig CreateWorkerConfig(EmailAccount account)
        {
            MailWorkerConfig config = new MailWorkerConfig
            {
                Protocol = account.IncomingServer.Protocol,
                Delete = account.DeleteEmail,
                DeleteAfter = account.DeleteAfter,
                EmailAddress = account.EmailAddress,
                MailSaveFolder = this.emailCaptureConfig.MailFolder,
                TempFolder = this.emailCaptureConfig.TempFolder,
                NewMailPollInterval = TimeSpan.FromSeconds(account.CheckIntervalBySeconds > 0 ? account.CheckIntervalBySeconds : 180d),
                Password = account.Password,
                ServerName = account.IncomingServer.Name,
                ServerPort = account.IncomingServer.Port,
                Timestamp = account.Timestamp,
                StartDownloadDate = account.StartDownloadDate,
                Username = account.Username,
                UserId = account.OwnerId
            };
            // Only the three listed modes are copied. Any other value leaves SslMode at the
            // config's default.
            if (account.IncomingServer.SslMode == SslStartupMode.None)
            {
                config.SslMode = SslStartupMode.None;
            }
            else if (account.IncomingServer.SslMode == SslStartupMode.ExplicitSsl)
            {
                config.SslMode = SslStartupMode.ExplicitSsl;
            }
            else if (account.IncomingServer.SslMode == SslStartupMode.ImplicitSsl)
            {
                config.SslMode = SslStartupMode.ImplicitSsl;
            }

            if (account.IncomingServer.Protocol == MailProtocol.IMAP)
            {
                List<IMailFolder> folders = new List<IMailFolder>();
                // Incoming folders come first, then outgoing ones, each tagged with its direction.
                // CreateWorkerConfigList uses that direction when it sorts folders into groups.
                foreach (ImapFolder incomingFolder in account.IncomingFolders)
                {
                    folders.Add(new MailFolder { Path = incomingFolder.Path, Direction = EmailDirection.Incoming });
                }

                foreach (ImapFolder outgoingFolder in account.OutgoingFolders)
                {
                    folders.Add(new MailFolder { Path = outgoingFolder.Path, Direction = EmailDirection.Outgoing });
                }

                config.Folders = folders;
                config.IdleMode = IdleMode.Push;
            }
            else if (account.IncomingServer.Protocol == MailProtocol.POP3)
            {
                // POP3 has no folders, so a single incoming folder with a fixed path stands for
                // the mailbox. Headers are fetched 30 per batch and new mail is polled for instead
                // of pushed.
                config.Folders = new List<IMailFolder>
                {
                    new MailFolder
                    {
                        Path = l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(8086),
                        Direction = EmailDirection.Incoming
                    }
                };
                config.NumberOfHeadersPerBatch = 30;
                config.IdleMode = IdleMode.Poll;
            }

            return config;
        }

        /// <summary>
        /// Rotates workers between an active and a waiting queue. First it starts waiting workers
        /// until active plus started reach maxConcurrencyWorker. Then it goes through every active
        /// worker once. Each one is swapped out for the head of the waiting queue, kept with its
        /// priority raised by one, or stopped if the active queue is over the limit. A limit of 0
        /// stops every active worker and starts none, which is how Pause empties the active queues.
        /// </summary>
        internal void SwitchWorker(
            IQueue<IMailWorker> activeList,
            IQueue<IMailWorker> waitingList,
            int maxConcurrencyWorker)
        {
            IList<IMailWorker> startedWorkers = new List<IMailWorker>();
            IList<IMailWorker> keptWorkers = new List<IMailWorker>();
            // Fills free slots first. For example, with a limit of 3, one active worker and four
            // waiting, two are started. Started workers stay out of activeList until the end, so
            // the loop below never rotates them out in the same pass.
            while (activeList.Count + startedWorkers.Count < maxConcurrencyWorker && waitingList.Count > 0)
            {
                IMailWorker waitingWorker = waitingList.Dequeue();
                startedWorkers.Add(waitingWorker);
                waitingWorker.Start();
            }

            while (activeList.Count > 0)
            {
                IMailWorker activeWorker = activeList.Dequeue();
                int activePriority = activeWorker.Priority;
                // activeList.Count is the number of workers still left to visit after this
                // dequeue. With a limit of 3, five active workers and none waiting, the first two
                // dequeued are stopped and the last three are kept.
                if (activeList.Count < maxConcurrencyWorker)
                {
                    if (waitingList.Count > 0)
                    {
                        IMailWorker nextWorker = waitingList.Peek();
                        int nextPriority = nextWorker.Priority;
                        // A waiting head at most one above the active worker's priority replaces
                        // it. For example, active 5 against head 6 swaps, while head 7 keeps the
                        // active worker and raises it to 6.
                        if (activePriority + 1 >= nextPriority)
                        {
                            nextWorker = waitingList.Dequeue();
                            // A stopped worker stays in PendingStopList until its Stopped event
                            // fires. OnWorkerStopped then decides whether it returns to the
                            // waiting queue. It is added before Stop, so a worker that stops
                            // synchronously is still taken out again.
                            this.PendingStopList.Add(activeWorker);
                            activeWorker.Stopped += this.OnWorkerStopped;
                            activeWorker.Stop();
                            startedWorkers.Add(nextWorker);
                            nextWorker.Start();
                            continue;
                        }
                    }

                    activeWorker.Priority = activePriority + 1;
                    keptWorkers.Add(activeWorker);
                }
                else
                {
                    this.PendingStopList.Add(activeWorker);
                    activeWorker.Stopped += this.OnWorkerStopped;
                    activeWorker.Stop();
                }
            }

            // Kept workers go back first, then the newly started ones, so each queue ends the pass
            // with both sets.
            foreach (IMailWorker keptWorker in keptWorkers)
            {
                activeList.Enqueue(keptWorker);
            }

            foreach (IMailWorker startedWorker in startedWorkers)
            {
                activeList.Enqueue(startedWorker);
            }
        }

        /// <summary>
        /// Runs on whatever thread raises Stopped and takes syncRoot itself. Unsubscribing here
        /// means a later stop subscribes the handler only once. A worker that returns to waiting
        /// gains one priority, so one stopped at 6 comes back at 7 in its own group's queue.
        /// </summary>
        private void OnWorkerStopped(object sender, EventArgs args)
        {
            using (TimedLock.Lock(this.syncRoot))
            {
                IMailWorker worker = (IMailWorker)sender;
                this.PendingStopList.Remove(worker);
                worker.Stopped -= this.OnWorkerStopped;
                IQueue<IMailWorker> waitingList = worker.IsInbox
                    ? this.InboxWaitingList
                    : this.OtherWaitingList;
                if (worker.AddToWatingListAfterStop)
                {
                    worker.Priority++;
                    waitingList.Enqueue(worker);
                }
            }
        }

        /// <summary>
        /// Reads the worker limits once, then every loopInterval it loads accounts if needed and
        /// rotates both groups. While downloading is disabled or the scheduler is paused, it checks
        /// again every second instead, letting go of syncRoot while it waits. Each pass holds
        /// syncRoot for the whole rotation. An abort is reset and ends the loop. Any other error is
        /// logged and the loop waits one interval before trying again.
        /// </summary>
        private void SchedulerLoop()
        {
            try
            {
                // The limits are read once per thread start, so later configuration changes take
                // effect only after a restart.
                this.maxInboxWorker = this.emailCaptureConfig.MaxInboxWorker;
                this.maxOtherWorker = this.emailCaptureConfig.MaxOtherWorker;
                while (true)
                {
                    try
                    {
                        using (TimedLock.Lock(this.syncRoot))
                        {
                            Logger.LogDebug(l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(8096), this.localAppSettingsDao.DownloadEmailFromServer);
                            if (!this.localAppSettingsDao.DownloadEmailFromServer || this.paused)
                            {
                                Logger.LogDebug(l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(8200));
                                Monitor.Wait(this.syncRoot, TimeSpan.FromSeconds(1d));
                                continue;
                            }

                            if (this.Accounts == null)
                            {
                                // Created before UpdateAccounts, which returns early while
                                // Accounts is null. Addresses become case-insensitive keys.
                                this.Accounts = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
                                IList<EmailAccount> accounts =
                                    this.accountService.LoadAllImapAndPopAccounts();
                                this.UpdateAccounts(accounts);
                            }

                            this.SwitchWorker(this.InboxActiveList, this.InboxWaitingList, this.maxConcurrencyInboxWorker);
                            // The other group gets what the inbox share leaves. With limits 7 and
                            // 3 and an inbox share of 9, it gets 1.
                            this.SwitchWorker(
                                this.OtherActiveList,
                                this.OtherWaitingList,
                                (this.maxInboxWorker + this.maxOtherWorker)
                                - this.maxConcurrencyInboxWorker);
                        }

                        // Sleeping outside the lock lets Pause, Resume, Run and worker Stopped
                        // events get in between passes.
                        Thread.Sleep(this.loopInterval);
                    }
                    catch (ThreadAbortException abortException)
                    {
                        Thread.ResetAbort();
                        Logger.LogError(abortException, l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(8242));
                        break;
                    }
                    catch (Exception exception)
                    {
                        Logger.LogError(exception, l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(8338));
                        Thread.Sleep(this.loopInterval);
                    }
                }
            }
            catch (Exception fatalException)
            {
                Logger.LogError(fatalException, l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(8338));
            }
        }

        /// <summary>
        /// Loads accounts before taking syncRoot, so the lock is held only for the diff. The call
        /// has no effect until the loop has loaded accounts, or while the scheduler is paused.
        /// </summary>
        public void Run()
        {
            IList<EmailAccount> accounts =
                this.accountService.LoadAllImapAndPopAccounts();
            using (TimedLock.Lock(this.syncRoot))
            {
                this.UpdateAccounts(accounts);
            }
        }
    }
}
