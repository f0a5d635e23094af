/*
 * Tests the capture Scheduler as Program.CreateScheduler builds it. Two tests run the whole loop
 * against the test mail server and database. The rest check the concurrency split, the
 * priority-based swapping of workers between active, waiting and pending-stop queues, account
 * updates, pause and resume, and config hashing. Unit tests fill the queues directly with
 * FakeWorker, which records Start and Stop and raises Stopped only when told, so each test decides
 * when a stopped worker returns. Every test but the hashing one calls UseDatabase first, because
 * CreateScheduler takes its connection string.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MimeKit;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Mail;
using Xunit;

namespace PELDEBEX.ServerCluster.Email.Capture.Tests
{
    /// <summary>
    /// The Scheduler as Program.CreateScheduler joins it.
    /// </summary>
    public class SchedulerTests
    {
        /// <summary>
        /// The inbox limit of 7 and the other limit of 3 are what the concurrency test reasons
        /// about. The lock test turns DownloadEmailFromServer off.
        /// </summary>
        private static readonly NameValueCollection Settings = new NameValueCollection
        {
            { "DownloadEmailFromServer", "true" },
            { "MaxInboxEmailCaptureWorker", "7" },
            { "MaxOtherEmailCaptureWorker", "3" },
        };

        [Fact]
        public void ProgramCapturesTheImapAndPop3Mailboxes()
        {
            TestEnvironment.UseDatabase();
            using (var session = Database.SessionFactory.OpenSession())
            {
                // Folder rows are deleted before the accounts they belong to, so the two accounts
                // saved below are the only ones the loop can find.
                session.CreateSQLQuery("DELETE FROM email_account_incoming_folder; DELETE FROM email_account_outgoing_folder; DELETE FROM email_account").ExecuteUpdate();
            }
            var now = DateTimeOffset.UtcNow;
            // capture1 gets two messages and capture2 one, which matches the counts awaited below.
            TestEnvironment.FillMailbox("capture1", now.AddMinutes(-2), now.AddMinutes(-1));
            TestEnvironment.FillMailbox("capture2", now.AddMinutes(-1));
            // The address comes from NewCaptureFolder, and SavedFrom matches saved files against
            // it.
            var imap = Account(TestEnvironment.NewCaptureFolder("INBOX"), MailProtocol.IMAP, "capture1", TestEnvironment.ImapPort);
            imap.IncomingFolders.Add(new ImapFolder { Path = "INBOX" });
            var pop3 = Account(TestEnvironment.NewCaptureFolder("8086"), MailProtocol.POP3, "capture2", TestEnvironment.Pop3Port);
            new ObjectDao<EmailAccount>().Save(imap);
            new ObjectDao<EmailAccount>().Save(pop3);

            var scheduler = Program.CreateScheduler(Settings, TestEnvironment.ConnectionString);
            scheduler.Start();
            try
            {
                // Counts saved .eml files by their X-DownloadFromEmailAccount header until both
                // accounts reach their mailbox's count. Stop runs even when the wait fails.
                Assert.True(TestEnvironment.Until(() => SavedFrom(imap.EmailAddress) == 2 && SavedFrom(pop3.EmailAddress) == 1, 60));
            }
            finally
            {
                scheduler.Stop();
            }
        }

        [Fact]
        public void MaxConcurrencyInboxWorkerSplitsTheSharedLimit()
        {
            var scheduler = NewScheduler();

            // Everything fits in 7 + 3, or the inbox workers fit in their own 7.
            Assert.Equal(5, scheduler.GetMaxConcurrencyInboxWorker(5, 5));
            // 6 fits in the inbox's own 7, so the 20 others take nothing from it.
            Assert.Equal(6, scheduler.GetMaxConcurrencyInboxWorker(6, 20));
            // One slot is kept for every five other workers, rounded up...
            Assert.Equal(8, scheduler.GetMaxConcurrencyInboxWorker(12, 6));
            // With no others, all 10 slots go to the inbox.
            Assert.Equal(10, scheduler.GetMaxConcurrencyInboxWorker(12, 0));
            // ...until the others need their whole share.
            Assert.Equal(7, scheduler.GetMaxConcurrencyInboxWorker(12, 15));
        }

        [Fact]
        public void SwitchWorkerStartsTheLeastRunAndSwapsThemIn()
        {
            var scheduler = NewScheduler();
            // Priorities 3, 1 and 2. With two slots, the lowest, 1 and 2, start.
            var waiting = new[] { new FakeWorker(3), new FakeWorker(1), new FakeWorker(2) };
            Fill(scheduler.InboxWaitingList, waiting);

            scheduler.SwitchWorker(scheduler.InboxActiveList, scheduler.InboxWaitingList, 2);

            Assert.Equal(new[] { waiting[1], waiting[2] }, scheduler.InboxActiveList.OrderBy(w => w.Priority));
            Assert.True(waiting[1].Running && waiting[2].Running && !waiting[0].Running);

            // The active worker of priority 2 plus one reaches the waiting one of 3: they swap.
            scheduler.SwitchWorker(scheduler.InboxActiveList, scheduler.InboxWaitingList, 2);

            // The swapped-out worker is stopped, but it stays in PendingStopList until it raises
            // Stopped, so it is not yet waiting.
            Assert.False(waiting[2].Running);
            Assert.Equal(new IMailWorker[] { waiting[2] }, scheduler.PendingStopList);
            Assert.Equal(new IMailWorker[] { waiting[1], waiting[0] }, scheduler.InboxActiveList.OrderBy(w => w.Priority));
            Assert.True(waiting[0].Running);

            // Once stopped, it waits again, one point higher.
            waiting[2].RaiseStopped();
            Assert.Empty(scheduler.PendingStopList);
            // Its priority 2 is now 3, the same as the worker it made way for.
            Assert.Equal(3, Assert.Single(scheduler.InboxWaitingList).Priority);
        }

        [Fact]
        public void SwitchWorkerKeepsAWorkerThatRanLessAndRaisesItsPriority()
        {
            var scheduler = NewScheduler();
            var active = new FakeWorker(4);
            var waiting = new FakeWorker(6);
            Fill(scheduler.InboxActiveList, active);
            Fill(scheduler.InboxWaitingList, waiting);

            // 4 + 1 = 5 is still below the waiting 6, so nothing swaps. The active worker keeps
            // running and its priority becomes 5.
            scheduler.SwitchWorker(scheduler.InboxActiveList, scheduler.InboxWaitingList, 1);

            Assert.Same(active, Assert.Single(scheduler.InboxActiveList));
            Assert.Equal(5, active.Priority);
            Assert.Same(waiting, Assert.Single(scheduler.InboxWaitingList));
            Assert.False(waiting.Running);
        }

        [Fact]
        public void SwitchWorkerStopsTheMostRunWorkersOverTheLimit()
        {
            var scheduler = NewScheduler();
            var active = new[] { new FakeWorker(1), new FakeWorker(2), new FakeWorker(3) };
            Fill(scheduler.OtherActiveList, active);

            // With a limit of 1 and three active, the highest, 3 and then 2, are stopped in that
            // order.
            scheduler.SwitchWorker(scheduler.OtherActiveList, scheduler.OtherWaitingList, 1);

            Assert.Same(active[0], Assert.Single(scheduler.OtherActiveList));
            Assert.Equal(new IMailWorker[] { active[2], active[1] }, scheduler.PendingStopList);
            Assert.True(active[1].StopCalled && active[2].StopCalled && !active[0].StopCalled);

            // A worker that raises Stopped within Stop is not left behind in PendingStopList.
            var atOnce = new FakeWorker(0) { StopsAtOnce = true };
            Fill(scheduler.InboxActiveList, atOnce);
            // A limit of 0 stops the only inbox worker. Because it raises Stopped within Stop, it
            // lands straight in InboxWaitingList, and the earlier pending pair is untouched.
            scheduler.SwitchWorker(scheduler.InboxActiveList, scheduler.InboxWaitingList, 0);
            Assert.Equal(new IMailWorker[] { active[2], active[1] }, scheduler.PendingStopList);
            Assert.Same(atOnce, Assert.Single(scheduler.InboxWaitingList));
        }

        [Fact]
        public void NewWorkerGetsTheAveragePriorityOfItsGroup()
        {
            var scheduler = NewScheduler();
            // With all three queues empty, the priority is 0.
            Assert.Equal(0, scheduler.GetNewWorkerPriority(scheduler.InboxActiveList, scheduler.InboxWaitingList, scheduler.PendingStopList));

            Fill(scheduler.InboxActiveList, new FakeWorker(3));
            Fill(scheduler.InboxWaitingList, new FakeWorker(4));
            scheduler.PendingStopList.Add(new FakeWorker(4));
            // A worker that will not come back does not count.
            scheduler.PendingStopList.Add(new FakeWorker(100) { AddToWatingListAfterStop = false });

            // Active 3, waiting 4 and pending 4 sum to 11, and 11 / 3 rounds down to 3. The 100 is
            // left out.
            Assert.Equal(3, scheduler.GetNewWorkerPriority(scheduler.InboxActiveList, scheduler.InboxWaitingList, scheduler.PendingStopList));
        }

        [Fact]
        public void UpdateAccountsAddsReplacesAndRemovesWorkers()
        {
            var scheduler = NewScheduler();
            // Maps each email address to the Timestamp it was loaded with, starting empty and
            // case-insensitive.
            scheduler.Accounts = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            var accounts = ImapAndPop3Accounts();
            var imap = accounts[0];
            var pop3 = accounts[1];

            scheduler.UpdateAccounts(accounts);

            // The IMAP account's INBOX and Sent each get a worker, and the POP3 account gets one
            // inbox worker.
            Assert.Equal(2, Waiting(scheduler, imap.EmailAddress).Count);
            Assert.Single(scheduler.InboxWaitingList, w => w.EmailAddress == pop3.EmailAddress);
            Assert.Equal(new[] { imap.EmailAddress, pop3.EmailAddress }, scheduler.Accounts.Keys.OrderBy(a => a));

            // The IMAP account changed and the POP3 account is gone.
            var before = Waiting(scheduler, imap.EmailAddress);
            // A later Timestamp marks the account as changed, so all its workers are replaced. The
            // POP3 account is missing from the new list, so it loses its worker and its Accounts
            // entry.
            imap.Timestamp = imap.Timestamp.AddMinutes(1);
            scheduler.UpdateAccounts(new List<EmailAccount> { imap });

            var after = Waiting(scheduler, imap.EmailAddress);
            Assert.Equal(2, after.Count);
            Assert.Empty(after.Intersect(before));
            Assert.Empty(Waiting(scheduler, pop3.EmailAddress));
            Assert.Equal(imap.Timestamp, Assert.Single(scheduler.Accounts).Value);

            // Unchanged, it keeps its workers.
            scheduler.UpdateAccounts(new List<EmailAccount> { imap });
            // With the Timestamp unchanged, the very same worker objects remain.
            Assert.Equal(after, Waiting(scheduler, imap.EmailAddress));
        }

        [Fact]
        public void PauseAndResumeLeaveOneWorkerPerFolder()
        {
            var scheduler = NewScheduler();
            scheduler.Accounts = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            var accounts = ImapAndPop3Accounts();
            var imap = accounts[0];
            var pop3 = accounts[1];
            scheduler.UpdateAccounts(accounts);
            // A worker of a third account that runs when the pause comes.
            var running = new FakeWorker(0);
            // Registering the address makes it a known account, like those the loop loaded.
            scheduler.Accounts[running.EmailAddress] = DateTime.MinValue;
            Fill(scheduler.InboxActiveList, running);

            // Pause must stop the running worker. Raising Stopped before Resume lets it finish
            // stopping while paused.
            scheduler.Pause();
            running.RaiseStopped();
            scheduler.Resume();
            // The loop's full load after the resume.
            scheduler.Accounts = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            scheduler.UpdateAccounts(accounts);

            Assert.True(running.StopCalled);
            // The stopped worker does not come back, and the reload leaves one worker per folder:
            // two for IMAP and one for POP3, with no copies left from the first load.
            Assert.Empty(Waiting(scheduler, running.EmailAddress));
            Assert.Equal(2, Waiting(scheduler, imap.EmailAddress).Count);
            Assert.Single(Waiting(scheduler, pop3.EmailAddress));
        }

        [Fact]
        public void WhileDownloadingIsOffTheLoopLeavesTheLockToOtherCallers()
        {
            TestEnvironment.UseDatabase();
            var settings = new NameValueCollection(Settings) { ["DownloadEmailFromServer"] = "false" };
            var scheduler = Program.CreateScheduler(settings, TestEnvironment.ConnectionString);
            scheduler.Start();
            try
            {
                // Gives the scheduler loop time to start before the timing begins.
                Thread.Sleep(500);
                var watch = Stopwatch.StartNew();
                for (var i = 0; i < 5; i++)
                {
                    scheduler.Resume();
                }
                // Five Resume calls must finish within a second in all. That holds only if the
                // loop, with downloading off, is not keeping what Resume waits on.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(1), watch.Elapsed.ToString());
            }
            finally
            {
                scheduler.Stop();
            }
        }

        [Fact]
        public void EqualConfigsAndNewMailArgsHashAlike()
        {
            // The Scheduler makes each folder's config as a deep copy, with a list of its own.
            var config = new MailWorkerConfig { EmailAddress = "imap@capture.test" };
            config.Folders.Add(new MailFolder { Path = "INBOX", Direction = EmailDirection.Incoming });
            // The clone is a separate object, so the set keeps one entry only if equality and
            // hashing compare contents, including the Folders list.
            Assert.Single(new HashSet<MailWorkerConfig> { config, config.Clone() });
            // The same holds for NewMailEventArgs built from two separate lists of equal file
            // names.
            Assert.Single(new HashSet<NewMailEventArgs> { new NewMailEventArgs(new List<string> { "a.eml" }), new NewMailEventArgs(new List<string> { "a.eml" }) });
        }

        private static Scheduler NewScheduler()
        {
            // Each test gets its own Scheduler over the test database.
            TestEnvironment.UseDatabase();
            return Program.CreateScheduler(Settings, TestEnvironment.ConnectionString);
        }

        private static EmailAccount Account(string emailAddress, MailProtocol protocol, string user, int port)
        {
            // Every account starts with the same Timestamp, polls every second and connects
            // without TLS. Both protocols use the ImapServer host and are told apart by port.
            return new EmailAccount
            {
                EmailAddress = emailAddress,
                Timestamp = new DateTime(2026, 1, 1),
                IncomingServer = new EmailServer { Protocol = protocol, Name = TestEnvironment.ImapServer, Port = port, SslMode = SslStartupMode.None },
                CheckIntervalBySeconds = 1,
                Username = user,
                Password = TestEnvironment.Password,
                StartDownloadDate = new DateTime(2024, 1, 1),
            };
        }

        /// <summary>
        /// An IMAP account with INBOX and Sent, and a POP3 account.
        /// </summary>
        private static List<EmailAccount> ImapAndPop3Accounts()
        {
            var imap = Account("imap@capture.test", MailProtocol.IMAP, "capture1", TestEnvironment.ImapPort);
            imap.IncomingFolders.Add(new ImapFolder { Path = "INBOX" });
            imap.OutgoingFolders.Add(new ImapFolder { Path = "Sent" });
            var pop3 = Account("pop3@capture.test", MailProtocol.POP3, "capture2", TestEnvironment.Pop3Port);
            return new List<EmailAccount> { imap, pop3 };
        }

        private static List<IMailWorker> Waiting(Scheduler scheduler, string emailAddress)
        {
            // An account's waiting workers can be in either the inbox queue or the other queue.
            return scheduler.InboxWaitingList.Concat(scheduler.OtherWaitingList).Where(w => w.EmailAddress == emailAddress).ToList();
        }

        private static int SavedFrom(string emailAddress)
        {
            // The folder where captured mail is written. Until it exists, nothing has been saved.
            var folder = Path.GetFullPath(new EmailCaptureConfig(null).MailFolder);
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.eml").Count(f => MimeMessage.Load(f).Headers["X-DownloadFromEmailAccount"] == emailAddress)
                : 0;
        }

        private static void Fill(PELDEBEX.Utils.Collection.IQueue<IMailWorker> queue, params IMailWorker[] workers)
        {
            foreach (var worker in workers)
            {
                queue.Enqueue(worker);
            }
        }

        /// <summary>
        /// A worker that only notes what the Scheduler does to it; Stopped comes when the test says.
        /// </summary>
        private sealed class FakeWorker : IMailWorker
        {
            public FakeWorker(int priority)
            {
                Priority = priority;
                // True by default, so a stopped fake returns to waiting. The priority test sets it
                // false.
                AddToWatingListAfterStop = true;
            }

            public int Id { get; set; }
            public DateTime LastActivity => DateTime.MinValue;
            public int Priority { get; set; }
            public bool IsInbox => true;
            /// <summary>
            /// Every fake shares this one address and counts as an inbox worker.
            /// </summary>
            public string EmailAddress => "fake@capture.test";
            public bool AddToWatingListAfterStop { get; set; }
            public bool Running { get; private set; }
            public bool StopCalled { get; private set; }
            /// <summary>
            /// When set, Stopped is raised inside Stop, so the Scheduler has to handle it before
            /// Stop returns.
            /// </summary>
            public bool StopsAtOnce { get; set; }
            public event EventHandler Stopped;
            /// <summary>
            /// These events accept handlers and drop them, because no test raises them.
            /// </summary>
            public event EventHandler Started { add { } remove { } }
            public event EventHandler<NewMailEventArgs> NewMail { add { } remove { } }
            public event EventHandler<DeleteMailEventArgs> DeleteMail { add { } remove { } }

            public void Config(MailWorkerConfig config)
            {
            }

            public void Start()
            {
                // Start and Stop only toggle the flags that the tests read back.
                Running = true;
            }

            public void Stop()
            {
                Running = false;
                StopCalled = true;
                if (StopsAtOnce)
                {
                    RaiseStopped();
                }
            }

            public void RaiseStopped()
            {
                Stopped?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
