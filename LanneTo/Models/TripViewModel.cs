/*
 * Has the same members as Trip, and nothing here converts between the two. Preserve keeps all
 * members through linking.
 */
using System;
using Xamarin.Forms.Internals;
namespace LanneTo.Models
{
    [Preserve(AllMembers = true)]
    public class TripViewModel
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
