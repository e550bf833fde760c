/*
 * Describes one vehicle trip with its numeric ID, its start time and an optional end time. It also
 * holds display text, a score, the business/private marker as an int, and the start and end
 * addresses.
 */
using System;
using Xamarin.Forms.Internals;
namespace LanneTo.Models
{
    [Preserve(AllMembers = true)]
    public class Trip
    {
        public int VehicleID { get; set; }
        public double TripID { get; set; }
        public DateTime TripStartDateTime { get; set; }
        public DateTime? TripEndDateTime { get; set; }
        public string Display { get; set; }
        public int Score { get; set; }
        public int IsBusPrivTrip { get; set; }
        public string FromAddress { get; set; }
        public string ToAddress { get; set; }
    }
}
