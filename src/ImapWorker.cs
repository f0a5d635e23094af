using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Timers;
using Microsoft.Extensions.Logging;
using Stateless;
using PELDEBEX.ServerCluster.Email.Capture;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Mail;
using Timer = System.Timers.Timer;
using ErrorEventArgs = PELDEBEX.Utils.Mail.ErrorEventArgs;

namespace PELDEBEX.ServerCluster.Email.Capture
{
	/// <summary>
	/// Email downloader object.
	/// </summary>
	public partial class ImapWorker : IMailWorker
	{
		/// <summary>
		/// The logger is named after the declaring type, so log lines from every worker instance
		/// share one category; the Id in each message tells them apart.
		/// </summary>
		private static readonly ILogger Log = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

		/// <summary>
		/// Interval of the inter-poll timer.
		/// </summary>
		private readonly TimeSpan _sleep = TimeSpan.FromSeconds(1);

		private readonly IHeaderProvider _headerProvider;
		private readonly IImapProvider _imapProvider;
		private readonly ISaveProvider _saveProvider;
		private readonly IUidProvider _uidProvider;

		private MailWorkerConfig _config;
		private MailWorkerConfig _nextConfig;

		private IDictionary<IMailFolder, IList<MailHeader>> _inbox;

		private Timer _interTimer;
		private Timer _newMailListenerTimer;
		private Timer _pollTimer;
		private object _syncObject = new object();

		/// <summary>
		/// Used to get/set stop locking as multiple threads are attempting
		/// to access the same resource.
		/// </summary>
		private readonly object _stopLock = new object();

		/// <summary>
		/// Backing field for _stop. Read it only through the property so that every thread takes
		/// _stopLock.
		/// </summary>
		private bool m_stop;

		/// <summary>
		/// Internal flag to determine if the thread has been stopped or not.
		/// </summary>
		private bool _stop
		{
			get
			{
				using (TimedLock.Lock(_stopLock))
				{
					return m_stop;
				}
			}
			set
			{
				using (TimedLock.Lock(_stopLock))
				{
					m_stop = value;
				}
			}
		}

		private int _id;

