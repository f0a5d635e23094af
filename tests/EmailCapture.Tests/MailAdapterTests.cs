/*
 * Checks both adapters' batching without a server. IMAP download batches are rendered back through
 * GetMessageIndexSet, and POP3 batches come out as pairs of first position and count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.Utils.Mail;
using Xunit;

namespace PELDEBEX.ServerCluster.Email.Capture.Tests
{
    /// <summary>
    /// How the adapters cut downloads and deletions into batches.
    /// </summary>
    public class MailAdapterTests
    {
        [Fact]
        public void ImapBatchesKeepToTheCountAndSizeAndAMessageOverTheSizeGoesAlone()
        {
            var headers = new[] { Header("1", 10), Header("2", 50), Header("3", 10), Header("4", 10), Header("5", 10) };

            var batches = new MailBeeImap().GetBatchDownloadSet(headers, 2, 30);

            // The 50-byte message exceeds 30 and goes alone, while 3 and 4 together make 20 and
            // reach the count of 2.
            Assert.Equal(new[] { "1", "2", "3:4", "5" }, batches.Select(b => new MailBeeImap().GetMessageIndexSet(b)));
        }

        [Fact]
        public void Pop3BatchesAreRunsOfConsecutiveMessageNumbers()
        {
            var pop3 = new MailBeePop3();

            // The positions sort to 1, 2, 3, 5, 7. A run breaks at a gap or at two messages, so 3
            // stands alone after 1 and 2.
            Assert.Equal(new[] { Tuple.Create(1, 2), Tuple.Create(3, 1), Tuple.Create(5, 1), Tuple.Create(7, 1) },
                pop3.GetBatchUidSet(new List<int> { 5, 1, 2, 3, 7 }, 2));
            var headers = new Dictionary<int, MailHeader> { { 1, Header("a", 10) }, { 2, Header("b", 10) }, { 3, Header("c", 50) }, { 5, Header("d", 1) } };
            // 1 and 2 total 20. Adding the 50-byte 3 would pass 30, and 5 does not follow 3.
            Assert.Equal(new[] { Tuple.Create(1, 2), Tuple.Create(3, 1), Tuple.Create(5, 1) },
                pop3.GetBatchDownloadSet(headers, 10, 30));
        }

        private static MailHeader Header(string uid, long size)
        {
            // The received date plays no part in batching.
            return new MailHeader(uid, DateTime.UtcNow, size);
        }
    }
}
