/*
 * Stores one comms payload as raw bytes, with a timestamp and a WAV or OPUS encoding tag.
 */
using System;

namespace LanneTo.Models
{
    public class CommsDataDBModel
    {
        public long ID { get; set; }
        public byte[] Data { get; set; }
        public DateTime Datetime { get; set; }
        public DataType Type { get; set; }

        public enum DataType
        {
            WAV = 1,
            OPUS = 2
        }

    }
}
