/*
 * Describes one alert for a menu list, covering the vehicle, exception, position, address, trip,
 * time and message text. It derives display values that come out empty rather than null. The full
 * constructor copies every argument, then replaces the event name with the subject when the
 * exception type is 0.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using LanneTo.Helper;

namespace LanneTo.Models.ViewModels
{
    [Preserve(AllMembers = true)]
    public class AlertViewModel : MenuViewModel
    {
        public int VehicleID { get; set; }
        public string Registration { get; set; }
        public int ExceptionType { get; set; }
        public string EventName { get; set; }
        public double ExceptionID { get; set; }
        public string Position { get; set; }
        public string Address { get; set; }
        public bool ShowAddress
        {
            // True for any non-empty text, including text that is only whitespace.
            get { return !String.IsNullOrEmpty(Address); }
        }
        public double TripID { get; set; }
        public DateTime? DateTime { get; set; }

        public string DateTimeString
        {
            get
            {
                // With no time set, the view gets an empty string instead of a formatted date.
                if (!DateTime.HasValue)
                {
                    return "";
                }
                return Tools.DateTimeDisplay(DateTime.Value);
            }
        }
        public string Subject { get; set; }
        public string Body { get; set; }
        public int NotifType { get; set; }
        public string ProductID { get; set; }

        /// <summary>
        /// Leaves every value at its default, so EventName stays null even when the type is 0.
        /// </summary>
        public AlertViewModel()
        {
        }

        public AlertViewModel(int vehicleID, string registration, int exceptionType, string eventName, double exceptionID, string position, string address, double tripID, DateTime? dateTime, string subject, string body, int notifType, string productID)
        {
            VehicleID = vehicleID;
            Registration = registration;
            ExceptionType = exceptionType;
            EventName = eventName;
            ExceptionID = exceptionID;
            Position = position;
            Address = address;
            TripID = tripID;
            DateTime = dateTime;
            Subject = subject;
            Body = body;
            NotifType = notifType;
            ProductID = productID;
            // This runs after EventName has already been assigned, so for type 0 the subject
            // replaces whatever eventName was passed.
            if (exceptionType == 0)
            {
                EventName = subject;
            }
        }
    }
}
