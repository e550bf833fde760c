/*
 * Links one comms payload to one group member by their IDs. Each link also keeps a timestamp, the
 * member's type and a status from RecipientStatus. SENDER is the first value of that status set,
 * ahead of the not-sent-to-failed sequence.
 */
using System;

namespace LanneTo.Models
{
    public class CommsRecipientDBModel
    {
        public long ID { get; set; }
        public long CommsData_ID { get; set; }
        public long CommsGroupMember_ID { get; set; }
        public DateTime Datetime { get; set; }
        public RecipientStatus Status { get; set; }
        public CommsGroupMemberDbModel.MemberType MemberType { get; set; }

        public enum RecipientStatus
        {
            SENDER = 1,

            NOT_SENT = 2,
            SENDING = 3,
            SENT = 4,
            DELIVERED = 5,
            READ = 6,
            NOT_READ = 7,
            FAILED = 8
        }
    }
}
