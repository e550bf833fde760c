/*
 * Describes a camera request for a time window, with the exception type and time it relates to. It
 * also holds a status code and optional minutes since the last report.
 */
using System;

namespace LanneTo.Models.ViewModels
{
    public class CameraRequestViewModel
    {
        public long ID { get; set; }
        public long CameraID { get; set; }
        public DateTime DateTimeStart { get; set; }
        public DateTime DateTimeEnd { get; set; }
        public int ExceptionType { get; set; }
        public double ExceptionDT { get; set; }
        public int Status { get; set; }
        public long? MinutesLastReported { get; set; }
    }
}
