/*
 * Polls one POP3 mailbox with a Stateless state machine: Config stores settings, Start kicks off a
 * pass that connects and logs in, lists server UIDs, fetches headers, then downloads and saves
 * messages batch by batch until the uid provider reports nothing left, after which timers wait for
 * the next poll. Any failure routes to HandleResync, which disposes the connection and re-enters
 * Connect after ErrorRetryInterval. Stop only raises a flag that each step checks between
 * operations, leading to Shutdown, which disconnects, clears the header cache, raises Stopped and
 * returns to Entry. FindUidList fills messageUidList and downloadmap, and DownloadMails consumes
 * both, so they must run in that order within one session. Work moves between the caller's start
 * thread, timer threads and short-lived transition threads, so the stop flag is guarded by a lock.
 */
using Microsoft.Extensions.Logging;
using Stateless;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Timers;
using PELDEBEX.Config;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Mail;
using Timer = System.Timers.Timer;
using ErrorEventArgs = PELDEBEX.Utils.Mail.ErrorEventArgs;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    public class Pop3Worker : IMailWorker
    {
        /// <summary>
        /// The logger category is the declaring type, found by reflection on the running method.
        /// </summary>
        private static readonly ILogger log = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        #region private members
        /// <summary>
        /// Settings handed in by Config; copied into config only when the Entry state runs.
        /// </summary>
        private MailWorkerConfig nextConfig;
        private readonly IHeaderProvider headerProvider;
        /// <summary>
        /// Delay of the one-shot shutdown check armed while waiting for new mail.
        /// </summary>
        private readonly TimeSpan waitTime = TimeSpan.FromSeconds(1.0);
        private readonly IPop3Provider pop3Provider; //connection
        private readonly ISaveProvider saveProvider;
        private readonly IUidProvider uidProvider;
        /// <summary>
        /// Settings in effect for the current run; null until the first Entry, which the IsInbox
        /// and EmailAddress getters allow for.
        /// </summary>
        private MailWorkerConfig config;
        /// <summary>
        /// POP3 message number (1-based) mapped to the header of a message still to download;
        /// rebuilt on every FindUidList pass and read by DownloadMails.
        /// </summary>
        private Dictionary<int, MailHeader> downloadmap;
        private Timer newMailPollTimer;
        private Timer shutdownTimer;
        /// <summary>
        /// Server UIDs in server order; the UID at index i is POP3 message number i + 1.
        /// DownloadMails also uses it to turn delete UIDs into message numbers.
        /// </summary>
        private IList<string> messageUidList;
        private readonly object stopping_lock = new object();
        private bool stopping = false;
        /// <summary>
        /// Read and written from the state machine thread, the timer threads and the thread calling
        /// Stop, so every access goes through the timed lock.
        /// </summary>
        private bool Stopping
        {
            get
            {
                using (TimedLock.Lock(stopping_lock))
                {
                    return stopping;
                }
            }
            set
            {
                using (TimedLock.Lock(stopping_lock))
                {
                    stopping = value;
                }
            }
        }
        private int id;
        private DateTime lastActivity;
        private int priority;
        private bool addtowatinglistafterstop;
        /// <summary>
        /// True means the next login uses authenticationMethod directly; an exception during login
        /// sets it false so the following attempt asks the server for its methods and picks another
        /// one.
        /// </summary>
        private bool defaultAuthenticationMethod = true;
        private AuthenticationMethods authenticationMethod = AuthenticationMethods.Auto;

        #region stateless
        /// <summary>
        /// State for the state machine
        /// </summary>
        enum State
        {
            Stopped,
            Entry,
            Connect,
            FindUids,
            DownloadUids,
            WaitForNewMail,
            HandleResync,
            Shutdown,
        }
        /// <summary>
        /// State transitions
        /// </summary>
        enum Trigger
        {
            /// <summary>
            /// Config availible
            /// </summary>
            Config,
            /// <summary>
            /// Timer fired, it is ok to transition to next state
            /// </summary>
            Start,
            /// <summary>
            /// Error detected
            /// </summary>
            Error,
            /// <summary>
            /// Connection is ok
            /// </summary>
            Ok,
            /// <summary>
            /// New email is available
            /// </summary>
            NewUids,
            /// <summary>
            /// No new email
            /// </summary>
            NoNewUids,
            /// <summary>
            /// Shutdown requested
            /// </summary>
            Shutdown,
            /// <summary>
            /// Shutdown finished, back to the entry state
            /// </summary>
            Restart,
        }
        #endregion stateless
        #endregion private members

        #region Constructor
        /// <summary>
        /// Wires the provider's error event, builds the state machine in Stopped and leaves the
        /// worker idle until Config and Start are called.
        /// </summary>
        public Pop3Worker(int id, IPop3Provider pop3Provider, IUidProvider uidProvider, IHeaderProvider headerProvider, ISaveProvider saveProvider)
        {
            this.saveProvider = saveProvider;
            this.pop3Provider = pop3Provider;
            this.pop3Provider.ErrorOccurred += Pop3Provider_ErrorOccurred;
            this.uidProvider = uidProvider;
            this.headerProvider = headerProvider;
            Id = id;
            SetupStateMachine();
            lastActivity = DateTime.MinValue;
            AddToWatingListAfterStop = true;
        }

        /// <summary>
        /// Only logs; whatever failure the provider reports also reaches the state machine through
        /// a false result or an exception in the calling step.
        /// </summary>
        private void Pop3Provider_ErrorOccurred(object sender, ErrorEventArgs e)
        {
            log.LogError("#{Id}, State: {State}, Email: {EmailAddress}, IsFinalError: {IsFinalError}, Reason: {Reason}", Id, stateMachine.State, config.EmailAddress, e.IsFinalError, e.Reason);
        }

        #endregion Constructor
        #region stateMachine
        /// <summary>
        /// Unhandled triggers are logged instead of thrown, so a trigger arriving in the wrong
        /// state (for example Config outside Stopped, or Start before any Config) leaves the state
        /// unchanged. Each state's entry action does its work and then fires the trigger that picks
        /// the next state.
        /// </summary>
        private void SetupStateMachine()
        {
            stateMachine = new StateMachine<State, Trigger>(State.Stopped);
            stateMachine.OnUnhandledTrigger((state, transition) =>
            {
                log.LogError("#{Id}, State: {State}, Unhandled Transition in State {StateMachineState} for trigger {Trigger}, waiting for a Ok trigger", Id, stateMachine.State, state, transition);
            });
            // Only Config leaves Stopped, so Start before the first Config is logged as unhandled
            // and does nothing.
            stateMachine.Configure(State.Stopped)
                .Permit(Trigger.Config, State.Entry);

            stateMachine.Configure(State.Entry)
                .OnEntry(Entry)
                .Permit(Trigger.Start, State.Connect);

            stateMachine.Configure(State.Connect)
                .OnEntry(Connect)
                .Permit(Trigger.Ok, State.FindUids)
                .Permit(Trigger.Error, State.HandleResync)
                .Permit(Trigger.Shutdown, State.Shutdown);

            stateMachine.Configure(State.FindUids)
                .OnEntry(FindUidList)
                .Permit(Trigger.NoNewUids, State.WaitForNewMail)
                .Permit(Trigger.NewUids, State.DownloadUids)
                .Permit(Trigger.Error, State.HandleResync)
                .Permit(Trigger.Shutdown, State.Shutdown);

            stateMachine.Configure(State.DownloadUids)
                .OnEntry(DownloadMails)
                .Permit(Trigger.Ok, State.FindUids)
                .Permit(Trigger.Error, State.HandleResync)
                .Permit(Trigger.Shutdown, State.Shutdown);

            stateMachine.Configure(State.WaitForNewMail)
                .OnEntry(WaitForNewMail)
                .Permit(Trigger.Start, State.Connect)
                .Permit(Trigger.Error, State.HandleResync)
                .Permit(Trigger.Shutdown, State.Shutdown);

            stateMachine.Configure(State.HandleResync)
                .OnEntry(HandleResync)
                .Permit(Trigger.Start, State.Connect)
                .Permit(Trigger.Shutdown, State.Shutdown);

            stateMachine.Configure(State.Shutdown)
                .OnEntry(Shutdown)
                .Permit(Trigger.Restart, State.Entry);
        }
        private void Entry()
        {
            // Config(...) stores the settings in nextConfig, and they take effect only when
            // Entry runs. A restart after Shutdown therefore picks up the latest config.
            config = nextConfig;
        }

        /// <summary>
        /// Connects, logs in and fires Ok, Error or Shutdown. A disposed provider (after
        /// HandleResync or Shutdown) is recreated first, and ThrowExceptions makes provider
        /// failures surface here as exceptions, which the catch blocks turn into Error. Stopping is
        /// checked after the connect and again after login, so a stop request is honoured before
        /// any mailbox work starts.
        /// </summary>
        private void Connect()
        {
            if (pop3Provider.IsDisposed)
            {
                pop3Provider.New();
                pop3Provider.ThrowExceptions = true;
            }

            try
            {
                pop3Provider.SslMode = config.SslMode;
                using (new MeasureExecutionTime($"#{Id}, State: {stateMachine.State}, Connected to {config.ServerName}:{config.ServerPort}"))
                {
                    // A false result and an exception are handled alike: both move to HandleResync
                    // for a delayed retry.
                    if (!pop3Provider.Connect(config.ServerName, config.ServerPort))
                    {
                        stateMachine.Fire(Trigger.Error);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogError(ex, "#{Id}, State: {State}, Pop3Provider.Connect failed for {Server}:{Port}", Id, stateMachine.State, config.ServerName, config.ServerPort);
                stateMachine.Fire(Trigger.Error);
                return;
            }

            if (Stopping)
            {
                stateMachine.Fire(Trigger.Shutdown);
                return;
            }

            try
            {
                using (new MeasureExecutionTime($"#{Id}, State: {stateMachine.State}, Username {config.Username}"))
                {
                    // Login only cycles to another authentication method when it throws; a plain
                    // false result retries later with the same method.
                    if (!Login(config.Username, config.Password))
                    {
                        stateMachine.Fire(Trigger.Error);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogError(ex, "#{Id}, State: {State}, Pop3Provider.Login failed, Username: {Username}", Id, stateMachine.State, config.Username);
                stateMachine.Fire(Trigger.Error);
                return;
            }

            // Raised on every successful login, which includes each poll cycle coming back from
            // WaitForNewMail.
            RaiseStartedEvent();

            if (Stopping)
            {
                stateMachine.Fire(Trigger.Shutdown);
                return;
            }

            stateMachine.Fire(Trigger.Ok);
        }

        /// <summary>
        /// Decides which messages to download this pass. The uid provider splits the server UIDs
        /// into ones whose headers are still unknown and headers already stored; the former are
        /// fetched in batches and recorded as HeaderDownloaded, then the uid provider chooses which
        /// known headers still need a body. Each chosen header is keyed by its POP3 message number
        /// in downloadmap. Fires NoNewUids, NewUids, Shutdown or Error; any exception, including a
        /// duplicate key in the dictionaries, becomes Error.
        /// </summary>
        internal void FindUidList()
        {
            downloadmap = new Dictionary<int, MailHeader>();
            // The first configured folder is treated as the inbox path for all uid provider calls.
            var inbox = config.Folders[0];
            try
            {
                messageUidList = new List<string>();


                using (new MeasureExecutionTime($"#{Id}, State: {stateMachine.State}, Mailbox {config.EmailAddress} : GetMessageUids"))
                {
                    messageUidList = pop3Provider.GetMessageUids();
                }

                if (log.IsEnabled(LogLevel.Debug)) log.LogDebug("#{Id}, State: {State}, Mailbox {mailbox} : Got headers {count}", Id, stateMachine.State, config.EmailAddress, messageUidList.Count);
                var downloadPop3Uid = uidProvider.GetDownloadUids(config.EmailAddress, inbox.Path, config.StartDownloadDate, messageUidList, out var downloadHeaders);
                if (log.IsEnabled(LogLevel.Debug)) log.LogDebug("#{Id}, State: {State}, Mailbox {mailbox} : GUGetDownloadUids {count}", Id, stateMachine.State, config.EmailAddress, downloadPop3Uid.Count);

                // Nothing new on the server and nothing pending from earlier passes, so skip
                // header work and go straight to waiting.
                if (downloadPop3Uid.Count == 0 && downloadHeaders.Count == 0)
                {
                    stateMachine.Fire(Trigger.NoNewUids);
                    return;
                }

                var pop3positions = new List<int>();
                foreach (var u in downloadPop3Uid)
                {
                    var index = messageUidList.IndexOf(u);
                    // POP3 numbers messages from 1, so with UIDs ["a","b","c"] the UID "c" at
                    // index 2 becomes message number 3.
                    var pop3position = index + 1;
                    pop3positions.Add(pop3position);
                }

                var existingheaders = new Dictionary<MailHeader, int>();
                foreach (var h in downloadHeaders)
                {
                    var index = messageUidList.IndexOf(h.Uid);
                    var pop3position = index + 1;
                    existingheaders.Add(h, pop3position);
                }

                //*****************
                //headers
                //*****************
                if (pop3positions.Count > 0)
                    foreach (var set in pop3Provider.GetBatchUidSet(pop3positions, config.NumberOfHeadersPerBatch))
                    {

                        if (Stopping)
                        {
                            stateMachine.Fire(Trigger.Shutdown);
                            return;
                        }

                        IList<MailHeader> batchHeaders;
                        using (new MeasureExecutionTime($"#{Id}, State: {stateMachine.State}, Mailbox {config.EmailAddress} : DownloadHeaders"))
                        {
                            batchHeaders = pop3Provider.DownloadHeaders(set.Item1, set.Item2);
                        }

                        uidProvider.UpdateUids(config.EmailAddress, inbox.Path, batchHeaders, DownloadStatus.HeaderDownloaded);

                        // Headers are paired with message numbers by counting up from the batch
                        // start, so the returned headers are taken to be in server order, one per
                        // requested message: a batch starting at 5 maps its headers to 5, 6, 7 and
                        // so on.
                        var pop3pos = set.Item1;
                        foreach (var i in batchHeaders)
                        {
                            existingheaders.Add(i, pop3pos++);
                        }
                    }

                if (log.IsEnabled(LogLevel.Debug)) log.LogDebug("Mailbox {mailbox} : GetUidsToDownload", nextConfig.EmailAddress);

                // Picks from all known headers (old and newly fetched) the ones to download, using
                // StartDownloadDate among the inputs.
                var headers = uidProvider.GetDownloadHeaders(config.EmailAddress, inbox.Path, config.StartDownloadDate, existingheaders.Keys);

                if (log.IsEnabled(LogLevel.Debug)) log.LogDebug("#{Id}, State: {State}, Mailbox {mailbox} : GetUidsToDownload {count}", Id, stateMachine.State, config.EmailAddress, headers.Count);

                foreach (var h in headers)
                {
                    downloadmap.Add(existingheaders[h], h);
                }
                // Headers exist but none qualify for download, which counts as no new mail.
                if (downloadmap.Count == 0)
                {
                    stateMachine.Fire(Trigger.NoNewUids);
                    return;
                }
            }
            catch (Exception ex)
            {
                log.LogError(ex, "#{Id}, State: {State}, Mailbox {mailbox} : GetUidsToDownload failed", Id, stateMachine.State, config.EmailAddress);
                stateMachine.Fire(Trigger.Error);
                return;
            }

            if (Stopping)
            {
                stateMachine.Fire(Trigger.Shutdown);
                return;
            }

            stateMachine.Fire(Trigger.NewUids);
        }

        /// <summary>
        /// Downloads the messages in downloadmap in batches limited by count and total size, saves
        /// each one, marks saved ones Downloaded with their file list, then optionally deletes old
        /// messages on the server. NewMail is raised only after every batch and the delete step
        /// finish without an exception. The next trigger is fired from a separate thread so this
        /// entry action returns before FindUids runs again.
        /// </summary>
        internal void DownloadMails()
        {
            var newMails = new List<string>();
            // A message that could not be saved is not marked Downloaded. The pass then ends in
            // Error, so it is fetched again after ErrorRetryInterval and not at once, for ever.
            var saveFailed = false;
            try
            {
                var inbox = config.Folders[0];

                var attachmentsChanged = new List<string>();

                //*****************************
                //Download and save.
                //*****************************
                var batchset = pop3Provider.GetBatchDownloadSet(downloadmap, config.NumberOfMailsPerBatch, config.TotalSizeOfMailsPerBatch);
                // Extra headers built from the config and inbox; SaveMessage stamps them onto
                // every message before it is written.
                var headers = headerProvider.AddHeaders(config, inbox);

                // this can be heavy...
                foreach (var set in batchset)
                {
                    if (Stopping)
                    {
                        stateMachine.Fire(Trigger.Shutdown);
                        return;
                    }

                    IList<IMailMessage> messages;
                    using (new MeasureExecutionTime($"#{Id}, State: {stateMachine.State}, Mailbox {config.EmailAddress} : DownloadEntireMessages {set.Item2}"))
                    {
                        messages = pop3Provider.DownloadEntireMessages(set.Item1, set.Item2);
                    }
                    if (log.IsEnabled(LogLevel.Debug)) log.LogDebug("#{Id}, State: {State}, From {mailbox} got {l1} messages", Id, stateMachine.State, config.EmailAddress, messages.Count);

                    // A short or long batch is only logged; whatever messages did arrive are still
                    // saved.
                    if (set.Item2 != messages.Count)
                    {
                        log.LogWarning("#{Id}, State: {State}, Got wrong number of messages from {mailbox} pop3 said {p} and got {l1}", Id, stateMachine.State, config.EmailAddress, set.Item2, messages.Count);
                    }
                    using (new MeasureExecutionTime($"#{Id}, State: {stateMachine.State}, Mailbox {config.EmailAddress} : handling into {config.MailSaveFolder} {messages.Count} messages"))
                    {
                        // Write-out the new E-Mails to the Email Path
                        // Prepare the attachment paths
                        IList<IMailMessage> savedEmailsMessages = new List<IMailMessage>();
                        IList<MailHeader> savedHeaders = new List<MailHeader>();
                        foreach (IMailMessage message in messages)
                        {
                            var downloadPath = Path.GetFullPath(config.MailSaveFolder);
                            if (!Directory.Exists(downloadPath))
                            {
                                Directory.CreateDirectory(downloadPath);
                            }

                            //**********************
                            // Writing to folder OR USING INBOX PLUGIN.
                            //**********************
                            var emailattachments = SaveMessage(message, headers);
                            // SaveMessage returns no file paths when saving failed, so an empty
                            // list is the failure signal.
                            saveFailed |= emailattachments.Count == 0;

                            // then when we are all done tell everyone about it in one batch
                            if (emailattachments.Count > 0)
                            {
                                savedEmailsMessages.Add(message);
                                attachmentsChanged.AddRange(emailattachments);
                                var mailheader = new MailHeader(message)
                                {
                                    EmailFiles = emailattachments
                                };
                                savedHeaders.Add(mailheader);
                            }
                        }

                        // Only messages that produced files are marked Downloaded; the others stay
                        // pending for a later pass.
                        uidProvider.UpdateUids(config.EmailAddress, inbox.Path, savedHeaders, DownloadStatus.Downloaded);
                    }
                }

                // Tell the app about the files
                if (attachmentsChanged.Count != 0)
                {
                    newMails.AddRange(attachmentsChanged);
                }

                //*************************
                // Deleting handling
                //*************************
                if (config.Delete)
                {
                    // UIDs the uid provider considers old enough by DeleteAfter.
                    var deletelist = uidProvider.GetDeleteUids(config.EmailAddress, inbox.Path, config.DeleteAfter);
                    if (deletelist.Count != 0)
                    {
                        var pop3positions = new List<int>();
                        foreach (var u in deletelist)
                        {
                            var index = messageUidList.IndexOf(u);
                            // A UID no longer in this session's UID list cannot be addressed by
                            // message number and is skipped on the server, although it is still
                            // passed to DeleteUids and the delete event below.
                            if (index == -1)
                            {
                                continue;
                            }
                            var position = index + 1;
                            pop3positions.Add(position);
                        }
                        // In POP3 a message number stays fixed for the whole session and marked
                        // deletions take effect when the session ends, so positions from the list
                        // read in FindUidList remain valid here.
                        foreach (var set in pop3Provider.GetBatchUidSet(pop3positions, config.NumberOfDeletesPerBatch))
                        {
                            using (new MeasureExecutionTime($"#{Id}, State: {stateMachine.State}, Mailbox {config.EmailAddress} : DeleteMessages"))
                            {
                                pop3Provider.DeleteMessages(set.Item1, set.Item2);
                            }
                        }
                        // Communicate to the system that the emails have been deleted
                        uidProvider.DeleteUids(config.EmailAddress, inbox.Path, deletelist);
                        RaiseDeleteMailEvent(inbox, deletelist);
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogError(ex, "#{Id}, State: {State}, Error downloading emails, Mailbox {mailbox}", Id, stateMachine.State, config.EmailAddress, ex);
                stateMachine.Fire(Trigger.Error);
                return;
            }

            //*******************
            //Raise Events
            //*******************
            if (newMails.Count != 0)
            {
                RaiseNewMailEvent(newMails);
            }

            if (Stopping)
            {
                stateMachine.Fire(Trigger.Shutdown);
                return;
            }

            // Error leads to HandleResync and its retry delay; Ok goes back to FindUids, which
            // fires NoNewUids once nothing is left.
            InitiateTransition(saveFailed ? Trigger.Error : Trigger.Ok);//will be transitioned to FindUids, or HandleResync
        }

        
        /// <summary>
        /// Picks the authentication method. While defaultAuthenticationMethod is true it reuses the
        /// stored method (Auto means the provider's plain Login). After a login exception it reads
        /// the server's methods from the comma-separated text of GetSupportedAuthMethods, sorts
        /// them by descending enum value and moves one step on: from Auto to the first entry,
        /// otherwise to the entry after the current one, wrapping around. With sorted [C, B, A],
        /// current B gives A, and current A wraps to C. A method not in the list falls back to
        /// Auto. A success sets defaultAuthenticationMethod back to true so later connects reuse
        /// the chosen method.
        /// </summary>
        internal bool Login(string username, string password)
        {
            if (defaultAuthenticationMethod)
            {
                log.LogDebug("AuthenticationMethods: {AuthenticationMethod}", authenticationMethod);
                try
                {
                    return (authenticationMethod == AuthenticationMethods.Auto)
                    ? pop3Provider.Login(username, password)
                    : pop3Provider.Login(username, password, authenticationMethod);
                }
                catch (Exception ex)
                {
                    log.LogError(ex, "Authentication {AuthenticationMethods} not supported by server. Retrying with Auto", authenticationMethod);
                    defaultAuthenticationMethod = false;
                    // Rethrown so Connect fires Error; the flag cleared above makes the attempt
                    // after the retry delay choose a method from the server's list.
                    throw;
                }
            }
            var available = pop3Provider.GetSupportedAuthMethods().ToString().Split(',').Select(p => (AuthenticationMethods)Enum.Parse(typeof(AuthenticationMethods), p)).OrderByDescending(p => p).ToList();
            // The server advertises nothing usable, so the plain Login is used and the stored
            // method is left as it is.
            if (available.Count == 0 || (available.Count == 1 && available[0] == AuthenticationMethods.None))
            {
                log.LogDebug("Login fallback");
                return pop3Provider.Login(username, password);
            }
            var auth = AuthenticationMethods.Auto;
            if (authenticationMethod == AuthenticationMethods.Auto)
            {
                auth = available[0];
            }
            else
            {
                var index = available.IndexOf(authenticationMethod);
                if (index != -1)
                {
                    index++;
                    if (index >= available.Count)
                        index = 0;
                    auth = available[index];
                }
            }
            authenticationMethod = auth;
            if (auth == AuthenticationMethods.Auto)
            {
                log.LogDebug("Login fallback");
                try
                {
                    var ret = pop3Provider.Login(username, password);
                    defaultAuthenticationMethod = true;
                    return ret;
                }
                catch (Exception ex)
                {
                    log.LogError(ex, "Authentication {AuthenticationMethods} not supported by server. Retrying with Auto", auth);
                    defaultAuthenticationMethod = false;
                    throw;
                }
            }

            log.LogDebug("AuthenticationMethods: {AuthenticationMethod}", auth);
            try
            {
                var ret = pop3Provider.Login(username, password, authenticationMethod);
                defaultAuthenticationMethod = true;
                return ret;
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Authentication {AuthenticationMethods} not supported by server. Retrying with Auto", auth);
                defaultAuthenticationMethod = false;
                throw;
            }
        }

        /// <summary>
        /// Stamps the extra headers onto the message, overwriting them through the third argument,
        /// and has the save provider write it using the temp and save folders. Returns the written
        /// file paths, or an empty list after logging any exception, which DownloadMails treats as
        /// a failed save.
        /// </summary>
        private IList<string> SaveMessage(IMailMessage message, IEnumerable<KeyValuePair<string, string>> headers)
        {
            try
            {
                var tempdir = Path.GetFullPath(config.TempFolder);
                var savedir = Path.GetFullPath(config.MailSaveFolder);
                Disk.SafeCreateDirectory(savedir);

                foreach (var h in headers)
                {
                    message.AddHeader(h.Key, h.Value, true);
                }
                return saveProvider.Save(message, tempdir, savedir);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "#{Id}, State: {State}, Mailbox {mailbox} : Error saving {subject}", Id, stateMachine.State, config.EmailAddress, message.Subject);
            }
            return new List<string>();
        }
        #region polling logic
        /// <summary>
        /// Waiting for new mails to arrive
        /// </summary>
        private void WaitForNewMail()
        {
            if (newMailPollTimer == null)
            {
                newMailPollTimer = new Timer();
                newMailPollTimer.Elapsed += NewMailPollTimer_Elapsed;
                newMailPollTimer.Interval = config.NewMailPollInterval.TotalMilliseconds;
            }
            newMailPollTimer.Start();
            if (shutdownTimer == null)
            {
                shutdownTimer = new Timer(waitTime.TotalMilliseconds);
                shutdownTimer.Elapsed += ShutdownTimer_Elapsed;
            }
            shutdownTimer.Start();
        }

        /// <summary>
        /// Fires once, one second after waiting begins, because it stops itself; if Stopping is set
        /// by then the worker shuts down, otherwise the flag is next seen in Connect after the poll
        /// timer fires.
        /// </summary>
        private void ShutdownTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            shutdownTimer.Stop();
            if (Stopping)
            {
                stateMachine.Fire(Trigger.Shutdown);
            }
        }

        /// <summary>
        /// Stops both timers so only one Start is fired per wait, then reconnects for the next
        /// pass.
        /// </summary>
        private void NewMailPollTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            newMailPollTimer.Stop();
            shutdownTimer.Stop();
            log.LogDebug("#{Id}, State: {State}, Mailbox {mailbox} : checking for new mail", Id, stateMachine.State, config.EmailAddress);
            stateMachine.Fire(Trigger.Start);
        }

        /// <summary>
        /// Stops polling, closes and disposes the connection, clears the uid provider's header
        /// cache and reports Stopped, then fires Restart into Entry so a new config passed to
        /// Config is adopted before the next Start.
        /// </summary>
        private void Shutdown()
        {
            if (newMailPollTimer != null)
                newMailPollTimer.Stop();
            Disconnect();
            ResyncAndDisposeConnection();
            ClearCache();
            RaiseStoppedEvent();
            stateMachine.Fire(Trigger.Restart);
        }

        /// <summary>
        /// Skipped when the provider is already disposed; failures are logged only, so shutdown and
        /// resync always continue to the dispose step.
        /// </summary>
        private void Disconnect()
        {
            if (pop3Provider.IsDisposed)
            {
                return;
            }

            try
            {
                using (new MeasureExecutionTime($"#{Id}, State: {stateMachine.State}, Mailbox {config.EmailAddress} : Disconnect"))
                {
                    pop3Provider.Disconnect();
                }
            }
            catch (Exception ex)
            {
                log.LogError(ex, "#{Id}, State: {State}, Unable to disconnect from {Username}", Id, stateMachine.State, config.EmailAddress);
            }
        }

        /// <summary>
        /// Disposing marks the provider so Connect calls New before the next connection.
        /// </summary>
        private void ResyncAndDisposeConnection()
        {
            if (pop3Provider.IsDisposed)
            {
                return;
            }

            try
            {
                pop3Provider.Dispose();
            }
            catch (Exception ex)
            {
                log.LogError(ex, "#{Id}, State: {State}, Unable to logout from {Username}", Id, stateMachine.State, config.EmailAddress);
            }
        }

        /// <summary>
        /// Clears list of downloaded mail
        /// </summary>
        private void ClearCache()
        {
            // Failure is logged and ignored so shutdown still completes and raises Stopped.
            try
            {
                uidProvider.ClearHeaderCache(config.EmailAddress, config.Folders[0].Path);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "#{Id}, State: {State}, Could not clear cached downloaded mails for user {Username}", Id, stateMachine.State, config.EmailAddress);
            }
        }

        /// <summary>
        /// Perform reinit
        /// </summary>
        private void HandleResync()
        {
            if (Stopping)
            {
                stateMachine.Fire(Trigger.Shutdown);
                return;
            }

            Disconnect();
            ResyncAndDisposeConnection();
            InitiateTransition(Trigger.Start, config.ErrorRetryInterval.TotalMilliseconds);
        }
        #endregion polling logic
        public bool IsConnected
        {
            get
            {
                return true;
            }
        }

        #endregion Methods

        #region IMailWorker
        /// <summary>
        /// In Stopped the Config trigger moves to Entry, which adopts the settings at once. In any
        /// other state the trigger is logged as unhandled and the settings wait for the next Entry,
        /// reached after a Shutdown.
        /// </summary>
        public void Config(MailWorkerConfig config)
        {
            nextConfig = config;
            stateMachine.Fire(Trigger.Config);
        }
        /// <summary>
        /// The whole first pass (Connect, FindUids, DownloadUids) runs on this background thread
        /// until a timer or a transition thread takes over.
        /// </summary>
        public void Start()
        {
            var th = new Thread(StartService)
            {
                Name = $"TWorker #{Id}",
                IsBackground = true
            };
            th.Start();
        }
        /// <summary>
        /// Clearing the flag first lets a worker restarted after Shutdown run again; from Entry,
        /// Start leads to Connect.
        /// </summary>
        private void StartService()
        {
            Stopping = false;
            stateMachine.Fire(Trigger.Start);
        }
        /// <summary>
        /// Only sets the flag; the running step notices it at its next check and moves to Shutdown.
        /// </summary>
        public void Stop()
        {
            Stopping = true;
        }
        /// <summary>
        /// Worker was started
        /// </summary>
        public event EventHandler Started;
        /// <summary>
        /// Each handler runs on its own background thread so a slow subscriber cannot hold up the
        /// state machine.
        /// </summary>
        private void RaiseStartedEvent()
        {
            if (Started == null) return;
            var th = new Thread(delegate ()
            {
                Started(this, null);
            })
            {
                Name = $"Event Started {Id} {config.EmailAddress}",
                IsBackground = true
            };
            th.Start();
        }

        /// <summary>
        /// Worker stopped
        /// </summary>
        public event EventHandler Stopped;
        private void RaiseStoppedEvent()
        {
            if (Stopped == null) return;
            var th = new Thread(delegate ()
             {
                 Stopped(this, null);
             })
            {
                Name = $"Event Stopped {Id} {config.EmailAddress}",
                IsBackground = true
            };
            th.Start();
        }

        public event EventHandler<NewMailEventArgs> NewMail;
        /// <summary>
        /// Runs the handlers on a separate thread with the saved file paths, and records the time
        /// as LastActivity.
        /// </summary>
        private void RaiseNewMailEvent(IList<string> de)
        {
            if (NewMail == null) return;
            var th = new Thread(delegate ()
            {
                NewMail(this, new NewMailEventArgs(de));
            })
            {
                Name = $"Event NewMail {Id} {config.EmailAddress}",
                IsBackground = true
            };
            th.Start();
            LastActivity = DateTime.UtcNow;
        }
        public event EventHandler<DeleteMailEventArgs> DeleteMail;
        /// <summary>
        /// The UIDs are handed to handlers as a list of objects; LastActivity is updated as for new
        /// mail.
        /// </summary>
        private void RaiseDeleteMailEvent(IMailFolder f, IEnumerable<string> l)
        {
            if (DeleteMail == null) return;
            var th = new Thread(delegate ()
            {
                DeleteMail(this, new DeleteMailEventArgs(f, l.Cast<object>().ToList()));
            })
            {
                Name = $"Event DeleteMail {Id} {config.EmailAddress}",
                IsBackground = true
            };
            th.Start();
            LastActivity = DateTime.UtcNow;
        }
        /// <summary>
        /// Stays DateTime.MinValue until the first new-mail or delete event.
        /// </summary>
        public DateTime LastActivity
        {
            get => lastActivity;
            private set => lastActivity = value;
        }
        public int Priority
        {
            get => priority;
            set => priority = value;
        }
        public int Id
        {
            get => id;
            set => id = value;
        }
        /// <summary>
        /// Reflects the config adopted at Entry, not one still waiting in nextConfig, and is false
        /// before any Entry.
        /// </summary>
        public bool IsInbox => config != null && config.IsInbox;

        public string EmailAddress => config?.EmailAddress;

        public bool AddToWatingListAfterStop
        {
            get => addtowatinglistafterstop;
            set => addtowatinglistafterstop = value;
        }
        #endregion IMailWorker
        #region Statemachine
#pragma warning disable IDE0051 // Remove unused private members
        private StateMachine<State, Trigger> stateMachine;

        /// <summary>
        /// Fires the trigger from a new background thread, optionally after a delay, so the calling
        /// entry action finishes first instead of nesting the next state's work inside it.
        /// </summary>
        private void InitiateTransition(Trigger trigger, double sleepTimeInMilliseconds = 0)
        {
            var request = new TransitionRequest
            {
                Trigger = trigger,
                SleepTimeInMilliseconds = sleepTimeInMilliseconds
            };

            Thread transition = new Thread(RunTransition)
            {
                Name = "Pop3Worker transition",
                IsBackground = true,
            };
            transition.Start(request);
        }

        /// <summary>
        /// The request object carries the trigger and delay because a thread start takes only one
        /// argument; a delay of 0 fires at once.
        /// </summary>
        private void RunTransition(object state)
        {
            var request = (TransitionRequest)state;
            Thread.Sleep(TimeSpan.FromMilliseconds(request.SleepTimeInMilliseconds));
            stateMachine.Fire(request.Trigger);
        }

        private class TransitionRequest
        {
            public Trigger Trigger { get; set; }
            public double SleepTimeInMilliseconds { get; set; }
        }
#pragma warning restore IDE0051 // Remove unused private members
        #endregion Statemachine
    }
}
