/*
 * Plain data carriers. AccountInfo holds an account's id, name and currency, using the id text
 * when no name is given. ActionNotification holds a status report stamped with a revision and can
 * be ordered by that revision.
 */
using System;
using System.Collections.Generic;

namespace pelvovel {
    public class AccountInfo {
        public readonly int Id;
        public readonly string Name;
        public readonly string Currency;

        public AccountInfo() { }
        public AccountInfo(int _id, string _name, string _currency) {
            Id = _id;
            Name = _name ?? _id.ToString();
            Currency = _currency;
        }
    }

    public class ActionNotification : IComparer<ActionNotification> {
        public readonly long Revision;
        public readonly long Listener;
        public readonly string Type;
        public readonly long Id;
        public readonly string Status;
        public readonly string StatusInfo;

        public ActionNotification(long revision, long aid, string type, string status, string statusinfo) {
            Revision = revision;
            Listener = aid;
            Type = type;
            StatusInfo = statusinfo;
            Status = status;
        }

        /// <summary>
        /// Orders notifications by Revision alone, ascending, so two notifications with equal
        /// revisions compare as 0 whatever their other fields hold.
        /// </summary>
        public int Compare(ActionNotification x, ActionNotification y) {
            return x.Revision.CompareTo(y.Revision);
        }
    }
}
