/*
 * Provides the shared fixtures for the integration tests. It holds the connection constants for
 * the local database and mail server, and a one-time database setup that also adds an
 * error-collecting logger to AppLogger.Factory. It has helpers that create isolated capture
 * folders, read capture records back, fill and inspect the test user's INBOX over IMAP, and poll
 * for a condition. Tests reach the DAOs only after UseDatabase has run, either directly or through
 * NewCaptureFolder, so that Database.Configure and the provider registration happen once per test
 * process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MailKit;
using MailKit.Net.Imap;
using Microsoft.Extensions.Logging;
using MimeKit;
using PELDEBEX.ServerCluster.Email.Capture;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.Utils.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELDEBEX.ServerCluster.Email.Capture.Tests
{
    /// <summary>
    /// What the tests share: the test database and the Dovecot that scripts/test.sh starts on
    /// 127.0.0.1, and the logs that the program writes.
    /// </summary>
    internal static class TestEnvironment
    {
        public const string ConnectionString =
            "Host=127.0.0.1;Port=5432;Database=emailcapture_test;Username=emailcapture;Password=emailcapture";
        public const string ImapServer = "127.0.0.1";
        public const int ImapPort = 10143;
        public const int Pop3Port = 10110;
        public const string Password = "secret";

        /// <summary>
        /// Shared by all tests and never cleared, so worker tests count only the entries that
        /// contain their own unique capture address.
        /// </summary>
        public static readonly ConcurrentQueue<string> Errors = new ConcurrentQueue<string>();
        /// <summary>
        /// Lazy with its default thread-safety runs this factory once, however many tests call
        /// UseDatabase; adding the provider a second time would enqueue each error twice.
        /// </summary>
        private static readonly Lazy<bool> s_database = new Lazy<bool>(() =>
        {
            AppLogger.Factory.AddProvider(new ErrorLogProvider());
            Database.Configure(ConnectionString);
            return true;
        });

        public static void UseDatabase()
        {
            // Reading Value forces the one-time initialisation; the bool itself is discarded.
            _ = s_database.Value;
        }

        /// <summary>
        /// A capture folder of its own for a new address, so that tests never share state.
        /// </summary>
        public static string NewCaptureFolder(string folderPath)
        {
            UseDatabase();
            // The "N" format gives 32 hex digits with no hyphens, so each call makes a distinct
            // address and its own folder row.
            var emailAddress = $"{Guid.NewGuid():N}@capture.test";
            new EmailCaptureFolderDao().Save(new EmailCaptureFolder { EmailAddress = emailAddress, FolderPath = folderPath });
            return emailAddress;
        }

        public static Guid CaptureFolderId(string emailAddress)
        {
            // Single throws if the address matches no folder row, or more than one.
            return new EmailCaptureFolderDao().GetQuery().Single(f => f.EmailAddress == emailAddress).Id;
        }

        public static List<EmailCapture> Captures(string emailAddress)
        {
            var folderId = CaptureFolderId(emailAddress);
            // Includes records marked IsRemoved; callers filter them when they need only live
            // ones.
            return new EmailCaptureDao().GetQuery().Where(c => c.EmailCaptureFolderId == folderId).ToList();
        }

        /// <summary>
        /// Empties the user's INBOX, then puts in one message per received date, with IMAP APPEND.
        /// </summary>
        public static void FillMailbox(string user, params DateTimeOffset[] receivedDates)
        {
            WithInbox(user, inbox =>
            {
                if (inbox.Count > 0)
                {
                    // Flags indexes 0..Count-1 as Deleted (for Count 3, that is 0, 1 and 2), with
                    // the silent flag set, and Expunge then removes them, so the appends start
                    // from an empty INBOX.
                    inbox.AddFlags(Enumerable.Range(0, inbox.Count).ToList(), MessageFlags.Deleted, true);
                    inbox.Expunge();
                }
                foreach (var date in receivedDates)
                {
                    AppendMessage(inbox, date);
                }
            });
        }

        public static void AppendMessage(MailKit.IMailFolder inbox, DateTimeOffset date)
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress("Sender", "sender@capture.test"));
            message.To.Add(new MailboxAddress("Receiver", "receiver@capture.test"));
            message.Subject = $"Message of {date:O}";
            message.Date = date;
            message.Body = new TextPart("plain") { Text = "Hello" };
            // The date given to Append becomes the server's received date; worker tests rely on it
            // to place one message before StartDownloadDate.
            inbox.Append(message, MessageFlags.None, date);
        }

        public static void WithInbox(string user, Action<MailKit.IMailFolder> action)
        {
            using (var client = new ImapClient())
            {
                // Plain connection with no TLS, as the local server listens on an unencrypted
                // port.
                client.Connect(ImapServer, ImapPort, MailKit.Security.SecureSocketOptions.None);
                client.Authenticate(user, Password);
                client.Inbox.Open(FolderAccess.ReadWrite);
                action(client.Inbox);
                client.Disconnect(true);
            }
        }

        public static int MailboxCount(string user)
        {
            var count = 0;
            // The lambda writes the captured local, which is read only after WithInbox has
            // returned.
            WithInbox(user, inbox => count = inbox.Count);
            return count;
        }

        /// <summary>
        /// The condition is checked first, so a condition that already holds returns true without
        /// sleeping. Otherwise it is retried every 200 ms and gives false once the deadline passes:
        /// about 150 checks for the default 30 seconds.
        /// </summary>
        public static bool Until(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }

        public static string NewFolder()
        {
            // Only builds a unique path and does not create the directory.
            return Path.Combine(Path.GetTempPath(), "emailcapture-tests", Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Keeps the text of every error that the program logs.
        /// </summary>
        private sealed class ErrorLogProvider : ILoggerProvider, ILogger
        {
            /// <summary>
            /// One instance serves as the logger for every category.
            /// </summary>
            public ILogger CreateLogger(string categoryName) => this;
            public IDisposable BeginScope<TState>(TState state) => null;
            /// <summary>
            /// Only Error and Critical entries are kept.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (IsEnabled(logLevel))
                {
                    // The formatter turns the state into the message text that the tests search.
                    Errors.Enqueue(formatter(state, exception));
                }
            }
            public void Dispose()
            {
            }
        }
    }
}
