/*
 * Holds one vehicle position as plain settable properties. DateTimeString is the only computed
 * member and formats DateTime through Tools.DateTimeDisplay on every read.
 */
using System;
using LanneTo.Helper;
using LanneTo.Helpers;

namespace LanneTo.Models.ViewModels
{
    public class VehiclePositionViewModel
    {
        public string RegistrationFleetNum { get; set; }
        public DateTime DateTime { get; set; }
        public double Longitude { get; set; }
        public double Latitude { get; set; }
        public int Speed { get; set; }
        public int MaxSpeed { get; set; }
        public string Address { get; set; }
        public int Heading { get; set; }
        public int Type { get; set; }
        /// <summary>
        /// The array properties stay null unless they are assigned.
        /// </summary>
        public int[] ExceptionIDs { get; set; }
        public bool LatestPos { get; set; }
        public int GpsLock { get; set; }
        public int[] Distances { get; set; }
        public int Odometer { get; set; }
        /// <summary>
        /// Nullable, so an absent value stays null rather than 0.
        /// </summary>
        public double? dateLastMoved { get; set; }

        public string DateTimeString
        {
            get { return Tools.DateTimeDisplay(DateTime); }
        }
    }
}
