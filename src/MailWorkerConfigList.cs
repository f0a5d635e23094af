/*
 * Keeps mail worker configs in two lists, inbox and other, both created empty by the constructor.
 * Count is the sum of the two, and the list references cannot be replaced from outside.
 */
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    public class MailWorkerConfigList
    {
        public IList<MailWorkerConfig> InboxList { get; private set; }
        public IList<MailWorkerConfig> OtherList { get; private set; }

        public MailWorkerConfigList()
        {
            InboxList = new List<MailWorkerConfig>();
            OtherList = new List<MailWorkerConfig>();
        }

        public int Count => InboxList.Count + OtherList.Count;
        public int InboxCount => InboxList.Count;
        public int OtherCount => OtherList.Count;
    }
}
