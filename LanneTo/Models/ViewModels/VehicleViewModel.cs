/*
 * Holds a vehicle's display data, and two read-only properties are recomputed on each read.
 */
using System;

namespace LanneTo.Models.ViewModels
{
    public class VehicleViewModel
    {
        public int VehicleID { get; set; }
        public string Registration { get; set; }
        public string FleetNum { get; set; }
        /// <summary>
        /// For example, ABC123 with fleet 7 gives "ABC123 (7)", and with an empty fleet gives
        /// "ABC123".
        /// </summary>
        public string RegistrationFleetNum { get { return Registration + (!string.IsNullOrEmpty(FleetNum) ? " (" + FleetNum + ")" : ""); } }
        public string Address { get; set; }

        public int PositionType { get; set; }

        public string Exception { get; set; }

        public bool Armed { get; set; }

        public int Cameras { get; set; }
        /// <summary>
        /// True for any positive camera count.
        /// </summary>
        public bool HasCameras { get { return Cameras > 0; }}
    }
}
