/*
 * Keeps stored email capture records for each capture folder in sync, and serves them keyed by
 * UIDL from an in-memory cache per folder. The dictionary-returning LoadAll either fills a
 * folder's cache with a full query or tops it up with records stamped at or after the newest
 * cached one, and hands back a copy. Sync runs in a repeatable-read transaction and inserts,
 * updates or marks removed the stored records for one UIDL, dropping deleted UIDLs from the cache.
 * ClearCache forces the next load to refetch. Cache lookups and changes take m_cacheMutex through
 * TimedLock.
 */
using Spring.Transaction.Interceptor;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    public class EmailCaptureService : IEmailCaptureService
    {
        #region Fields

        private readonly IEmailCaptureDao m_emailCaptureDao;
        /// <summary>
        /// Maps a capture folder id to that folder's live records keyed by UIDL; a later record
        /// with the same UIDL replaces an earlier one.
        /// </summary>
        private readonly IDictionary<Guid, IDictionary<string, EmailCapture>> m_cacheState
            = new Dictionary<Guid,IDictionary<string,EmailCapture>>();
        private readonly object m_cacheMutex = new object();

        #endregion

        #region Constructor

        public EmailCaptureService(IEmailCaptureDao emailCaptureDao)
        {
            m_emailCaptureDao = emailCaptureDao;
        }

        #endregion

        [Transaction(ReadOnly = true)]
        public IList<EmailCapture> LoadAll(Guid emailCaptureFolderId, DateTime timestamp)
        {
            return m_emailCaptureDao.GetQuery()
                .Where(e => 
                    e.EmailCaptureFolderId == emailCaptureFolderId
                    && e.Timestamp >= timestamp
                    && !e.IsRemoved)
                .ToList();
        }

        [Transaction(ReadOnly = true)]
        public IDictionary<string, EmailCapture> LoadAll(Guid emailCaptureFolderId, bool refreshCache = false)
        {
            IDictionary<string, EmailCapture> cache;
            bool suc;
            using (TimedLock.Lock(m_cacheMutex))
            {
                suc = m_cacheState.TryGetValue(emailCaptureFolderId, out cache);
            }
            // A forced refresh, an uncached folder or an empty cached dictionary all lead to a
            // full reload, which also keeps the incremental branch from calling Max on an empty
            // sequence, which would throw.
            if (refreshCache || !suc || cache.Count == 0)
            {
                cache = new Dictionary<string, EmailCapture>();
                // The new dictionary is built outside the lock and published only once it is
                // complete.
                foreach (var e in m_emailCaptureDao.GetQuery()
                    .Where(e =>
                        e.EmailCaptureFolderId == emailCaptureFolderId
                        && !e.IsRemoved).ToList())
                {
                    cache[e.UIDL] = e;
                }
                using (TimedLock.Lock(m_cacheMutex))
                {
                    m_cacheState[emailCaptureFolderId] = cache;
                    // The caller gets a copy, which other callers and Sync cannot change while it
                    // reads it.
                    return new Dictionary<string, EmailCapture>(cache);
                }
            }
            else
            {
                DateTime maxTimestamp;
                using (TimedLock.Lock(m_cacheMutex))
                {
                    // The incremental load starts at the newest cached timestamp. Records stamped
                    // at exactly that time are fetched again and simply overwrite their entries.
                    maxTimestamp = cache.Values.Max(e => e.Timestamp);
                }
                // SqlDateTime.MinValue is the earliest value a SQL datetime holds. A cached
                // default DateTime.MinValue would fall below it, so it is raised to that minimum
                // to keep the query parameter in range.
                if (maxTimestamp < SqlDateTime.MinValue.Value)
                {
                    maxTimestamp = SqlDateTime.MinValue.Value;
                }

                // Calls the timestamp-filtered overload, which also skips removed records.
                var missingEmails = LoadAll(emailCaptureFolderId, maxTimestamp);
                using (TimedLock.Lock(m_cacheMutex))
                {
                    foreach (var e in missingEmails)
                    {
                        cache[e.UIDL] = e;
                    }
                    return new Dictionary<string, EmailCapture>(cache);
                }
            }
        }

        /// <summary>
        /// With the entry gone, the next dictionary LoadAll for this folder does a full reload.
        /// </summary>
        public void ClearCache(Guid emailCaptureFolderId)
        {
            using (TimedLock.Lock(m_cacheMutex))
            {
                m_cacheState.Remove(emailCaptureFolderId);
            }
        }

        [Transaction(IsolationLevel.RepeatableRead)]
        public void Sync(EmailCapture emailCapture)
        {
            // One UtcNow value stamps whichever record this call writes, and that timestamp is
            // what the incremental LoadAll filters on.
            var timestampUtcNow = DateTime.UtcNow;

            // Finds all live records for this folder and UIDL; the branches below handle zero, one
            // or several.
            var existedCaptures = m_emailCaptureDao.GetQuery()
                .Where(e =>
                    e.EmailCaptureFolderId == emailCapture.EmailCaptureFolderId
                    && e.UIDL == emailCapture.UIDL
                    && !e.IsRemoved)
                .ToList();

            if (existedCaptures.Count == 0)
            {
                // if current email have been removed (edited, deleted or moved...)
                if (emailCapture.Status == DownloadStatus.Deleted)
                {
                    emailCapture.Timestamp = timestampUtcNow;
                    // A Deleted status with no stored record writes nothing and only drops the
                    // UIDL from the cached dictionary.
                    RemoveFromCache(emailCapture);
                    return;
                }

                emailCapture.Timestamp = timestampUtcNow;
                CheckNotEmptyGuid(emailCapture);

                // The new record is not added to the cache here; it reaches the cache through a
                // later LoadAll.
                m_emailCaptureDao.Save(emailCapture);
            }
            else
            {
                // if current email have been removed (edited, deleted or moved...)
                if (emailCapture.Status == DownloadStatus.Deleted)
                {
                    // Every live duplicate is marked removed instead of deleted, so it drops out
                    // of later queries. Incremental loads never read removed records, so the UIDL
                    // leaves the cache here too.
                    foreach (var capture in existedCaptures)
                    {
                        capture.IsRemoved = true;
                        m_emailCaptureDao.Update(capture);
                    }
                    RemoveFromCache(emailCapture);
                }
                else
                {
                    // The first live record is kept and takes the incoming status, received date
                    // and a new timestamp. Any further duplicates are marked removed, so the
                    // folder ends with one live record for this UIDL. The cache is left as is.
                    existedCaptures[0].Status = emailCapture.Status;
                    existedCaptures[0].ReceivedDate = emailCapture.ReceivedDate;
                    existedCaptures[0].Timestamp = timestampUtcNow;

                    m_emailCaptureDao.Update(existedCaptures[0]);
                    for (var i = 1; i < existedCaptures.Count; ++i)
                    {
                        existedCaptures[i].IsRemoved = true;
                        m_emailCaptureDao.Update(existedCaptures[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Drops the capture's UIDL from its folder's cached dictionary, under the mutex.
        /// </summary>
        private void RemoveFromCache(EmailCapture emailCapture)
        {
            using (TimedLock.Lock(m_cacheMutex))
            {
                IDictionary<string, EmailCapture> cache;
                if (m_cacheState.TryGetValue(emailCapture.EmailCaptureFolderId, out cache))
                {
                    cache.Remove(emailCapture.UIDL);
                }
            }
        }

        /// <summary>
        /// Assigns a new Guid only while Id is still empty, so an id set by the caller is kept.
        /// </summary>
        private static void CheckNotEmptyGuid(EmailCapture e)
        {
            if (e.Id == Guid.Empty)
            {
                e.Id = Guid.NewGuid();
            }
        }
    }
}
