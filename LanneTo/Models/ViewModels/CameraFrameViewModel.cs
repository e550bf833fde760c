/*
 * One camera frame, with a timestamp, a frame number and image data held as a string.
 */
using System;

namespace LanneTo.Models.ViewModels
{
    public class CameraFrameViewModel
    {
        public DateTime DateTime { get; set; }
        public short FrameNumber { get; set; }
        public string ImageData { get; set; }
    }
}
