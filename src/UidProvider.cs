/*
 * Decides which messages of a mailbox folder to fetch or remove by comparing the server's UIDs or
 * headers with capture records from IEmailCaptureService, and writes status changes back through
 * Sync. Each public method, once past any null or empty check, turns address and folder into a
 * capture folder id, which throws when either is blank or no folder matches. GetDownloadUids and
 * GetDownloadHeaders sort incoming items against stored records and a start date, GetDeleteUids
 * picks old downloaded records, and DeleteUids and UpdateUids record new statuses. Received dates
 * are compared in UTC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Email.Capture.Interface;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Mail;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    public class UidProvider : IUidProvider
    {
        /// <summary>
        /// Source of the current UTC time, read only by GetDeleteUids.
        /// </summary>
        private readonly IDateTime dateTime;
        private readonly IEmailCaptureService emailCaptureService;
        private readonly IEmailCaptureFolderService emailCaptureFolderService;

        internal UidProvider(IEmailCaptureFolderService emailCaptureFolderService, IEmailCaptureService emailCaptureService, IDateTime dateTime)
        {
            this.emailCaptureService = emailCaptureService;
            this.dateTime = dateTime;
            this.emailCaptureFolderService = emailCaptureFolderService;
        }

        /// <summary>
        /// Returns the UIDs with no stored record, which must be fetched. Stored records that are
        /// not Downloaded and not older than startDownloadDate come back through downloadedHeaders
        /// instead, rebuilt from the stored UIDL, date and size. A null fullUidList returns both
        /// lists empty without touching storage.
        /// </summary>
        public IList<string> GetDownloadUids(string emailAddress, string folder, DateTime startDownloadDate, IList<string> fullUidList, out List<MailHeader> downloadedHeaders)
        {
            downloadedHeaders = new List<MailHeader>();
            IList<string> result = new List<string>();
            if (fullUidList == null)
            {
                return result;
            }

            var emailCaptureFolderId = GetEmailCaptureFolderId(emailAddress, folder);
            IDictionary<string, EmailCapture> storedCaptures;

            // Only the LoadAll call sits inside the MeasureExecutionTime scope, labelled with
            // address, folder and folder id.
            using (new MeasureExecutionTime("Loading UidList for EmailCaptureFolderId: " + emailAddress + " Folder: " + string.Format("{0}/{1}", folder, emailCaptureFolderId)))
            {
                storedCaptures = this.emailCaptureService.LoadAll(emailCaptureFolderId, false);
            }

            foreach (var uid in fullUidList)
            {
                EmailCapture storedCapture;
                // storedCaptures is keyed by UID, so a miss means the server lists a message that
                // was never recorded.
                if (!storedCaptures.TryGetValue(uid, out storedCapture))
                {
                    result.Add(uid);
                }
                else
                {
                    // Records already downloaded or received before the start date, converted to
                    // UTC, are neither fetched nor reported.
                    if (storedCapture.Status == DownloadStatus.Downloaded || storedCapture.ReceivedDate < startDownloadDate.ToUniversalTime())
                    {
                        continue;
                    }

                    var downloadedHeader = new MailHeader(storedCapture.UIDL, storedCapture.ReceivedDate, storedCapture.Size);
                    downloadedHeaders.Add(downloadedHeader);
                }
            }

            //Uids cached but deleted from server
            IList<EmailCapture> deletedUids = new List<EmailCapture>();
            // Gives lookups by UID for the loop below. A UID repeated in fullUidList makes
            // ToDictionary throw after result is built but before any deletion is saved.
            var mailUidDictionary = fullUidList.ToDictionary(x => x, x => x);
            foreach (var storedCaptureItem in storedCaptures)
            {
                if (mailUidDictionary.ContainsKey(storedCaptureItem.Key))
                {
                    continue;
                }

                // A stored UID the server no longer lists is marked Deleted on a clone of the
                // loaded record, then saved with the others.
                var deletedCapture = storedCaptureItem.Value.Clone();
                deletedCapture.Status = DownloadStatus.Deleted;
                deletedUids.Add(deletedCapture);
            }

            SaveUids(deletedUids);
            return result;
        }

        /// <summary>
        /// Returns headers received on or after startDownloadDate. Each older header is instead
        /// stored as NotDownloaded and not returned. A null or empty list returns an empty list
        /// before the folder lookup.
        /// </summary>
        public IList<MailHeader> GetDownloadHeaders(string emailAddress, string folder, DateTime startDownloadDate, ICollection<MailHeader> headerList)
        {
            IList<MailHeader> result = new List<MailHeader>();
            if (headerList == null || headerList.Count == 0)
            {
                return result;
            }

            IList<EmailCapture> newUids = new List<EmailCapture>();
            var emailCaptureFolderId = GetEmailCaptureFolderId(emailAddress, folder);
            foreach (var header in headerList)
            {
                var receivedDate = header.DateReceived;
                // With a start converted to midnight UTC, a header received at exactly 00:00 is
                // returned, while one received a second earlier is stored.
                if (receivedDate >= startDownloadDate.ToUniversalTime())
                {
                    result.Add(header);
                    continue;
                }

                var storedCapture = new EmailCapture
                {
                    EmailCaptureFolderId = emailCaptureFolderId,
                    ReceivedDate = receivedDate,
                    UIDL = header.Uid,
                    Status = DownloadStatus.NotDownloaded,
                    Size = header.Size
                };

                newUids.Add(storedCapture);
            }

            SaveUids(newUids);
            return result;
        }

        /// <summary>
        /// With deleteAfter 30, a Downloaded record received 31 days ago gives ReceivedDate plus 30
        /// days one day in the past, so its UID is returned. One received 29 days ago is not. Other
        /// statuses are never returned, and nothing is saved.
        /// </summary>
        public IList<string> GetDeleteUids(string emailAddress, string folder, int deleteAfter)
        {
            var emailCaptureFolderId = GetEmailCaptureFolderId(emailAddress, folder);
            var storedCaptures = this.emailCaptureService.LoadAll(emailCaptureFolderId, false);
            var now = this.dateTime.UtcNow;
            var uidList = storedCaptures.Values
                .Where(x => x.ReceivedDate.AddDays(deleteAfter) < now && x.Status == DownloadStatus.Downloaded)
                .Select(x => x.UIDL).ToList();
            return uidList;
        }

        public void DeleteUids(string emailAddress, string folder, IList<string> uidList)
        {
            // Null or empty input returns before the folder lookup, so a blank address or folder
            // does not throw here.
            if (uidList == null || uidList.Count == 0)
            {
                return;
            }
            var emailCaptureFolderId = GetEmailCaptureFolderId(emailAddress, folder);
            IList<EmailCapture> captureList = new List<EmailCapture>();

            foreach (var uid in uidList)
            {
                // The record carries only folder id, UID and Deleted status, leaving received date
                // and size at their defaults.
                var storedCapture = new EmailCapture
                {
                    EmailCaptureFolderId = emailCaptureFolderId,
                    UIDL = uid,
                    Status = DownloadStatus.Deleted
                };

                captureList.Add(storedCapture);
            }

            SaveUids(captureList);
        }

        /// <summary>
        /// Stores every header with the given status, including its EmailFiles. Each record is
        /// built from the header alone, not from stored data.
        /// </summary>
        public void UpdateUids(string emailAddress, string folder, IList<MailHeader> headerList, DownloadStatus downloadStatus)
        {
            if (headerList == null || headerList.Count == 0)
            {
                return;
            }

            var emailCaptureFolderId = GetEmailCaptureFolderId(emailAddress, folder);
            IList<EmailCapture> captureList = new List<EmailCapture>();

            foreach (var header in headerList)
            {
                var storedCapture = new EmailCapture
                {
                    EmailCaptureFolderId = emailCaptureFolderId,
                    UIDL = header.Uid,
                    ReceivedDate = header.DateReceived,
                    Status = downloadStatus,
                    Size = header.Size,
                    EmailFiles = header.EmailFiles
                };

                captureList.Add(storedCapture);
            }

            SaveUids(captureList);
        }
        
        public void ClearHeaderCache(string emailAddress, string folder)
        {
            var emailCaptureFolderId = GetEmailCaptureFolderId(emailAddress, folder);
            emailCaptureService.ClearCache(emailCaptureFolderId);
        }

        private Guid GetEmailCaptureFolderId(string emailAddress, string folder)
        {
            // Whitespace-only values are rejected too, though the message mentions only null.
            if (string.IsNullOrWhiteSpace(emailAddress))
            {
                throw new ArgumentException("Parameter cannot be null", nameof(emailAddress));
            }

            if (string.IsNullOrWhiteSpace(folder))
            {
                throw new ArgumentException("Parameter cannot be null", nameof(folder));
            }

            var emailCaptureFolder = this.emailCaptureFolderService.Get(emailAddress, folder);

            if (emailCaptureFolder == null)
            {
                throw new EmailCaptureException("EmailCapture folder does not exist");
            }

            return emailCaptureFolder.Id;
        }

        /// <summary>
        /// Calls Sync once per record, in list order, so an empty list makes no calls. An exception
        /// from Sync stops the loop, and earlier records stay synced.
        /// </summary>
        private void SaveUids(IList<EmailCapture> captureList)
        {
            foreach (var capture in captureList)
            {
                this.emailCaptureService.Sync(capture);
            }
        }
    }
}
