/*
 * Extends a stored comms payload with its kind (message or listen-in), a corruption flag, a
 * duration and its recipients.
 */
using System.Collections.Generic;

namespace LanneTo.Models
{
    public class MessageModel : CommsDataDBModel
    {
        public MessageType TypeOf { get; set; }
        public bool IsCorrupt { get; set; }
        public int Duration { get; set; }
        public List<RecipientModel> Recipients { get; set; }

        public enum MessageType
        {
            MESSAGE = 1, LISTENIN = 2
        }
    }
}
