/*
 * Groups a camera's frames with its ID, its name and the minutes since it last reported, which may
 * be null.
 */
using System.Collections.Generic;

namespace LanneTo.Models.ViewModels
{
    public class CameraFramesViewModel
    {
        public int CameraID { get; set; }
        public string CameraName { get; set; }
        public long? MinutesLastReported { get; set; }
        public List<CameraFrameViewModel> Frames { get; set; }

    }
}
