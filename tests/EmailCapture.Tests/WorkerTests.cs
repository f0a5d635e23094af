/*
 * Runs complete mail workers from MailWorkerFactory against the local server, once for IMAP and
 * once for POP3. Each run goes through WorkerRun, which creates a fresh capture folder and save
 * folder, starts the worker, and queues its NewMail, DeleteMail and Stopped events. Tests seed the
 * shared user's INBOX with TestEnvironment.FillMailbox, then poll with TestEnvironment.Until for
 * events, saved .eml files, capture rows or logged errors. Every test uses the same mailbox, so
 * they depend on the assembly setting that turns off parallel runs. Disposing WorkerRun waits for
 * Stopped, so a worker does not outlive its test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MimeKit;
using PELDEBEX.ServerCluster.Email.Capture;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.Utils.Common;
using Xunit;

namespace PELDEBEX.ServerCluster.Email.Capture.Tests
{
    /// <summary>
    /// ImapWorker and Pop3Worker as MailWorkerFactory builds them, against Dovecot, with the real
    /// UidProvider and database.
    /// </summary>
    public class WorkerTests
    {
        private const string User = "capture1";
        private static readonly DateTime Start = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        [Theory]
        [InlineData(MailProtocol.IMAP)]
        [InlineData(MailProtocol.POP3)]
        public void SavesNewMailOnceAndWaitsForMore(MailProtocol protocol)
        {
            var now = DateTimeOffset.UtcNow;
            // Two recent messages and one dated 2020, which is before Start (2024).
            TestEnvironment.FillMailbox(User, now.AddMinutes(-2), now.AddMinutes(-1), new DateTimeOffset(2020, 5, 1, 0, 0, 0, TimeSpan.Zero));
            var userId = Guid.NewGuid();
            using (var run = new WorkerRun(protocol, config => config.UserId = userId))
            {
                // The first pass raises a single NewMail carrying both recent messages.
                Assert.True(TestEnvironment.Until(() => run.NewMail.Count == 1));
                var paths = run.NewMail.Single().Paths;
                Assert.Equal(2, paths.Count);
                // SavedFiles is sorted, so the event's paths are sorted too before the comparison.
                Assert.Equal(paths.OrderBy(p => p), run.SavedFiles());
                foreach (var message in paths.Select(p => MimeMessage.Load(p)))
                {
                    // Each saved file carries the capture address, the folder's direction and the
                    // configured user id as headers.
                    Assert.Equal(run.Config.EmailAddress, message.Headers["X-DownloadFromEmailAccount"]);
                    Assert.Equal("Incoming", message.Headers["X-EmailDirection"]);
                    Assert.Equal(userId.ToString(), message.Headers["X-EmailCaptureUserId"]);
                }
                var captures = TestEnvironment.Captures(run.Config.EmailAddress).Where(c => !c.IsRemoved).ToList();
                Assert.Equal(2, captures.Count(c => c.Status == DownloadStatus.Downloaded));
                // DateTime equality ignores Kind, so this unspecified 2020-05-01 matches the
                // stored value whatever Kind it has.
                Assert.Equal(new DateTime(2020, 5, 1), captures.Single(c => c.Status == DownloadStatus.NotDownloaded).ReceivedDate);

                // Later passes download nothing again; a new message is downloaded on its own.
                Thread.Sleep(4000);
                // After about four 1-second polls, still only the first two files exist.
                Assert.Equal(2, run.SavedFiles().Count);
                TestEnvironment.WithInbox(User, inbox => TestEnvironment.AppendMessage(inbox, DateTimeOffset.UtcNow));
                // The 15-second limit is shorter than the 30-second NewMailPushInterval set for
                // IMAP.
                Assert.True(TestEnvironment.Until(() => run.NewMail.Count == 2, 15));
                Assert.Single(run.NewMail.Last().Paths);
                Assert.Equal(3, run.SavedFiles().Count);
            }
        }

        [Theory]
        [InlineData(MailProtocol.IMAP)]
        [InlineData(MailProtocol.POP3)]
        public void DeletesDownloadedMailFromTheServer(MailProtocol protocol)
        {
            var now = DateTimeOffset.UtcNow;
            TestEnvironment.FillMailbox(User, now.AddMinutes(-2), now.AddMinutes(-1));
            using (var run = new WorkerRun(protocol, config =>
            {
                // Delete with DeleteAfter 0 makes every downloaded message eligible at once, as
                // GetDeleteUids shows with 0 in UidProviderTests.
                config.Delete = true;
                config.DeleteAfter = 0;
            }))
            {
                Assert.True(TestEnvironment.Until(() => run.DeleteMail.Count == 1));
                // Both UIDs arrive in one DeleteMail event.
                Assert.Equal(2, run.DeleteMail.Single().Uids.Count);
                Assert.True(TestEnvironment.Until(() => TestEnvironment.MailboxCount(User) == 0));
                Assert.Equal(2, run.SavedFiles().Count);
                // Both records are marked removed once the server no longer lists the messages;
                // their rows remain.
                var captures = TestEnvironment.Captures(run.Config.EmailAddress);
                Assert.Equal(2, captures.Count);
                Assert.All(captures, c => Assert.True(c.IsRemoved));
            }
        }

        [Theory]
        [InlineData(MailProtocol.IMAP)]
        [InlineData(MailProtocol.POP3)]
        public void WrongPasswordIsRetried(MailProtocol protocol)
        {
            TestEnvironment.FillMailbox(User, DateTimeOffset.UtcNow);
            using (var run = new WorkerRun(protocol, config => config.Password = "wrong"))
            {
                // One error for the first login, two for each one after it.
                Assert.True(TestEnvironment.Until(() => TestEnvironment.Errors.Count(e => e.Contains(run.Config.EmailAddress)) >= 3));
                // Login never succeeds, so nothing is downloaded.
                Assert.Empty(run.NewMail);
            }
        }

        [Theory]
        [InlineData(MailProtocol.IMAP)]
        [InlineData(MailProtocol.POP3)]
        public void MailThatCannotBeSavedIsFetchedAgainOnlyAfterTheRetryInterval(MailProtocol protocol)
        {
            TestEnvironment.FillMailbox(User, DateTimeOffset.UtcNow);
            // A file where the temp folder should be: every save fails.
            var tempFolder = TestEnvironment.NewFolder();
            // The parent must exist before a file can be written at the path that the worker
            // expects to be a directory.
            Directory.CreateDirectory(Path.GetDirectoryName(tempFolder));
            File.WriteAllText(tempFolder, "");
            using (var run = new WorkerRun(protocol, config =>
            {
                config.TempFolder = tempFolder;
                // Overrides WorkerRun's 1-second default so the wait below falls inside one
                // interval.
                config.ErrorRetryInterval = TimeSpan.FromSeconds(10);
            }))
            {
                // Counts errors for this address whose text contains "sav" in any case, such as
                // save or saving.
                Func<int> saveErrors = () => TestEnvironment.Errors.Count(e => e.Contains(run.Config.EmailAddress) && e.IndexOf("sav", StringComparison.OrdinalIgnoreCase) >= 0);
                Assert.True(TestEnvironment.Until(() => saveErrors() >= 1));
                Thread.Sleep(5000);
                // Five seconds is under the 10-second retry interval, so a second save error here
                // would mean the message was fetched again too soon.
                Assert.Equal(1, saveErrors());
                Assert.Empty(run.NewMail);
            }
        }

        [Theory]
        [InlineData(MailProtocol.IMAP)]
        [InlineData(MailProtocol.POP3)]
        public void StopBringsARunningWorkerToStopped(MailProtocol protocol)
        {
            TestEnvironment.FillMailbox(User, DateTimeOffset.UtcNow);
            // Not in a using block, because the test disposes explicitly and then checks the
            // worker after it has stopped.
            var run = new WorkerRun(protocol);
            Assert.True(TestEnvironment.Until(() => run.NewMail.Count == 1));
            Thread.Sleep(2000);

            // Dispose stops the worker and asserts that Stopped is raised within 60 seconds.
            run.Dispose();

            Assert.True(run.Stopped.IsSet);
            // Stopped, the worker takes no new mail.
            TestEnvironment.WithInbox(User, inbox => TestEnvironment.AppendMessage(inbox, DateTimeOffset.UtcNow));
            Thread.Sleep(3000);
            // The message appended after the stop is never saved, so the one file from before
            // remains.
            Assert.Single(run.SavedFiles());
        }

        /// <summary>
        /// A worker of its own capture folder and save folder, configured as the Scheduler does,
        /// started at once and stopped on Dispose.
        /// </summary>
        private sealed class WorkerRun : IDisposable
        {
            /// <summary>
            /// Concurrent queues, because the worker raises its events on its own thread while the
            /// test reads them.
            /// </summary>
            public readonly ConcurrentQueue<NewMailEventArgs> NewMail = new ConcurrentQueue<NewMailEventArgs>();
            public readonly ConcurrentQueue<DeleteMailEventArgs> DeleteMail = new ConcurrentQueue<DeleteMailEventArgs>();
            public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim();
            public readonly MailWorkerConfig Config;
            private readonly IMailWorker m_worker;

            public WorkerRun(MailProtocol protocol, Action<MailWorkerConfig> adjust = null)
            {
                var imap = protocol == MailProtocol.IMAP;
                // The capture folder is created with the same path as the configured mail folder;
                // UidProvider throws for a folder path that has no capture folder.
                var folder = imap ? "INBOX" : "8086";
                Config = new MailWorkerConfig
                {
                    Protocol = protocol,
                    EmailAddress = TestEnvironment.NewCaptureFolder(folder),
                    ServerName = TestEnvironment.ImapServer,
                    ServerPort = imap ? TestEnvironment.ImapPort : TestEnvironment.Pop3Port,
                    Username = User,
                    Password = TestEnvironment.Password,
                    StartDownloadDate = Start,
                    MailSaveFolder = TestEnvironment.NewFolder(),
                    TempFolder = TestEnvironment.NewFolder(),
                    Folders = new List<IMailFolder> { new MailFolder { Path = folder, Direction = EmailDirection.Incoming } },
                    IdleMode = imap ? IdleMode.Push : IdleMode.Poll,
                    NewMailPollInterval = TimeSpan.FromSeconds(1),
                    NewMailPushInterval = TimeSpan.FromSeconds(imap ? 30 : 1),
                    ErrorRetryInterval = TimeSpan.FromSeconds(1),
                };
                // Runs after the defaults, so a test's changes win.
                adjust?.Invoke(Config);
                m_worker = new MailWorkerFactory(Program.CreateUidProvider()).Create(1, Config);
                // Handlers are attached before Start, so no event from the first pass is missed.
                m_worker.NewMail += (sender, e) => NewMail.Enqueue(e);
                m_worker.DeleteMail += (sender, e) => DeleteMail.Enqueue(e);
                m_worker.Stopped += (sender, e) => Stopped.Set();
                m_worker.Start();
            }

            public List<string> SavedFiles()
            {
                // The save folder exists only after the first message is saved, so a missing
                // folder counts as no files.
                return Directory.Exists(Config.MailSaveFolder)
                    ? Directory.GetFiles(Config.MailSaveFolder, "*.eml").OrderBy(p => p).ToList()
                    : new List<string>();
            }

            public void Dispose()
            {
                m_worker.Stop();
                // Wait returns false after 60 seconds, which fails the test.
                Assert.True(Stopped.Wait(TimeSpan.FromSeconds(60)));
            }
        }
    }
}
