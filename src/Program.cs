/*
 * Builds the capture program and drives it from the console. Main sets the logger factory, builds
 * the Scheduler through CreateScheduler and starts it. CreateScheduler configures the database
 * before any DAO is created. Main then reads standard input until "stop" or end of input, passes
 * each command to the scheduler, and stops the scheduler last.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Server.Config;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    /// <summary>
    /// The start: creates the real classes, sets the Scheduler going, then takes commands from
    /// standard input, one a line.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // This must come first, because loggers created before this line write nowhere.
            AppLogger.Factory = LoggerFactory.Create(builder => builder.AddConsole());
            // A missing "EmailCapture" connection string makes the indexer return null, so reading
            // ConnectionString throws here.
            var scheduler = CreateScheduler(ConfigurationManager.AppSettings,
                ConfigurationManager.ConnectionStrings["EmailCapture"].ConnectionString);
            scheduler.Start();

            string command;
            // The loop ends on "stop" or when input closes. Trimming lets " pause " match, but
            // matching stays case-sensitive.
            while ((command = Console.ReadLine()) != null && command.Trim() != "stop")
            {
                switch (command.Trim())
                {
                    case "pause":
                        scheduler.Pause();
                        break;
                    case "resume":
                        scheduler.Resume();
                        break;
                    case "run":
                        scheduler.Run();
                        break;
                    // Empty or unknown lines, "Stop" included, only print the help text.
                    default:
                        Console.WriteLine("Commands: pause, resume, run, stop");
                        break;
                }
            }
            // Both ways out of the loop reach this call.
            scheduler.Stop();
        }

        /// <summary>
        /// Joins the Scheduler to the database and the mail workers.
        /// </summary>
        internal static Scheduler CreateScheduler(NameValueCollection settings, string connectionString)
        {
            // ObjectDao reads Database.SessionFactory on every call, so this must run before any
            // DAO is used.
            Database.Configure(connectionString);
            var localAppSettingsDao = new LocalAppSettingsDao(settings);
            return new Scheduler(new MailWorkerFactory(CreateUidProvider()), new EmailCaptureConfig(localAppSettingsDao),
                new AccountService(), localAppSettingsDao, new IdGenerator());
        }

        /// <summary>
        /// The capture state store that every worker shares.
        /// </summary>
        internal static UidProvider CreateUidProvider()
        {
            return new UidProvider(new EmailCaptureFolderService(new EmailCaptureFolderDao()),
                new EmailCaptureService(new EmailCaptureDao()), new DateTimeProvider());
        }
    }
}
