/*
 * Carries the fields of one notification. These are the product and vehicle, title and message,
 * exception and notification type codes, and a trip ID with several times held as doubles. It also
 * carries an optional comms recipient ID, which stays null when none applies.
 */
using System;

namespace LanneTo.Models
{
    public class NotificationPayload
    {
        public string ProductID { get; set; }
        public int VehicleID { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public int ExcType { get; set; }
        public double Start { get; set; }
        public double TripID { get; set; }
        public double TripEndDT { get; set; }
        public double DateTime { get; set; }
        public int NotifType { get; set; }
        public long? CommsrecipientID { get; set; }

        public NotificationPayload(string productID, int vehicleID, string title, string message, int excType, double start, double tripID, double tripEndDT, double dateTime, int notifType, long? CommsrecipientID)
        {
            ProductID = productID;
            VehicleID = vehicleID;
            Title = title;
            Message = message;
            ExcType = excType;
            Start = start;
            TripID = tripID;
            TripEndDT = tripEndDT;
            DateTime = dateTime;
            NotifType = notifType;
            // The parameter has the same name as the property, so this. is needed here, or the
            // parameter would be assigned to itself.
            this.CommsrecipientID = CommsrecipientID;
        }
    }
}
