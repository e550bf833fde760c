/*
 * Pairs a comms payload ID with a timestamp, as returned after sending audio.
 */
using System;

namespace LanneTo.Models
{
    public class SendAudioResponseModel
    {
        public long CommsData_ID { get; set; }
        public DateTime Datetime { get; set; }
    }
}
