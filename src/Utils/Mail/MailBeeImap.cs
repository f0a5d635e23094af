/*
 * Adapts MailKit's IMAP client to the capture's IImapProvider. A caller selects a folder, searches
 * it for UIDs, cuts them into batches, fetches headers or whole messages by UID-set text, flags
 * them deleted and closes the folder to expunge. Every folder call goes through m_folder, so
 * SelectFolder has to come first, and each protocol call is wrapped in the base class's Run. IDLE
 * runs on a long-running task that shares m_idleDone, m_idleError and m_isIdle with StopIdle,
 * EndIdle and IsIdle, and it forwards folder count changes as MessageStatus events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;

namespace PELDEBEX.Utils.Mail
{
    /// <summary>
    /// The project's IMAP adapter: hands the protocol work to MailKit's ImapClient. Message sets
    /// are IMAP UID sets such as "1:3,7".
    /// </summary>
    public class MailBeeImap : MailBeeClient<ImapClient>, IImapProvider
    {
        /// <summary>
        /// Summaries fetch only UID, INTERNALDATE and size, and DownloadEntireMessages fetches each
        /// body separately by UID.
        /// </summary>
        private const MessageSummaryItems SummaryItems =
            MessageSummaryItems.UniqueId | MessageSummaryItems.InternalDate | MessageSummaryItems.Size;
        /// <summary>
        /// New clears it and SelectFolder sets it. GetFolder assigns it before Open runs, so a
        /// refused Open still leaves it pointing at that folder.
        /// </summary>
        private MailKit.IMailFolder m_folder;
        /// <summary>
        /// StopIdle cancels it to end the running Client.Idle, and each BeginIdle replaces it.
        /// </summary>
        private CancellationTokenSource m_idleDone;
        /// <summary>
        /// Holds what ended the last IDLE task with an exception. BeginIdle resets it and EndIdle
        /// rethrows it.
        /// </summary>
        private Exception m_idleError;
        /// <summary>
        /// The idle task writes it and other threads read it through IsIdle.
        /// </summary>
        private volatile bool m_isIdle;

        public event EventHandler<ImapMessageStatusEventArgs> MessageStatus;
        public event EventHandler<ImapServerStatusEventArgs> ServerStatus;

        public override void New()
        {
            base.New();
            // A fresh session has no selected folder.
            m_folder = null;
            // Each server ALERT is passed on as ServerStatus with the alert text.
            Client.Alert += (sender, e) => ServerStatus?.Invoke(this, new ImapServerStatusEventArgs(true, e.Message));
        }

        /// <summary>
        /// Opens the folder for reading and writing; false when it does not exist or the server
        /// refuses it.
        /// </summary>
        public bool SelectFolder(string path)
        {
            return Run(() =>
            {
                try
                {
                    // GetFolder throws FolderNotFoundException for an unknown path, and a folder
                    // the server will not open fails in Open with ImapCommandException. Both give
                    // false, and any other exception leaves through Run.
                    m_folder = Client.GetFolder(path);
                    m_folder.Open(FolderAccess.ReadWrite);
                    return true;
                }
                catch (FolderNotFoundException)
                {
                    return false;
                }
                catch (ImapCommandException)
                {
                    return false;
                }
            });
        }

        public IList<long> Search()
        {
            // SEARCH ALL returns every UID in the selected folder, and the uint ids are widened to
            // long for the interface.
            return Run(() => m_folder.Search(SearchQuery.All).Select(uid => (long)uid.Id).ToList());
        }

        public IList<IList<long>> GetBatchUidSet(IList<long> uids, int count)
        {
            // Every size counts as 0 against a limit of long.MaxValue, and any two UIDs may join a
            // batch, so only count cuts the batches.
            return Batch(uids, count, long.MaxValue, uid => 0, (last, next) => true);
        }

        public string GetMessageIndexSet(IList<long> uids)
        {
            // UIDs are narrowed to uint and rendered in ascending order, and consecutive ids
            // become ranges, so 3 and 4 give "3:4".
            return new UniqueIdSet(uids.Select(uid => new UniqueId((uint)uid)), SortOrder.Ascending).ToString();
        }

        /// <summary>
        /// Each message's UID, INTERNALDATE (in UTC) and size.
        /// </summary>
        public IList<MailHeader> DownloadMailHeaders(string messageSet)
        {
            // INTERNALDATE is turned into UTC, and a size the server did not return becomes 0.
            return Run(() => Summaries(messageSet)
                .Select(s => new MailHeader(UidText(s), s.InternalDate.Value.UtcDateTime, s.Size ?? 0))
                .ToList());
        }

        public IList<IList<long>> GetBatchDownloadSet(IList<MailHeader> headers, int count, long size)
        {
            // Batches are limited by count and by summed Size, then the UID text is parsed back to
            // long. With count 2 and size 30, sizes 10, 50, 10, 10 and 10 give {1}, {2}, {3,4} and
            // {5}, so the 50-byte message goes alone.
            return Batch(headers, count, size, header => header.Size, (last, next) => true)
                .Select(batch => (IList<long>)batch.Select(header => Convert.ToInt64(header.Uid, CultureInfo.InvariantCulture)).ToList())
                .ToList();
        }

        public IList<IMailMessage> DownloadEntireMessages(string messageSet)
        {
            // One FETCH supplies UID, date and size, then each body is downloaded with its own
            // GetMessage by UID.
            return Run(() => Summaries(messageSet)
                .Select(s => (IMailMessage)new MailMessage(m_folder.GetMessage(s.UniqueId), UidText(s),
                    s.InternalDate.Value.UtcDateTime, s.Size ?? 0))
                .ToList());
        }

        /// <summary>
        /// Marks the messages deleted; CloseFolder expunges them.
        /// </summary>
        public void DeleteMessages(string messageSet)
        {
            Run(() =>
            {
                // The true argument asks the server not to echo the new flags back.
                m_folder.AddFlags(ParseSet(messageSet), MessageFlags.Deleted, true);
                return true;
            });
        }

        public void CloseFolder()
        {
            Run(() =>
            {
                // Closing with true expunges every message flagged Deleted, which completes
                // DeleteMessages.
                m_folder.Close(true);
                return true;
            });
        }

        /// <summary>
        /// Read from the capabilities the server announced for this connection.
        /// </summary>
        public bool IsIdleSupported => Client.Capabilities.HasFlag(ImapCapabilities.Idle);

        public bool IsIdle => m_isIdle;

        /// <summary>
        /// Idles on the folder last selected, on a thread of its own, until StopIdle, a failure or
        /// the server ends it; then calls back. A new message meanwhile raises MessageStatus.
        /// </summary>
        public IAsyncResult BeginIdle(AsyncCallback callback, object state)
        {
            // The folder may have been closed by CloseFolder, and CountChanged only fires while it
            // is open.
            if (!m_folder.IsOpen)
            {
                m_folder.Open(FolderAccess.ReadWrite);
            }

            // The token source and folder are kept in locals, so this task keeps its own pair even
            // if a later BeginIdle replaces the fields.
            var done = m_idleDone = new CancellationTokenSource();
            var folder = m_folder;
            m_idleError = null;
            // The handler is attached before the task starts and removed in its finally, so
            // new-message events pass on only while this IDLE runs.
            folder.CountChanged += OnCountChanged;
            m_isIdle = true;
            // LongRunning gives the blocking Client.Idle its own thread. Exceptions are caught
            // into m_idleError rather than faulting the task, and EndIdle reports them.
            var idle = Task.Factory.StartNew(s =>
            {
                try
                {
                    Run(() =>
                    {
                        Client.Idle(done.Token);
                        return true;
                    });
                }
                catch (Exception e)
                {
                    m_idleError = e;
                }
                finally
                {
                    folder.CountChanged -= OnCountChanged;
                    m_isIdle = false;
                }
            }, state, TaskCreationOptions.LongRunning);
            // The callback gets the idle task itself as its IAsyncResult, and it runs after the
            // finally has cleared m_isIdle.
            idle.ContinueWith(task => callback?.Invoke(task), TaskContinuationOptions.LongRunning);
            return idle;
        }

        /// <summary>
        /// Throws what ended the last IDLE, if it failed.
        /// </summary>
        public void EndIdle()
        {
            if (m_idleError != null)
            {
                // Rethrows with the original stack trace. An IDLE ended through the done token
                // returns normally from Client.Idle, so it leaves m_idleError null.
                ExceptionDispatchInfo.Capture(m_idleError).Throw();
            }
        }

        public void StopIdle()
        {
            // Before the first BeginIdle there is nothing to cancel.
            m_idleDone?.Cancel();
        }

        private void OnCountChanged(object sender, EventArgs e)
        {
            MessageStatus?.Invoke(this, new ImapMessageStatusEventArgs("168"));
        }

        private IList<IMessageSummary> Summaries(string messageSet)
        {
            return m_folder.Fetch(ParseSet(messageSet), SummaryItems);
        }

        private static UniqueIdSet ParseSet(string messageSet)
        {
            UniqueIdSet.TryParse(messageSet, out var set);
            return set;
        }

        private static string UidText(IMessageSummary summary)
        {
            // UIDs are kept as invariant text, and GetBatchDownloadSet parses them back with the
            // same culture.
            return summary.UniqueId.Id.ToString(CultureInfo.InvariantCulture);
        }
    }
}
