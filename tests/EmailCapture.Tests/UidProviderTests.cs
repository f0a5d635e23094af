/*
 * Exercises UidProvider against the test database. Each test gets a fresh INBOX capture folder in
 * the constructor, which xUnit runs for every test. A test records UIDs through UpdateUids, then
 * checks what GetDownloadUids, GetDownloadHeaders and GetDeleteUids hand back, and which capture
 * rows end up stored. Rows are read back with TestEnvironment.Captures, which also sees rows
 * marked removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Email.Capture;
using PELDEBEX.Utils.Mail;
using Xunit;

namespace PELDEBEX.ServerCluster.Email.Capture.Tests
{
    /// <summary>
    /// The capture state in PostgreSQL, through UidProvider and EmailCaptureService as the program
    /// joins them.
    /// </summary>
    public class UidProviderTests
    {
        private const string Folder = "INBOX";
        private static readonly DateTime Start = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly UidProvider m_provider;
        private readonly string m_address;

        public UidProviderTests()
        {
            // A new address for each test keeps the capture records of the tests apart.
            m_address = TestEnvironment.NewCaptureFolder(Folder);
            m_provider = Program.CreateUidProvider();
        }

        [Fact]
        public void FirstPassReturnsEveryUidAsNew()
        {
            // No UID has a record yet, so all three come back as new and no stored headers are
            // returned.
            var uids = m_provider.GetDownloadUids(m_address, Folder, Start, new List<string> { "1", "2", "3" }, out var headers);

            Assert.Equal(new[] { "1", "2", "3" }, uids);
            Assert.Empty(headers);
        }

        [Fact]
        public void DownloadedAndTooOldUidsAreNotHandedBack()
        {
            var now = DateTime.UtcNow;
            Record(DownloadStatus.Downloaded, new MailHeader("1", now, 10) { EmailFiles = new List<string> { "/mail/1.eml" } });
            Record(DownloadStatus.NotDownloaded, new MailHeader("2", now, 20));
            // Header "3" is dated DateTime.MinValue, before Start, so none is returned, yet the
            // assertions at the end of this block show it is still stored as NotDownloaded with
            // that date.
            Assert.Empty(m_provider.GetDownloadHeaders(m_address, Folder, Start, new List<MailHeader> { new MailHeader("3", DateTime.MinValue, 30) }));

            // Trace: "1" is Downloaded and dropped. "2" is NotDownloaded with a date after Start,
            // so it returns in headers. "3" is NotDownloaded but dated before Start, so it is
            // dropped. "4" has no record and is the only new UID.
            var uids = m_provider.GetDownloadUids(m_address, Folder, Start, new List<string> { "1", "2", "3", "4" }, out var headers);

            Assert.Equal(new[] { "4" }, uids);
            Assert.Equal("2", Assert.Single(headers).Uid);
            // The Downloaded record keeps the file list it was given.
            Assert.Equal(new[] { "/mail/1.eml" }, TestEnvironment.Captures(m_address).Single(c => c.UIDL == "1").EmailFiles);
            var stored = TestEnvironment.Captures(m_address).Single(c => c.UIDL == "3");
            Assert.Equal(DownloadStatus.NotDownloaded, stored.Status);
            Assert.Equal(DateTime.MinValue, stored.ReceivedDate);

            // Recorded after the cache was filled: found by the cache's update from the database.
            Record(DownloadStatus.Downloaded, new MailHeader("4", now, 40));
            uids = m_provider.GetDownloadUids(m_address, Folder, Start, new List<string> { "1", "2", "3", "4" }, out headers);
            Assert.Empty(uids);
        }

        [Fact]
        public void UidThatTheServerNoLongerListsIsRetired()
        {
            Record(DownloadStatus.Downloaded, new MailHeader("1", DateTime.UtcNow, 10), new MailHeader("2", DateTime.UtcNow, 10));

            // The server now lists only "2", so record "1" is marked IsRemoved and its row is
            // kept.
            m_provider.GetDownloadUids(m_address, Folder, Start, new List<string> { "2" }, out _);

            Assert.True(TestEnvironment.Captures(m_address).Single(c => c.UIDL == "1").IsRemoved);
            // The assertion expects LoadAll with true to hold only the live UID, keyed by UID.
            var live = new EmailCaptureService(new EmailCaptureDao()).LoadAll(TestEnvironment.CaptureFolderId(m_address), true);
            Assert.Equal(new[] { "2" }, live.Keys);
        }

        [Fact]
        public void DeleteUidsHonourDeleteAfter()
        {
            var now = DateTime.UtcNow;
            Record(DownloadStatus.Downloaded, new MailHeader("old", now.AddDays(-40), 1), new MailHeader("new", now.AddDays(-1), 1));
            Record(DownloadStatus.NotDownloaded, new MailHeader("skipped", now.AddDays(-40), 1));

            // With 30 days, "old" (40 days ago) qualifies and "new" (1 day ago) does not.
            // "skipped" is not Downloaded, so neither call returns it.
            Assert.Equal(new[] { "old" }, m_provider.GetDeleteUids(m_address, Folder, 30));
            // Sorted because the order of the returned UIDs is not asserted.
            Assert.Equal(new[] { "new", "old" }, m_provider.GetDeleteUids(m_address, Folder, 0).OrderBy(u => u));
        }

        [Fact]
        public void TwoLiveRecordsForOneUidEndAsOneAfterSync()
        {
            var folderId = TestEnvironment.CaptureFolderId(m_address);
            var dao = new EmailCaptureDao();
            // Saved straight through the DAO, bypassing UidProvider, to create two live rows for
            // UID "1".
            foreach (var status in new[] { DownloadStatus.NotDownloaded, DownloadStatus.HeaderDownloaded })
            {
                dao.Save(new EmailCapture { Id = Guid.NewGuid(), EmailCaptureFolderId = folderId, UIDL = "1", Status = status, Timestamp = DateTime.UtcNow });
            }

            Record(DownloadStatus.Downloaded, new MailHeader("1", DateTime.UtcNow, 10));

            var live = TestEnvironment.Captures(m_address).Where(c => !c.IsRemoved).ToList();
            Assert.Equal(DownloadStatus.Downloaded, Assert.Single(live).Status);
            // A total of 2 shows no row was added: one row became Downloaded and the other was
            // marked removed, not deleted.
            Assert.Equal(2, TestEnvironment.Captures(m_address).Count);
        }

        [Fact]
        public void UnknownFolderRaisesEmailCaptureException()
        {
            // No capture folder exists for this address with the path "Unknown".
            Assert.Throws<EmailCaptureException>(() => m_provider.GetDeleteUids(m_address, "Unknown", 0));
        }

        private void Record(DownloadStatus status, params MailHeader[] headers)
        {
            m_provider.UpdateUids(m_address, Folder, headers, status);
        }
    }
}