		private Action _idleCompletedAction;
		private bool _idleCompletionRequired;
		/// <summary>
		/// Every transition goes through this machine. OnEntry handlers fire the next trigger
		/// themselves, so one run from Connecting to Idle happens inside a single chain of Fire
		/// calls on the thread that began it.
		/// </summary>
		private StateMachine<State, Trigger> _stateMachine;
		private int _priority;
		public int Id
		{
			get { return _id; }
			set { _id = value; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ImapWorker"/> class.
		/// </summary>
		/// <param name="id">ID number allocated by caller.</param>
		/// <param name="imapProvider">Interface to the IMAP server.  Injected via IoC.</param>
		/// <param name="uidProvider">Interface to the uid store.  Injected via IoC.</param>
		/// <param name="headerProvider">Interface to HeaderProvider.  Injected via IoC.</param>
		public ImapWorker(int id, IImapProvider imapProvider, IUidProvider uidProvider, IHeaderProvider headerProvider,
			ISaveProvider saveProvider)
		{
			_saveProvider = saveProvider;
			_imapProvider = imapProvider;
			WireProviderEvents();
			_uidProvider = uidProvider;
			_headerProvider = headerProvider;
            
			Id = id;
			WireStateMachine();

			LastActivity = DateTime.MinValue;
			AddToWatingListAfterStop = true;
		}

        #region Provider event handlers
        private void MessageStatusEventHandler(object sender, ImapMessageStatusEventArgs e)
        {
            using (TimedLock.Lock(_syncObject))
            {
                // Only status "168" counts as a new-mail signal. The signal is acted on only in
                // Idle: in the other states a download or list pass is already running and will
                // see the new message when it rescans.
                if (e.StatusID == "168")
                {
                    // If watching for new mail we will want to stop Idle and cause NewMail processing
                    if (_stateMachine.State == State.Idle)
                    {
                        _stateMachine.Fire(Trigger.NewMail);
                    }
                }
            }
        }

        private void ServerStatusEventHandler(object sender, ImapServerStatusEventArgs e)
        {
            if (e.IsAlert)
            {
                Log.LogWarning($"Alert @ ID:{Id} State:{_stateMachine.State} Email:{_config.EmailAddress} Folder:{_config.Folders[0].Path} Reason:{e.HumanReadable}");
            }
        }

        private void ErrorEventHandler(object sender, ErrorEventArgs e)
        {
            // Log the problem.
            Log.LogError($"IMAP Error @ ID:{Id} State:{_stateMachine.State} Email:{_config.EmailAddress} Folder:{_config.Folders[0].Path} Fatal:{e.IsFinalError}", e.Reason);

            using (TimedLock.Lock(_syncObject))
            {
                // Only accept a fatal ImapError while waiting for new mail
                if (e.IsFinalError && _stateMachine.State == State.Idle)
                {
                    // We need to change state.  Note Reason can be null.
                    _stateMachine.Fire(Trigger.Exception);
                }
            }
        }
        #endregion

        private void WireStateMachine()
		{
			// The machine starts in NotStarted. Config() must move it to Starting before Start()
			// fires GoConnect, or GoConnect is unhandled and only logged.
			_stateMachine = new StateMachine<State, Trigger>(State.NotStarted);
            // Triggers that a state does not permit are logged instead of throwing. This matters
            // because timers and provider events can fire after the state has already moved on.
            _stateMachine.OnUnhandledTrigger(HandleUnhandledTrigger);

            _stateMachine.Configure(State.NotStarted)
				.Permit(Trigger.Configure, State.Starting);

			_stateMachine.Configure(State.Starting)
				.OnEntry(EnterStarting)
				.Permit(Trigger.GoConnect, State.Connecting);

			_stateMachine.Configure(State.Connecting)
				.OnEntry(EnterConnecting)
				.Permit(Trigger.GoDownloadList, State.DownloadingList)
                .Permit(Trigger.Exception, State.Exception)
                .Permit(Trigger.GoStop, State.Stopping);

            _stateMachine.Configure(State.DownloadingList)
                .OnEntry(FindUidList)
                .Permit(Trigger.GoDownloadMails, State.DownloadingMails)
                .Permit(Trigger.Exception, State.Exception)
                .Permit(Trigger.GoStop, State.Stopping);

            _stateMachine.Configure(State.DownloadingMails)
                .OnEntry(DownloadMails)
                .Permit(Trigger.GoPoll, State.Idle)
                .Permit(Trigger.GoDownloadList, State.DownloadingList)
                .Permit(Trigger.Exception, State.Exception)
                .Permit(Trigger.GoStop, State.Stopping);

            _stateMachine.Configure(State.Idle)
                .OnEntry(EnterPolling)
                .Permit(Trigger.NewMail, State.GoingToDownloadList)
                .Permit(Trigger.GoDownloadList, State.DownloadingList)
                .Permit(Trigger.GoIdle, State.RestartingIdle)
                .Permit(Trigger.Exception, State.Exception)
                .Permit(Trigger.GoStop, State.Stopping);

            _stateMachine.Configure(State.RestartingIdle)
                .OnEntry(EnterRestartingIdle)
                .Permit(Trigger.GoDownloadList, State.DownloadingList)
                .Permit(Trigger.Exception, State.Exception)
                .Permit(Trigger.GoStop, State.Stopping);

            _stateMachine.Configure(State.GoingToDownloadList)
                .OnEntry(EnterGoingToDownloadList)
                .Permit(Trigger.GoDownloadList, State.DownloadingList)
                .Permit(Trigger.Exception, State.Exception)
                .Permit(Trigger.GoStop, State.Stopping);

            _stateMachine.Configure(State.Exception)
                .OnEntry(EnterException)
                .Permit(Trigger.GoConnect, State.Connecting)
                .Permit(Trigger.GoStop, State.Stopping);

            // Stopping leads back to Starting, not to a final state. A stopped worker can be
            // started again with the configuration it already has.
            _stateMachine.Configure(State.Stopping)
                .OnEntry(EnterStopping)
                .Permit(Trigger.GoStopped, State.Starting);
        }

        private void HandleUnhandledTrigger(State state, Trigger trigger)
        {
            Log.LogError("UnhandledTrigger @ ID:{0} State:{1} Email:{2} Folder:{3} From:{4} Trigger:{5}", Id, _stateMachine.State, _config.EmailAddress, _config.Folders[0].Path, state, trigger);
        }

        private void EnterStarting()
		{
			// Copy in 'next' configuration
			_config = _nextConfig;

			// Record current state
			Log.LogDebug("StartWorker @ ID:{0} State:{1} Email:{2} Folder:{3}", Id, _stateMachine.State, _config.EmailAddress, _config.Folders.Count > 0 ? _config.Folders[0].Path : string.Empty);
		}

        private void EnterConnecting()
        {
            // DisposeImap leaves the provider disposed after an error or a stop. Recreating it
            // here is what lets a reconnect from Exception, or a restart after Stopping, work.
            if (_imapProvider.IsDisposed)
            {
                // Create an IMAP 'factory' object to allow (re)connection
                _imapProvider.New();
                // With exceptions turned on, a failed call lands in the catch blocks below, which
                // fire Exception. A false return from Connect or Login is handled the same way.
                _imapProvider.ThrowExceptions = true;
            }

            try
            {
                // Connect to Internet email server.
                // Which will cause a call to:
                // _imapProvider.MessageStatus()
                // _imapProvider.ServerStatus()
                // and for errors
                // _imapProvider.Error()

                _imapProvider.SslMode = _config.SslMode;

                using (new MeasureExecutionTime($"Connect @ ID:{Id} State:{_stateMachine.State} Server:{_config.ServerName} Port:{_config.ServerPort}"))
                {
                    if (!_imapProvider.Connect(_config.ServerName, _config.ServerPort))
                    {
                        _stateMachine.Fire(Trigger.Exception);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, $"Failed @ ID:{Id} State:{_stateMachine.State} Server:{_config.ServerName} Port:{_config.ServerPort}");

                // Set state to immediately go AFTER (as opposed to yield, which would force wait for another run cycle)
                _stateMachine.Fire(Trigger.Exception);
                return;
            }

            // Checked between connect and login, and again after login, so a stop requested during
            // a slow handshake goes straight to Stopping.
            if (_stop)
            {
                _stateMachine.Fire(Trigger.GoStop);
                return;
            }

            try
            {
                // Authenticate (required immediately following connection)
                // Which will cause a call to:
                // _imapProvider.MessageStatus()
                // _imapProvider.ServerStatus()

                using (new MeasureExecutionTime($"Login @ ID:{Id} State:{_stateMachine.State} Username:{_config.Username}"))
                {
                    if (!_imapProvider.Login(_config.Username, _config.Password))
                    {
                        _stateMachine.Fire(Trigger.Exception);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, $"Login @ ID:{Id} State:{_stateMachine.State} Username:{_config.Username}");

                // Set state to immediately go AFTER (as opposed to yield, which would force wait for another run cycle)
                _stateMachine.Fire(Trigger.Exception);
                return;
            }

            // Automatically raise any events that need to be fired to signal Manager
            RaiseStartedEvent();

            if (_stop)
            {
                _stateMachine.Fire(Trigger.GoStop);
                return;
            }

            // Move to next state
            _stateMachine.Fire(Trigger.GoDownloadList);
        }

        internal void FindUidList()
		{
			// _inbox is rebuilt on every list pass. DownloadMails and the rescan decision read
			// only what this pass found.
			_inbox = new Dictionary<IMailFolder, IList<MailHeader>>();
			try
			{
				foreach (var folder in _config.Folders)
				{
					if (_stop)
					{
						_stateMachine.Fire(Trigger.GoStop);
						return;
					}

					try
					{
						// A folder that cannot be selected is skipped and left out of _inbox, so
						// DownloadMails never visits it in this pass.
						if (!_imapProvider.SelectFolder(folder.Path))
						{
							continue;
						}

						IList<long> uidSet;
						var headers = new List<MailHeader>();
						// Send "Search All" to mail server
						using (new MeasureExecutionTime($"SearchAll @ ID:{Id} State:{_stateMachine.State} Email:{_config.EmailAddress} Folder:{folder.Path}"))
						{
							// Search all
							uidSet = _imapProvider.Search();
						}
						Log.LogDebug("Folder.SearchAll @ ID:{0} State:{1} Email:{2} Folder:{3} Count:{4}", Id,
							_stateMachine.State, _config.EmailAddress, folder.Path, uidSet.Count);

						// Compare against list of downloaded items to see if already downloaded
						var newUids =
							_uidProvider.GetDownloadUids(_config.EmailAddress, folder.Path, _config.StartDownloadDate,
								uidSet.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToList(), out headers)
								.Select(x => Convert.ToInt64(x))
								.ToList();

                        Log.LogDebug("New @ ID:{0} State:{1} Email:{2} Folder:{3} Count:{4}", Id,
                            _stateMachine.State, _config.EmailAddress, folder.Path, newUids.Count);

                        if (newUids.Count > 0)
						{
							// Download message headers in batches
							foreach (var x in _imapProvider.GetBatchUidSet(newUids, _config.NumberOfHeadersPerBatch))
							{
								if (_stop)
								{
									_stateMachine.Fire(Trigger.GoStop);
									return;
								}

								// Convert batch to mail indexes
								var batch = _imapProvider.GetMessageIndexSet(x);

								IList<MailHeader> results;

								// Request message headers from mail server
								using (new MeasureExecutionTime(
									$"DownloadMailHeaders @ ID:{Id} State:{_stateMachine.State} Email:{_config.EmailAddress} Folder:{folder.Path}"))
								{
									results = _imapProvider.DownloadMailHeaders(batch);
								}

								// Record the headers as not yet downloaded
								_uidProvider.UpdateUids(_config.EmailAddress, folder.Path, results, DownloadStatus.NotDownloaded);

								// Add to the list of headers
								headers.AddRange(results);
							}
						}

						// Determine which headers still need their messages downloaded
						IList<MailHeader> downloadheaders = _uidProvider.GetDownloadHeaders(_config.EmailAddress, folder.Path, _config.StartDownloadDate, headers);

						Log.LogDebug("DownloadHeaders @ ID:{0} State:{1} Email:{2} Folder:{3} Count:{4}", Id,
							_stateMachine.State, _config.EmailAddress, folder.Path, downloadheaders.Count);

						_inbox.Add(folder, downloadheaders);
					}
					catch (Exception e)
					{
						Log.LogError(e, $"Folder.SearchAll @ ID:{Id} State:{_stateMachine.State} Email:{_config.EmailAddress} Folder:{folder.Path} Exception");
						// Rethrown so that the outer catch fires Exception. An error in one folder
						// ends the whole pass instead of moving on to the next folder.
						throw;
					}
				} // End foreach
			}
			catch (Exception e)
			{
				Log.LogError(e, $"DownloadBivIDList @ ID:{Id} State:{_stateMachine.State} Email:{_config.EmailAddress} Exception");

				// Set state to immediately go AFTER (as opposed to yield, which would force wait for another run cycle)
				_stateMachine.Fire(Trigger.Exception);
				return;
			}

			if (_stop)
			{
				_stateMachine.Fire(Trigger.GoStop);
				return;
			}

			// Move to next state
			_stateMachine.Fire(Trigger.GoDownloadMails);
		}

		internal void DownloadMails()
		{
			// List of downloaded mail files
			var downloadedMailFiles = new List<string>();
			IList<long> deletedUids = new List<long>();
			var saveFailed = false;

			try
			{
				foreach (var f in _inbox.Keys)
				{
					if (_stop)
					{
						_stateMachine.Fire(Trigger.GoStop);
						return;
					}

					var mailFiles = new List<string>();
					if (_imapProvider.SelectFolder(f.Path))
					{
						// GetBatch based on headers IN reverse ORDER (we want to start with newest first)
						var set = _imapProvider.GetBatchDownloadSet(_inbox[f].Reverse().ToList(),
							_config.NumberOfMailsPerBatch, _config.TotalSizeOfMailsPerBatch);

						// Create headers to save to .Eml files.
						// The extra headers are worked out once per folder and stamped onto every
						// message saved from that folder.
						IDictionary<string, string> lstheaders = _headerProvider.AddHeaders(_config, f);

						foreach (var batch in set)
						{
							if (_stop)
							{
								_stateMachine.Fire(Trigger.GoStop);
								return;
							}

							// Convert batch to mail indexes
							var messageUids = _imapProvider.GetMessageIndexSet(batch);

							IList<IMailMessage> results;
							using (
								new MeasureExecutionTime(
									$"GetUid().DownloadEntireMessages @ ID:{Id} State:{_stateMachine.State} Email:{_config.EmailAddress}" +
									$" Folder:{f.Path} Count:{batch.Count} MessageUids:{messageUids}"))
							{
								// Download found messages based on batch size
								results = _imapProvider.DownloadEntireMessages(messageUids);
							}
							Log.LogDebug("DownloadedMessages @ ID:{0} State:{1} Email:{2} Folder:{3} Count:{4}", Id,
								_stateMachine.State, _config.EmailAddress, f.Path, results.Count);

							// A short result is only logged. Messages that did not come back stay
							// unmarked and are picked up again on the next pass.
							if (batch.Count != results.Count)
							{
								Log.LogWarning($"DownloadedMessages @ ID:{Id} State:{_stateMachine.State} Email:{_config.EmailAddress}" +
										 $" Wanted:{batch.Count} Got:{results.Count}");
							}

							using (
							new MeasureExecutionTime($"Saving @ ID:{Id} State:{_stateMachine.State} Email:{_config.EmailAddress}" +
													 $" Target:{_config.MailSaveFolder} Count:{results.Count}"))
							{
								IList<MailHeader> saveheaders = new List<MailHeader>();
								// Iterate result set.
								foreach (var mail in results)
								{
									var mailFileList = SaveMail(mail, lstheaders);
									// SaveMail returns an empty list when saving fails. Such a
									// message is not marked Downloaded, so it is fetched again on
									// a later pass, after ErrorRetryInterval (see the end).
									saveFailed |= mailFileList.Count == 0;
									if (mailFileList.Count > 0)
                                    {
                                        foreach(string s in mailFileList)
                                        {
                                            Log.LogDebug("Save Mail.SaveEml(): @ ID: {0} State: {1} Email: {2} Filename: {3}",Id, _stateMachine.State, _config.EmailAddress, s );
                                        }
                                        
										mailFiles.AddRange(mailFileList);

										var header = new MailHeader(mail) { EmailFiles = mailFileList };
										saveheaders.Add(header);
									}
								}
								// Update the database
                                _uidProvider.UpdateUids(_config.EmailAddress, f.Path, saveheaders, DownloadStatus.Downloaded);
							}

							// Pauses one second between batches, on the state machine's own
							// thread.
							Thread.Sleep(TimeSpan.FromSeconds(1));
						}

						// No new messages downloaded.
						if (mailFiles.Count != 0)
						{
							downloadedMailFiles.AddRange(mailFiles);
						}

						// Delete actions
						if (_config.Delete)
						{
							// Make one list of all the imap UIDs that we want to delete then do them all at once instead of
							// one at a time.
							deletedUids = _uidProvider.GetDeleteUids(_config.EmailAddress, f.Path, _config.DeleteAfter)
								.Select(x => Convert.ToInt64(x))
								.OrderBy(x => x)
								.ToList();

							if (deletedUids.Count != 0)
							{
								// Convert to IMAP style uid sets for performance
								foreach (var x in _imapProvider.GetBatchUidSet(deletedUids, _config.NumberOfDeletesPerBatch))
								{
									var uidSet = _imapProvider.GetMessageIndexSet(x);

									using (
										new MeasureExecutionTime(
											$"GetDeleteUids.DeleteMessages @ ID:{Id} State:{_stateMachine.State} Email:{_config.EmailAddress} Folder:{f.Path}"))
									{
										// Delete UIDs from IMAP server
										_imapProvider.DeleteMessages(uidSet);
									}
								}

								// Delete from cache
								_uidProvider.DeleteUids(_config.EmailAddress, f.Path, deletedUids.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToList());

								// Removed deleted emails
								_imapProvider.CloseFolder();

								// Raise events to signal manager.
								RaiseDeleteMailEvent(f, deletedUids);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.LogError(e, $"DownloadMailsInInbox @ ID:{Id} State:{_stateMachine.State} Email:{_config.EmailAddress} Folder:{_config.Folders[0].Path}");

				// Set state to immediately go AFTER (as opposed to yield, which would force wait for another run cycle)
				_stateMachine.Fire(Trigger.Exception);
				return;
			}

			// Raise new mail event
			if (downloadedMailFiles.Count != 0)
			{
				// NewMail is raised once per pass, with the files from all folders, and only after
				// every folder has been processed without an error.
				RaiseNewMailEvent(downloadedMailFiles);
			}

			if (_stop)
			{
				_stateMachine.Fire(Trigger.GoStop);
				return;
			}

			// A pass with an unsaved message ends as an error does, not in a rescan at once.
			if (saveFailed)
			{
				_stateMachine.Fire(Trigger.Exception);
				return;
			}

			var totalHeaders = _inbox.Values.Sum(x => x.Count);
			// Only rescan if more mail found or we had to delete mail
			if (totalHeaders > 0 || deletedUids.Count > 0)
			{
				Log.LogDebug($"{totalHeaders} new mail. {deletedUids.Count} deleted mail." + " Email: " + _config.EmailAddress + " Folder: " + _config.Folders?[0].Path + " Rescanning");

                // Rescan shortly on a separate thread.
                Thread.Sleep(1000);
                // The trigger is fired from a new thread, so this OnEntry handler returns before
                // the next state is entered and the call stack does not grow with every rescan.
                LocalRetryLater(Trigger.GoDownloadList, 0);
            }
			else
			{
				Log.LogDebug($"{totalHeaders} new mail. {deletedUids.Count} deleted mail." + " Email: " + _config.EmailAddress + " Folder: " + _config.Folders?[0].Path + " Found no new mail");

				// Go AFTER an IDLE
				_stateMachine.Fire(Trigger.GoPoll);
			}
		}

		private IList<string> SaveMail(IMailMessage mail, IEnumerable<KeyValuePair<string, string>> lstheaders)
		{
			try
			{
				// Relative folder paths are resolved against the process's current directory.
				string tempfolder = Path.GetFullPath(_config.TempFolder);
				string savefolder = Path.GetFullPath(_config.MailSaveFolder);

				Disk.SafeCreateDirectory(savefolder);

				foreach (KeyValuePair<string, string> pair in lstheaders)
				{
					// Each pair from the header provider is added to the message before it is
					// saved.
					mail.AddHeader(pair.Key, pair.Value, true);
				}

				return _saveProvider.Save(mail, tempfolder, savefolder);

			}
			catch (Exception e)
			{
				Log.LogError(e, $"SaveMailFile() @ ID:{Id} State:{_stateMachine.State} Email:{_config.EmailAddress} Folder:{_config.Folders[0].Path} Subject:{mail.Subject} Exception");
			}
			return new List<string>();
		}

        private void EnterPolling()
		{
			// Setup a poll busy wait
			if (_config.Folders.Count == 1 && _config.IdleMode != IdleMode.Poll && _imapProvider.IsIdleSupported)
			{
				// Startup a timer which when called will attempt to IDLE on the mail server.  IDLE holds
				// open a connection to the mail server and listens for mail to show up.  The mail server
				// terminates the connection after a while.  This is normal.
				// On mail server termination of the IDLE connection, or termination of the connection from
				// our side, an exception is thrown.  Also an exception is thrown if the connection fails
				// for some other reason.  When an exception happens the ImapWorker is required to reconnect
				// and resume IDLE processing.
				if (_newMailListenerTimer == null)
				{
					// The timers are created once, with intervals taken from the configuration in
					// force at that moment. A later Config() does not change those intervals.
					_newMailListenerTimer = new Timer();

					_newMailListenerTimer.Elapsed += BeginIdle;
					// When this timer fires, the current IDLE ends and a fresh list pass follows.
					// This refreshes the connection before the server drops it.
					_newMailListenerTimer.Interval = _config.NewMailPushInterval.TotalMilliseconds;
				}

				// Halt the timer in case it's evaluating.
				if (_newMailListenerTimer.Enabled)
				{
					_newMailListenerTimer.Stop();
				}

				// Start the IDLE listener
				_newMailListenerTimer.Start();

				try
				{
					Log.LogDebug("BeginIdleTimer @ ID:{0} State:{1} Email:{2} Folder:{3}", Id,
						_stateMachine.State, _config.EmailAddress, _config.Folders[0].Path);

					// Reset the delegate for the IDLE callback.
					_idleCompletedAction = null;
					_idleCompletionRequired = false;

					// Start IDLE
					_imapProvider.BeginIdle(EndIdle, null);
				}
				catch (Exception e)
				{
					Log.LogError(e, $"Exception @ ID:{Id} State:{_stateMachine.State} Email:{_config.EmailAddress} Folder:{_config.Folders[0].Path}");

					// Set state to immediately go AFTER (as opposed to yield, which would force wait for another run cycle)
					_stateMachine.Fire(Trigger.Exception);
					return;
				}
			}
			else
			{
				// Setup a traditional poll based timer
				if (_pollTimer == null)
				{
					_pollTimer = new Timer();

					_pollTimer.Elapsed += TimedPoll;
					_pollTimer.Interval = _config.NewMailPollInterval.TotalMilliseconds;
				}

				// Start the traditional new mail poll timer
				Log.LogDebug("StartDelayTimer @ ID:{0} State:{1} Email:{2} Folder:{3}", Id, _stateMachine.State,
					_config.EmailAddress, _config.Folders[0].Path);
				_pollTimer.Start();
			}

			// Setup an inter-poll timer
			if (_interTimer == null)
			{
				// A one-second single check of _stop after entering Idle. It is stopped when it
				// fires, so it does not repeat while the worker waits.
				_interTimer = new Timer(_sleep.TotalMilliseconds);
				_interTimer.Elapsed += CheckInterTimer;
			}

			_interTimer.Start();
		}

        private void CheckInterTimer(object sender, ElapsedEventArgs e)
        {
            using (TimedLock.Lock(_syncObject))
            {
                // Stopped on first firing, so this check runs only once per Idle entry.
                _interTimer.Stop();

                if (_stop)
                {
                    _stateMachine.Fire(Trigger.GoStop);
                }
            }
        }

        private void BeginIdle(object sender, ElapsedEventArgs e)
        {
            using (TimedLock.Lock(_syncObject))
            {
                _newMailListenerTimer.Stop();
                _interTimer.Stop();

                // New mail push timer completed, move to next state (which will restart the
                // IDLE on the IMAP server).
                Log.LogDebug("EndPollTimer @ ID:{0} State:{1} Email:{2} Folder:{3}", Id,
                    _stateMachine.State, _config.EmailAddress, _config.Folders[0].Path);

                // Only fires if IDLE is still active. If IDLE has already ended, EndIdle handles
                // the transition instead.
                if (_imapProvider.IsIdle)
                {
                    _stateMachine.Fire(Trigger.GoIdle);
                }
            }
        }

        private void TimedPoll(object sender, ElapsedEventArgs e)
        {
            using (TimedLock.Lock(_syncObject))
            {
                _pollTimer.Stop();
                _interTimer.Stop();

                // New mail poll timer completed, move to next state (which will tell the IMAP server to
                // check for new mail).
                Log.LogDebug("EndPollTimer @ ID:{0} State:{1} Email:{2} Folder:{3}", Id,
                    _stateMachine.State, _config.EmailAddress, _config.Folders[0].Path);

                _stateMachine.Fire(Trigger.GoDownloadList);
            }
        }

        /// <summary>
        /// The callback and the flag are stored before StopIdle, because EndIdle runs on the
        /// provider's completion thread and reads them. Pass cancel as true when the callback must
        /// still run even if EndIdle fails.
        /// </summary>
        private void ReturnFromIdle(Action w, bool cancel = false)
		{
			try
			{
				Log.LogDebug("StopIdle @ ID:{0} State:{1} Email:{2} Folder:{3}", Id, _stateMachine.State,
					_config.EmailAddress, _config.Folders[0].Path);

				_idleCompletedAction = w;
				_idleCompletionRequired = cancel;

				_imapProvider.StopIdle();
			}
			catch (Exception e)
			{
				Log.LogError(e, $"Exception @ ID:{Id} State:{_stateMachine.State} Email:{_config.EmailAddress} Folder:{_config.Folders[0].Path}");

				// Set state to immediately go AFTER (as opposed to yield, which would force wait for another run cycle)
				_stateMachine.Fire(Trigger.Exception);
			}
		}

		/// <summary>
		/// Completion callback for BeginIdle. It runs the action that ReturnFromIdle chose. With no
		/// action set, the IDLE ended without being asked to, and the worker goes to Exception to
		/// reconnect.
		/// </summary>
		private void EndIdle(IAsyncResult ar)
		{
			try
			{
				Log.LogDebug("EndIdle @ ID:{0} State:{1} Email:{2} Folder:{3}", Id, _stateMachine.State,
					_config.EmailAddress, _config.Folders[0].Path);

				_imapProvider.EndIdle();

				if (_idleCompletedAction != null)
				{
					_idleCompletedAction();
				}
				else
				{
					Log.LogError("No callback routine supplied.  Please review code.");
					_stateMachine.Fire(Trigger.Exception);
				}
			}
			catch (Exception e)
			{
				Log.LogError(e, $"Exception @ ID:{Id} State:{_stateMachine.State} Email:{_config.EmailAddress} Folder:{_config.Folders[0].Path}");

				// Set state to immediately go AFTER (as opposed to yield, which would force wait for another run cycle)
				_stateMachine.Fire(Trigger.Exception);

				// Some clean up in case the exception occurred after the Stop() action was set.
				if (_idleCompletionRequired && _idleCompletedAction != null)
				{
					_idleCompletedAction();
				}
			}
		}

		private void EnterGoingToDownloadList()
		{
			// Halt new mail timer.
			_newMailListenerTimer.Stop();

			if (_stop)
			{
				_stateMachine.Fire(Trigger.GoStop);
				return;
			}

			// Break out of Idle
			ReturnFromIdle(Capture_GoingToDownloadList, false);
		}

        private void Capture_GoingToDownloadList()
        {
            // Our work is done here. Move to Downloading state.
            _stateMachine.Fire(Trigger.GoDownloadList);
        }

        private void EnterRestartingIdle()
        {
            if (_stop)
            {
                _stateMachine.Fire(Trigger.GoStop);
                return;
            }

            // Break out of Idle
            ReturnFromIdle(Capture_RestartingIdle, false);
        }

        private void Capture_RestartingIdle()
        {
            // Our work is done here. Move to Downloading state.
            _stateMachine.Fire(Trigger.GoDownloadList);
        }

        private void EnterException()
        {
            // Leave IDLE first when it is active.
            if (!_imapProvider.IsDisposed && _imapProvider.IsIdle)
            {
                ReturnFromIdle(EnterExceptionReturn, true);
            }
            else
            {
                EnterExceptionReturn();
            }
        }

        private void EnterExceptionReturn()
        {
            if (_stop)
            {
                _stateMachine.Fire(Trigger.GoStop);
                return;
            }

            // Get rid of current connection
            DisposeConnection();
            DisposeImap();

            // Reconnect after the retry interval
            LocalRetryLater(Trigger.GoConnect, _config.ErrorRetryInterval.TotalMilliseconds);
        }

        private void DisposeConnection()
        {
            // Log out from the mail server.
            if (!_imapProvider.IsDisposed)
            {
                try
                {
                    using (new MeasureExecutionTime($"Logout @ ID:{Id} State:{_stateMachine.State} Email:{_config.EmailAddress} Folder:{_config.Folders[0].Path}"))
                    {
                        _imapProvider.Disconnect();
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(e, $"Dispose @ ID:{Id} State:{_stateMachine.State} Email:{_config.EmailAddress} Folder:{_config.Folders[0].Path}");
                }
            }
        }

        private void EnterStopping()
        {
            // Halt the timers so that they will not fire while we are shutting down.
            // Also redundant null checks in case no timers were created in the first place.
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
            }

            if (_newMailListenerTimer != null)
            {
                _newMailListenerTimer.Stop();
            }

            // Leave IDLE first when it is active.
            if (!_imapProvider.IsDisposed && _imapProvider.IsIdle)
            {
                ReturnFromIdle(EnterStoppingReturn, true);
            }
            else
            {
                EnterStoppingReturn();
            }
        }

        private void EnterStoppingReturn()
        {
            DisposeConnection();
            DisposeImap();
            // Only the first folder's header cache is cleared.
            FlushUidCache();
            RaiseStoppedEvent();

            // Move to Stopped state.
            _stateMachine.Fire(Trigger.GoStopped);
        }

        /// <summary>
        /// Dispose IMAP connection object.
        /// </summary>
        private void DisposeImap()
        {
            if (!_imapProvider.IsDisposed)
            {
                try
                {
                    _imapProvider.Dispose();
                }
                catch (Exception e)
                {
                    Log.LogError(e, $"DisposeImap @ ID:{Id} State:{_stateMachine.State} Email:{_config.EmailAddress} Folder:{_config.Folders[0].Path}");
                }
            }
        }

        /// <summary>
        /// Empties the uid header cache for a specified email address/folder.  This allows fresh
        /// downloads again.
        /// </summary>
        private void FlushUidCache()
        {
            try
            {
                _uidProvider.ClearHeaderCache(_config.EmailAddress, _config.Folders[0].Path);
            }
            catch (Exception e)
            {
                Log.LogError(e, $"FlushUidCache @ ID:{Id} State:{_stateMachine.State} Email:{_config.EmailAddress} Folder:{_config.Folders[0].Path}");
            }
        }

        /// <summary>
        /// Starts a local delay for a given state, which after the delay causes a re-trigger.
        /// </summary>
        /// <param name="delayedTrigger"></param>
        /// <param name="delay"></param>
        private void LocalRetryLater(Trigger delayedTrigger, double delay = 0)
        {
            var parms = new RetryParms();
            parms.SetTrigger(delayedTrigger);
            parms.SetDelay(delay);

            Thread delayedRetry = new Thread(LocalDelayThread)
            {
                Name = "LocalDelayThread",
                IsBackground = true
            };

            delayedRetry.Start(parms);
        }

        private class RetryParms
        {
            private Trigger _trigger;
            private double _delay;

            public Trigger GetTrigger()
            {
                return _trigger;
            }

            public void SetTrigger(Trigger trigger)
            {
                _trigger = trigger;
            }

            public double GetDelay()
            {
                return _delay;
            }

            public void SetDelay(double delay)
            {
                _delay = delay;
            }
        }

        /// <summary>
        /// Trigger delayed retry method.
        /// </summary>
        /// <param name="parm">When called from LocalRetryLater, this will be RetryParms class instance.</param>
        private void LocalDelayThread(object parm)
        {
            // Break the RetryParms parameter object into its parts
            var parms = (RetryParms) parm;
            var trigger = parms.GetTrigger();
            var delay = parms.GetDelay();

            // Wait for the requested delay.
            Thread.Sleep(TimeSpan.FromMilliseconds(delay));

            // When wait is completed, move retry state to the next state defined in LocalRetryLater.
            _stateMachine.Fire(trigger);
        }


        /// <summary>
        /// Always reports a connection.
        /// </summary>
        public bool IsConnected => true;

        public void Config(MailWorkerConfig config)
        {
            _nextConfig = config;

            // Use trigger rather than direct call to cause preconditional switch processing.
            _stateMachine.Fire(Trigger.Configure);
        }

        public void Start()
        {
            // Run the start-up on its own thread.
            Thread instance = new Thread(this.Capture_Start)
            {
                Name = $"ImapWorkerThread_{Id}",
                IsBackground = true
            };
            // The whole first run, from connecting through the first download, happens on this
            // thread, so Start() returns at once.
            instance.Start();

            // Reads _nextConfig, so Config() must have been called before Start(), or this line
            // throws.
            Log.LogDebug("Start: Email:{0} Folder:{1}", _nextConfig.EmailAddress, _nextConfig.Folders[0].Path);
        }

        private void Capture_Start()
        {
            // The stop flag is cleared before connecting, so a worker stopped earlier can run
            // again.
            _stop = false;
            _stateMachine.Fire(Trigger.GoConnect);
        }

        /// <summary>
        /// Stop communication with mail server.
        /// </summary>
        public void Stop()
        {
            // Instruct to Quit when last cycle completes
            this._stop = true;
        }


        #region Watched events in Provider
        private void WireProviderEvents()
        {
            _imapProvider.MessageStatus += MessageStatusEventHandler;
            _imapProvider.ServerStatus += ServerStatusEventHandler;
            _imapProvider.ErrorOccurred += ErrorEventHandler;
        }
        #endregion

        #region Externalized events
        public event EventHandler Started;
        public event EventHandler Stopped;

        /// <summary>
        ///     Event handler for a NewMail arrived.
        /// </summary>
        public event EventHandler<NewMailEventArgs> NewMail;

        /// <summary>
        ///     Event handler for a DeleteMail signal.
        /// </summary>
        public event EventHandler<DeleteMailEventArgs> DeleteMail;
        #endregion

        public DateTime LastActivity { get; private set; }

		public int Priority
		{
			get { return _priority; }
			set { _priority = value; }
		}

		/// <summary>
		/// Returns true if the worker is the Inbox and false otherwise
		/// </summary>
		public bool IsInbox => _config != null && _config.IsInbox;

		/// <summary>
		/// Returns the EmailAddress property of the config.
		/// </summary>
		public string EmailAddress => _config?.EmailAddress;

		/// <summary>
		/// Returns a value indicating whether the worker should be re-enqueued when the thread is stopped.
		/// </summary>
		public bool AddToWatingListAfterStop { get; set; }

        private void RaiseStartedEvent()
        {
            // Raised on a new thread so that subscribers cannot block the state machine's
            // transition.
            if (Started != null)
            {
                // We have to run from thread or we would block the model
                Thread instance = new Thread(this.Capture_Started)
                {
                    Name = $"ImapWorkerCapture_Start_{Id}_{_config.EmailAddress}_{_config.Folders[0].Path}",
                    IsBackground = true
                };
                instance.Start();
            }
        }

        private void Capture_Started()
        {
            this.Started(this, null);
        }

        private void RaiseStoppedEvent()
        {
            if (Stopped != null)
            {
                // We have to run from thread or we would block the model
                Thread instance = new Thread(this.MailWorker_Stopped)
                {
                    Name = $"ImapWorker_Stop_{Id}_{_config.EmailAddress}_{_config.Folders[0].Path}",
                    IsBackground = true
                };
                instance.Start();
            }
        }

        private void MailWorker_Stopped()
        {
            Stopped(this, null);
        }

        private void RaiseNewMailEvent(IList<string> fileNames)
        {
            if (NewMail != null)
            {
                // We have to answer the signalling thread, so we need to run this in another thread
                Thread instance = new Thread(() => this.NewMail(this, new NewMailEventArgs(fileNames)))
                {
                    Name = $"ImapWorkerCapture_NewMail_{Id}_{_config.EmailAddress}_{_config.Folders[0].Path}",
                    IsBackground = true
                };
                instance.Start();

                // We need to save the lastactivity
                this.LastActivity = DateTime.UtcNow;
            }
        }

        private void RaiseDeleteMailEvent(IMailFolder folder, IEnumerable<long> deletedUids)
        {
            if (DeleteMail != null)
            {
                // We have to answer the signalling thread, so we need to run this in another thread
                Thread instance = new Thread(() => this.DeleteMail(this, new DeleteMailEventArgs(folder,
                         deletedUids.Cast<object>().ToList())))
                {
                    Name = $"ImapWorkerCapture_DeleteMail_{Id}_{_config.EmailAddress}_{_config.Folders[0].Path}",
                    IsBackground = true
                };
                instance.Start();

                // We need to save the lastactivity
                this.LastActivity = DateTime.UtcNow;
            }
        }
    }
}
