/*
 * Event data naming a mail folder and a list of message identifiers to delete from it. Both values
 * are set once, at construction.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    public class DeleteMailEventArgs : EventArgs
    {
        public IMailFolder Folder { get; private set; }
        public IList<object> Uids { get; private set; }

        public DeleteMailEventArgs(IMailFolder folder, IList<object> uids)
        {
            Folder = folder;
            Uids = uids;
        }
    }
}
