/*
 * Holds a list of messages with a HasMore flag that says whether more exist.
 */
using System.Collections.Generic;

namespace LanneTo.Models
{
    public class MessageModelList
    {
        public bool HasMore { get; set; }
        public List<MessageModel> Messages { get; set; }
    }
}
