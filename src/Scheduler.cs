namespace PELDEBEX.ServerCluster.Email.Capture
{
    public class Scheduler : IScheduler, PELDEBEX.Utils.Common.IBufferedEventTarget
    {
        private static readonly Microsoft.Extensions.Logging.ILogger Logger = PELDEBEX.Utils.Common.AppLogger.CreateLogger(typeof(Scheduler));
        private readonly PELDEBEX.ServerCluster.Module.IAccountService accountService;
        private readonly System.TimeSpan loopInterval = System.TimeSpan.FromMinutes(2d);
        private readonly IEmailCaptureConfig emailCaptureConfig;
        private readonly IIdGenerator idGenerator;
        private readonly object syncRoot = new object();
        private readonly IMailWorkerFactory mailWorkerFactory;
        private bool paused;
        private int maxInboxWorker = 7;
        private int maxOtherWorker = 3;
        private int maxConcurrencyInboxWorker;
        private System.Threading.Thread workerThread;
        private readonly PELDEBEX.ServerCluster.Server.Config.ILocalAppSettingsDao localAppSettingsDao;
        private readonly System.Collections.Generic.IList<IMailWorker> pendingStopList = new System.Collections.Generic.List<IMailWorker>();
        private readonly PELDEBEX.Utils.Collection.IQueue<IMailWorker> inboxActiveList = new PELDEBEX.Utils.Collection.PriorityQueue<IMailWorker>(new MailWorkerComparer(false));
        private readonly PELDEBEX.Utils.Collection.IQueue<IMailWorker> inboxWaitingList = new PELDEBEX.Utils.Collection.PriorityQueue<IMailWorker>(new MailWorkerComparer(true));
        private readonly PELDEBEX.Utils.Collection.IQueue<IMailWorker> otherActiveList = new PELDEBEX.Utils.Collection.PriorityQueue<IMailWorker>(new MailWorkerComparer(false));
        private readonly PELDEBEX.Utils.Collection.IQueue<IMailWorker> otherWaitingList = new PELDEBEX.Utils.Collection.PriorityQueue<IMailWorker>(new MailWorkerComparer(true));

        internal Scheduler(
            IMailWorkerFactory mailWorkerFactory,
            IEmailCaptureConfig emailCaptureConfig,
            PELDEBEX.ServerCluster.Module.IAccountService accountService,
            PELDEBEX.ServerCluster.Server.Config.ILocalAppSettingsDao localAppSettingsDao,
            IIdGenerator idGenerator)
        {
            this.mailWorkerFactory = mailWorkerFactory;
            this.emailCaptureConfig = emailCaptureConfig;
            this.accountService = accountService;
            this.localAppSettingsDao = localAppSettingsDao;
            this.idGenerator = idGenerator;
        }

        internal System.Collections.Generic.IList<IMailWorker> PendingStopList => this.pendingStopList;

        internal PELDEBEX.Utils.Collection.IQueue<IMailWorker> InboxActiveList => this.inboxActiveList;

        internal PELDEBEX.Utils.Collection.IQueue<IMailWorker> InboxWaitingList => this.inboxWaitingList;

        internal PELDEBEX.Utils.Collection.IQueue<IMailWorker> OtherActiveList => this.otherActiveList;

        internal PELDEBEX.Utils.Collection.IQueue<IMailWorker> OtherWaitingList => this.otherWaitingList;

        private System.Collections.Generic.IDictionary<string, System.DateTime> accounts;

        internal System.Collections.Generic.IDictionary<string, System.DateTime> Accounts
        {
            get
            {
                return this.accounts;
            }
            set
            {
                this.accounts = value;
            }
        }

        public void Start()
        {
            this.workerThread = new System.Threading.Thread(this.SchedulerLoop)
            {
                Name = l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(7918),
                IsBackground = true
            };
            this.workerThread.Start();
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(Scheduler.Logger, l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(7984));
        }

        /// <summary>
        /// Pause runs first so that all workers are stopped under the lock before the loop thread
        /// is aborted.
        /// </summary>
        public void Stop()
        {
            this.Pause();
            if (this.workerThread != null && this.workerThread.IsAlive)
            {
                this.workerThread.Abort();
                this.workerThread.Join();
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
            using (PELDEBEX.Utils.Common.TimedLock pauseLock = PELDEBEX.Utils.Common.TimedLock.Lock(this.syncRoot))
            {
                this.paused = true;
                if (this.Accounts != null)
                {
                    this.SwitchWorker(this.InboxActiveList, this.InboxWaitingList, 0);
                    this.SwitchWorker(this.OtherActiveList, this.OtherWaitingList, 0);
                    System.Collections.Generic.IList<string> pausedAddresses = System.Linq.Enumerable.ToList(this.Accounts.Keys);
                    this.RemoveWorkers(pausedAddresses, this.InboxWaitingList, false);
                    this.RemoveWorkers(pausedAddresses, this.OtherWaitingList, false);
                    this.CancelRestart(pausedAddresses, this.PendingStopList);
                    this.Accounts = null;
                }
            }
        }

        public void Resume()
        {
            using (PELDEBEX.Utils.Common.TimedLock resumeLock = PELDEBEX.Utils.Common.TimedLock.Lock(this.syncRoot))
            {
                this.paused = false;
            }
        }

        /// <summary>
        /// Compares the loaded accounts with the known address-to-timestamp map and rebuilds
        /// workers only for accounts that are new, changed or removed. An account with a newer
        /// timestamp counts as both removed and changed, so its old workers are stopped and new
        /// ones are created. This does nothing while paused or before the scheduler loop has
        /// created Accounts.
        /// </summary>
        internal void UpdateAccounts(
            System.Collections.Generic.IList<PELDEBEX.ServerCluster.Module.EmailAccount> accounts)
        {
            if (this.paused)
            {
                return;
            }

            if (accounts == null)
            {
                throw new System.ArgumentNullException(l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(8066));
            }

            // Accounts is null until the scheduler loop first loads the accounts, and Pause resets
            // it to null. The full load that follows picks up any change skipped here.
            if (this.Accounts == null)
            {
                return;
            }

            System.Collections.Generic.IList<PELDEBEX.ServerCluster.Module.EmailAccount> changedAccounts;
            {
                changedAccounts = new System.Collections.Generic.List<PELDEBEX.ServerCluster.Module.EmailAccount>();
                System.Collections.Generic.IList<string> removedAddresses;
                {
                    removedAddresses = System.Linq.Enumerable.ToList(
                        System.Linq.Enumerable.Where(
                            this.Accounts.Keys,
                            (string address) => System.Linq.Enumerable.All(
                                accounts,
                                delegate (PELDEBEX.ServerCluster.Module.EmailAccount account)
                                {
                                    return !PELDEBEX.Utils.Common.StringUtils.EqualsInvariant(
                                        account.EmailAddress,
                                        address);
                                })));
                    foreach (PELDEBEX.ServerCluster.Module.EmailAccount emailAccount in accounts)
                    {
                        if (this.Accounts.TryGetValue(emailAccount.EmailAddress, out System.DateTime knownTimestamp))
                        {
                            if (emailAccount.Timestamp > knownTimestamp)
                            {
                                changedAccounts.Add(emailAccount);
                                removedAddresses.Add(emailAccount.EmailAddress);
                            }
                        }
                        else
                        {
                            changedAccounts.Add(emailAccount);
                        }
                    }
                }
                this.RemoveWorkers(removedAddresses, this.InboxActiveList, true);
                // Workers in the inbox waiting queue are not running, so they are only dropped.
                // The other waiting queue is passed true and is stopped as well.
                this.RemoveWorkers(removedAddresses, this.InboxWaitingList, false);
                this.RemoveWorkers(removedAddresses, this.OtherActiveList, true);
                this.RemoveWorkers(removedAddresses, this.OtherWaitingList, true);
                // Workers of removed addresses that are still stopping must not return to a
                // waiting queue after their Stopped event. Their timestamps are also dropped here,
                // before new entries are added below.
                this.CancelRestart(removedAddresses, this.PendingStopList);
            }

            MailWorkerConfigList configList;
            {
                configList = this.CreateWorkerConfigList(changedAccounts);
                foreach (MailWorkerConfig inboxConfig in configList.InboxList)
                {
                    this.Accounts[inboxConfig.EmailAddress] = inboxConfig.Timestamp;
                    IMailWorker inboxWorker;
                    {
                        inboxWorker = this.mailWorkerFactory.Create(this.idGenerator.GetId(), inboxConfig);
                        inboxWorker.Priority = this.GetNewWorkerPriority(
                            this.InboxActiveList,
                            this.InboxWaitingList,
                            this.PendingStopList);
                        this.InboxWaitingList.Enqueue(inboxWorker);
                    }
                }

                foreach (MailWorkerConfig otherConfig in configList.OtherList)
                {
                    this.Accounts[otherConfig.EmailAddress] = otherConfig.Timestamp;
                    IMailWorker otherWorker;
                    {
                        otherWorker = this.mailWorkerFactory.Create(this.idGenerator.GetId(), otherConfig);
                        otherWorker.Priority = this.GetNewWorkerPriority(
                            this.OtherActiveList,
                            this.OtherWaitingList,
                            this.PendingStopList);
                        this.OtherWaitingList.Enqueue(otherWorker);
                    }
                }
            }

            // This counts every worker that will be in the rotation, including pending stops that
            // will come back. The concurrency split depends on these totals.
            int InboxWatingWorkers;
            {
                InboxWatingWorkers = this.InboxActiveList.Count + this.InboxWaitingList.Count
                    + System.Linq.Enumerable.Count(
                        this.PendingStopList,
                        delegate (IMailWorker pending)
                        {
                            return pending.IsInbox && pending.AddToWatingListAfterStop;
                        });
            }

            int OtherWatingWorkers;
            {
                OtherWatingWorkers = this.OtherActiveList.Count + this.OtherWaitingList.Count
                    + System.Linq.Enumerable.Count(
                        this.PendingStopList,
                        delegate (IMailWorker pending)
                        {
                            return !pending.IsInbox && pending.AddToWatingListAfterStop;
                        });
            }

            this.maxConcurrencyInboxWorker = this.GetMaxConcurrencyInboxWorker(InboxWatingWorkers, OtherWatingWorkers);
        }

        /// <summary>
        /// A new worker gets the average priority of the workers already in that group. This
        /// includes stopped workers that will return to the waiting queue. It therefore neither
        /// jumps ahead of nor falls behind the existing rotation. An empty group gives 0. Integer
        /// division truncates, so priorities 3, 4 and 4 give 11 / 3 = 3.
        /// </summary>
        internal int GetNewWorkerPriority(
            PELDEBEX.Utils.Collection.IQueue<IMailWorker> activeList,
            PELDEBEX.Utils.Collection.IQueue<IMailWorker> waitingList,
            System.Collections.Generic.IList<IMailWorker> pendingStopList)
        {
            int TotalWorkerPriority;
            {
                TotalWorkerPriority = (activeList != null
                    ? System.Linq.Enumerable.Sum(activeList, (IMailWorker worker) => worker.Priority)
                    : 0) + (waitingList != null
                    ? System.Linq.Enumerable.Sum(waitingList, (IMailWorker worker) => worker.Priority)
                    : 0) + (pendingStopList != null
                    ? System.Linq.Enumerable.Sum(
                        System.Linq.Enumerable.Where(
                            pendingStopList,
                            (IMailWorker worker) => worker.AddToWatingListAfterStop),
                        (IMailWorker worker) => worker.Priority)
                    : 0);
            }

            int WatingWorkersCount;
            {
                WatingWorkersCount = (activeList != null ? activeList.Count : 0)
                    + (waitingList != null ? waitingList.Count : 0)
                    + (pendingStopList != null
                    ? System.Linq.Enumerable.Count(
                        pendingStopList,
                        (IMailWorker worker) => worker.AddToWatingListAfterStop)
                    : 0);
            }

            if (WatingWorkersCount == 0)
            {
                return 0;
            }

            return TotalWorkerPriority / WatingWorkersCount;
        }

        /// <summary>
        /// Clears the re-queue flag on pending workers of the given addresses and forgets their
        /// timestamps. When the workers finish stopping, they are discarded instead of being queued
        /// again.
        /// </summary>
        private void CancelRestart(
            System.Collections.Generic.IEnumerable<string> emailAddresses,
            System.Collections.Generic.IList<IMailWorker> workers)
        {
            foreach (string emailAddress in emailAddresses)
            {
                foreach (IMailWorker pendingWorker in System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Where(
                        workers,
                        delegate (IMailWorker worker)
                        {
                            return PELDEBEX.Utils.Common.StringUtils.EqualsInvariant(worker.EmailAddress, emailAddress)
                                && worker.AddToWatingListAfterStop;
                        })))
                {
                    pendingWorker.AddToWatingListAfterStop = false;
                }

                this.Accounts.Remove(emailAddress);
            }
        }

        /// <summary>
        /// Takes the workers of the given addresses out of the queue. The matches are copied to a
        /// list first because the queue is changed while iterating. When stopWorkers is true, each
        /// worker is stopped and tracked until its Stopped event, with the flag set so it is not
        /// queued again.
        /// </summary>
        private void RemoveWorkers(
            System.Collections.Generic.IEnumerable<string> emailAddresses,
            PELDEBEX.Utils.Collection.IQueue<IMailWorker> queue,
            bool stopWorkers)
        {
            foreach (string emailAddress in emailAddresses)
            {
                foreach (IMailWorker worker in System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Where(
                        queue,
                        (IMailWorker candidate) => PELDEBEX.Utils.Common.StringUtils.EqualsInvariant(
                            candidate.EmailAddress,
                            emailAddress))))
                {
                    queue.Remove(worker);
                    if (stopWorkers)
                    {
                        this.PendingStopList.Add(worker);
                        worker.AddToWatingListAfterStop = false;
                        // The handler is attached before Stop, so a worker that stops
                        // synchronously still raises the event into this scheduler.
                        worker.Stopped += this.OnWorkerStopped;
                        worker.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Splits a shared limit of maxInboxWorker + maxOtherWorker between inbox and other
        /// workers, and returns the share for inbox workers. The other queue gets the rest. If
        /// everything fits, or the inbox count does not exceed maxInboxWorker, all inbox workers
        /// get a slot. Otherwise about one slot is reserved for every five other workers, rounded
        /// up, which lets inbox workers take slots that other workers leave unused. With the
        /// defaults 7 and 3, 12 inbox workers and 6 other workers give (6+4)/5 = 2 reserved, so
        /// inbox gets 10 - 2 = 8.
        /// </summary>
        internal int GetMaxConcurrencyInboxWorker(int inboxCount, int otherCount)
        {
            if (inboxCount + otherCount <= this.maxInboxWorker + this.maxOtherWorker)
            {
                return inboxCount;
            }

            if (inboxCount > this.maxInboxWorker)
            {
                if (((otherCount + 4) / 5) + inboxCount > this.maxInboxWorker + this.maxOtherWorker)
                {
                    // Once other workers need a full maxOtherWorker share (otherCount/5 >=
                    // maxOtherWorker), inbox falls back to its own maximum.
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
        /// IMAP accounts get one worker config per folder. A folder goes to the inbox list only if
        /// it is Incoming and its path matches one fixed name, ignoring case; all other folders go
        /// to the other list. POP3 accounts get one config in the inbox list. Any other protocol
        /// gives no workers.
        /// </summary>
        private MailWorkerConfigList CreateWorkerConfigList(
            System.Collections.Generic.IEnumerable<PELDEBEX.ServerCluster.Module.EmailAccount> accounts)
        {
            MailWorkerConfigList configList;
            {
                configList = new MailWorkerConfigList();
                foreach (PELDEBEX.ServerCluster.Module.EmailAccount account in accounts)
                {
                    MailWorkerConfig accountConfig;
                    {
                        accountConfig = this.CreateWorkerConfig(account);
                        if (accountConfig.Protocol == PELDEBEX.ServerCluster.Module.MailProtocol.IMAP)
                        {
                            foreach (IMailFolder folder in accountConfig.Folders)
                            {
                                MailWorkerConfig folderConfig;
                                {
                                    // Each folder config is cloned so that changing Folders does
                                    // not affect the shared account config or the configs of other
                                    // folders.
                                    folderConfig = PELDEBEX.Utils.Common.ObjectCloneExtensions.Clone(accountConfig);
                                    folderConfig.Folders = new System.Collections.Generic.List<IMailFolder> { folder };
                                    if (folder.Direction == PELDEBEX.Utils.Common.EmailDirection.Incoming && string.Compare(folder.Path, l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(4932), System.StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        configList.InboxList.Add(folderConfig);
                                    }
                                    else
                                    {
                                        configList.OtherList.Add(folderConfig);
                                    }
                                }
                            }
                        }
                        else if (accountConfig.Protocol == PELDEBEX.ServerCluster.Module.MailProtocol.POP3)
                        {
                            configList.InboxList.Add(accountConfig);
                        }
                    }
                }
            }

            return configList;
        }

        private MailWorkerConfig CreateWorkerConfig(PELDEBEX.ServerCluster.Module.EmailAccount account)
        {
            MailWorkerConfig config;
            {
                config = new MailWorkerConfig
                {
                    Protocol = account.IncomingServer.Protocol,
                    Delete = account.DeleteEmail,
                    DeleteAfter = account.DeleteAfter,
                    EmailAddress = account.EmailAddress,
                    MailSaveFolder = this.emailCaptureConfig.MailFolder,
                    TempFolder = this.emailCaptureConfig.TempFolder,
                    NewMailPollInterval = System.TimeSpan.FromSeconds(account.CheckIntervalBySeconds > 0 ? account.CheckIntervalBySeconds : 180d),
                    Password = account.Password,
                    ServerName = account.IncomingServer.Name,
                    ServerPort = account.IncomingServer.Port,
                    Timestamp = account.Timestamp,
                    StartDownloadDate = account.StartDownloadDate,
                    Username = account.Username,
                    UserId = account.OwnerId
                };
                if (account.IncomingServer.SslMode == PELDEBEX.Utils.Mail.SslStartupMode.None)
                {
                    config.SslMode = PELDEBEX.Utils.Mail.SslStartupMode.None;
                }
                else if (account.IncomingServer.SslMode == PELDEBEX.Utils.Mail.SslStartupMode.ExplicitSsl)
                {
                    config.SslMode = PELDEBEX.Utils.Mail.SslStartupMode.ExplicitSsl;
                }
                else if (account.IncomingServer.SslMode == PELDEBEX.Utils.Mail.SslStartupMode.ImplicitSsl)
                {
                    config.SslMode = PELDEBEX.Utils.Mail.SslStartupMode.ImplicitSsl;
                }

                if (account.IncomingServer.Protocol == PELDEBEX.ServerCluster.Module.MailProtocol.IMAP)
                {
                    System.Collections.Generic.List<IMailFolder> folders;
                    {
                        folders = new System.Collections.Generic.List<IMailFolder>();
                        foreach (PELDEBEX.ServerCluster.Module.ImapFolder incomingFolder in account.IncomingFolders)
                        {
                            folders.Add(new MailFolder { Path = incomingFolder.Path, Direction = PELDEBEX.Utils.Common.EmailDirection.Incoming });
                        }

                        foreach (PELDEBEX.ServerCluster.Module.ImapFolder outgoingFolder in account.OutgoingFolders)
                        {
                            folders.Add(new MailFolder { Path = outgoingFolder.Path, Direction = PELDEBEX.Utils.Common.EmailDirection.Outgoing });
                        }
                    }

                    config.Folders = folders;
                    config.IdleMode = IdleMode.Push;
                }
                else if (account.IncomingServer.Protocol == PELDEBEX.ServerCluster.Module.MailProtocol.POP3)
                {
                    config.Folders = new System.Collections.Generic.List<IMailFolder>
                    {
                        new MailFolder
                        {
                            Path = l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(8086),
                            Direction = PELDEBEX.Utils.Common.EmailDirection.Incoming
                        }
                    };
                    config.NumberOfHeadersPerBatch = 30;
                    config.IdleMode = IdleMode.Poll;
                }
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
            PELDEBEX.Utils.Collection.IQueue<IMailWorker> activeList,
            PELDEBEX.Utils.Collection.IQueue<IMailWorker> waitingList,
            int maxConcurrencyWorker)
        {
            System.Collections.Generic.IList<IMailWorker> startedWorkers = new System.Collections.Generic.List<IMailWorker>();
            System.Collections.Generic.IList<IMailWorker> keptWorkers = new System.Collections.Generic.List<IMailWorker>();
            // Started workers are held in a separate list until the end, so the limit must count
            // them along with the active queue.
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
                // The worker has already been dequeued here, so this checks that the remaining
                // active workers are below the limit. Once the queue has been drained far enough,
                // every later worker goes down this branch.
                if (activeList.Count < maxConcurrencyWorker)
                {
                    if (waitingList.Count > 0)
                    {
                        IMailWorker nextWorker = waitingList.Peek();
                        int nextPriority = nextWorker.Priority;
                        // Swap when the waiting head's priority is at most the active worker's
                        // priority plus one. The active worker's priority would be raised by one
                        // if it were kept, so ties go to the waiting worker. For example, active 4
                        // and waiting 5 swap, but active 4 and waiting 6 do not.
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

                    // Each round a worker stays active adds one to its priority, so it becomes
                    // more likely to be swapped out on later rounds.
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

            // Workers are enqueued again only after the loop. Enqueuing them earlier would let the
            // while loop dequeue the same worker a second time.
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
        /// Runs on whichever thread raises Stopped, so it takes syncRoot. The handler is detached
        /// so a worker that is queued again and stopped later is not handled twice. A returning
        /// worker gets one extra point of priority.
        /// </summary>
        private void OnWorkerStopped(object sender, System.EventArgs args)
        {
            using (PELDEBEX.Utils.Common.TimedLock workerLock = PELDEBEX.Utils.Common.TimedLock.Lock(this.syncRoot))
            {
                IMailWorker worker = (IMailWorker)sender;
                this.PendingStopList.Remove(worker);
                worker.Stopped -= this.OnWorkerStopped;
                PELDEBEX.Utils.Collection.IQueue<IMailWorker> waitingList = worker.IsInbox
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
                this.maxInboxWorker = this.emailCaptureConfig.MaxInboxWorker;
                this.maxOtherWorker = this.emailCaptureConfig.MaxOtherWorker;
                while (true)
                {
                    try
                    {
                        using (PELDEBEX.Utils.Common.TimedLock loopLock =
                            PELDEBEX.Utils.Common.TimedLock.Lock(this.syncRoot))
                        {
                            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(Scheduler.Logger, l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(8096), this.localAppSettingsDao.DownloadEmailFromServer);
                            if (!this.localAppSettingsDao.DownloadEmailFromServer || this.paused)
                            {
                                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(Scheduler.Logger, l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(8200));
                                System.Threading.Monitor.Wait(this.syncRoot, System.TimeSpan.FromSeconds(1d));
                                continue;
                            }

                            if (this.Accounts == null)
                            {
                                this.Accounts = new System.Collections.Generic.Dictionary<string, System.DateTime>(System.StringComparer.OrdinalIgnoreCase);
                                System.Collections.Generic.IList<PELDEBEX.ServerCluster.Module.EmailAccount> accounts =
                                    this.accountService.LoadAllImapAndPopAccounts();
                                this.UpdateAccounts(accounts);
                            }

                            this.SwitchWorker(this.InboxActiveList, this.InboxWaitingList, this.maxConcurrencyInboxWorker);
                            this.SwitchWorker(
                                this.OtherActiveList,
                                this.OtherWaitingList,
                                (this.maxInboxWorker + this.maxOtherWorker)
                                - this.maxConcurrencyInboxWorker);
                        }

                        System.Threading.Thread.Sleep(this.loopInterval);
                    }
                    catch (System.Threading.ThreadAbortException abortException)
                    {
                        System.Threading.Thread.ResetAbort();
                        Microsoft.Extensions.Logging.LoggerExtensions.LogError(Scheduler.Logger, abortException, l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(8242));
                        break;
                    }
                    catch (System.Exception exception)
                    {
                        Microsoft.Extensions.Logging.LoggerExtensions.LogError(Scheduler.Logger, exception, l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(8338));
                        System.Threading.Thread.Sleep(this.loopInterval);
                    }
                }
            }
            catch (System.Exception fatalException)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogError(Scheduler.Logger, fatalException, l2vD8Fitdl8qSVEp19.mEqmoE9UxRmX9ogcto.qZdWvqGMnV(8338));
            }
        }

        /// <summary>
        /// Reloads accounts on the calling thread and applies the changes under the lock. It does
        /// nothing before the loop has loaded the first time, and while paused.
        /// </summary>
        public void Run()
        {
            System.Collections.Generic.IList<PELDEBEX.ServerCluster.Module.EmailAccount> accounts =
                this.accountService.LoadAllImapAndPopAccounts();
            using (PELDEBEX.Utils.Common.TimedLock accountsLock = PELDEBEX.Utils.Common.TimedLock.Lock(this.syncRoot))
            {
                this.UpdateAccounts(accounts);
            }
        }
    }
}
