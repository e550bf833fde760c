/*
 * Carries one driving-score row for display: vehicle and period, trip times, driver, distance,
 * speed and harsh-event counts, and the score itself, each raising PropertyChanged when set
 * through its property. Some values are derived rather than stored. TripDisplay formats the trip
 * times, ShowDriver follows the driver text and ScoreImage picks a face icon from the score, so
 * the setters they depend on also raise those names. The view-trip, business and private commands
 * are left for the code that builds the row to assign.
 */
using LanneTo.Helper;
using LanneTo.Helpers;
using LanneTo.Pages;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace LanneTo.Models.ViewModels
{
    public class ScoreViewModel : INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// These fields are public, so assigning them directly skips change notification; bound
        /// views only update when the matching property is set.
        /// </summary>
        public string registration;
        public int vehicleID;
        public DateTime start;
        public DateTime end;
        public double tripID;
        public DateTime tripStartDT;
        public DateTime? tripEndDT;
        public bool trip;
        public string tripDisplay;
        public string driver;
        public bool showDriver;
        public int distance;
        public int maxSpeed;
        public int roadSpeedExceeded;
        public int maxSpeedExceeded;
        public int harshMovements;
        public int harshAccelerations;
        public int harshBrakes;
        public int totalExceptions;
        public int score;
        public bool showTripScore;
        public bool showViewTripButton;
        public bool showBusinessButton;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every caller passes nameof explicitly, so the CallerMemberName default is not relied on.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        #region Properties



        public string Registration
        {
            get { return registration; }
            set { registration = value; OnPropertyChanged(nameof(Registration)); }
        }

        public int VehicleID
        {
            get { return vehicleID; }
            set { vehicleID = value; OnPropertyChanged(nameof(VehicleID)); }
        }

        public DateTime Start
        {
            get { return start; }
            set { start = value; OnPropertyChanged(nameof(Start)); }
        }

        public DateTime End
        {
            get { return end; }
            set { end = value; OnPropertyChanged(nameof(End)); }
        }

        public double TripID
        {
            get { return tripID; }
            set { tripID = value; OnPropertyChanged(nameof(TripID)); }
        }

        public DateTime TripStartDT
        {
            get { return tripStartDT; }
            // Also raises TripDisplay, because that text is computed from this value; the
            // TripEndDT and Trip setters do the same.
            set { tripStartDT = value; OnPropertyChanged(nameof(TripStartDT)); OnPropertyChanged(nameof(TripDisplay)); }
        }

        /// <summary>
        /// Newtonsoft.Json reads this property through OAtoDateTimeConverter instead of its default
        /// date handling. The nullable type lets the end time be absent.
        /// </summary>
        [JsonConverter(typeof(OAtoDateTimeConverter))]
        public DateTime? TripEndDT
        {
            get { return tripEndDT; }
            set { tripEndDT = value; OnPropertyChanged(nameof(TripEndDT)); OnPropertyChanged(nameof(TripDisplay)); }
        }

        public bool Trip
        {
            get { return trip; }
            set { trip = value; OnPropertyChanged(nameof(Trip)); OnPropertyChanged(nameof(TripDisplay)); }
        }

        public string TripDisplay
        {
            get
            {
                // When Trip is true the range is formatted with Tools.DateRangeDisplay, otherwise
                // with DateRangeDisplayNoTime. The getter always recomputes the text from the
                // three trip properties.
                if (this.Trip)
                    return Tools.DateRangeDisplay(TripStartDT, TripEndDT);
                else
                    return Tools.DateRangeDisplayNoTime(TripStartDT, TripEndDT);
            }
            set { tripDisplay = value; OnPropertyChanged(nameof(TripDisplay)); }
        }


        public string Driver
        {
            get { return driver; }
            set { driver = value; OnPropertyChanged(nameof(Driver)); OnPropertyChanged(nameof(ShowDriver)); }
        }

        public bool ShowDriver
        {
            // Computed from the driver text: null or "" gives false and any other name gives true.
            // The Driver setter raises this name so bindings read it again.
            get { return !String.IsNullOrEmpty(driver); }
            set { showDriver = value; OnPropertyChanged(nameof(ShowDriver)); }
        }

        public int Distance
        {
            get { return distance; }
            set { distance = value; OnPropertyChanged(nameof(Distance)); }
        }

        public int MaxSpeed
        {
            get { return maxSpeed; }
            set { maxSpeed = value; OnPropertyChanged(nameof(MaxSpeed)); }
        }

        public int RoadSpeedExceeded
        {
            get { return roadSpeedExceeded; }
            set { roadSpeedExceeded = value; OnPropertyChanged(nameof(RoadSpeedExceeded)); }
        }

        public int MaxSpeedExceeded
        {
            get { return maxSpeedExceeded; }
            set { maxSpeedExceeded = value; OnPropertyChanged(nameof(MaxSpeedExceeded)); }
        }

        public int HarshMovements
        {
            get { return harshMovements; }
            set { harshMovements = value; OnPropertyChanged(nameof(HarshMovements)); }
        }

        public int HarshAccelerations
        {
            get { return harshAccelerations; }
            set { harshAccelerations = value; OnPropertyChanged(nameof(HarshAccelerations)); }
        }

        public int HarshBrakes
        {
            get { return harshBrakes; }
            set { harshBrakes = value; OnPropertyChanged(nameof(HarshBrakes)); }
        }

        public int TotalExceptions
        {
            get { return totalExceptions; }
            set { totalExceptions = value; OnPropertyChanged(nameof(TotalExceptions)); }
        }

        public int Score
        {
            get { return score; }
            // Also raises ScoreImage, since the face icon is derived from the score.
            set { score = value; OnPropertyChanged(nameof(Score)); OnPropertyChanged(nameof(ScoreImage)); }
        }

        public ImageSource ScoreImage
        {
            get
            {
                string imageName = "";

                // A lower score gives the happier face: 49 gives happy, 50 to 99 give indifferent,
                // and 100 or more give sad, so a score of 75 loads faceindifferent.
                if (Score < 50)
                    imageName = "happy";
                else if (Score < 100)
                    imageName = "indifferent";
                else
                    imageName = "sad";

                // Builds an embedded resource name such as "LanneTo.Images.Icons.facehappy.png".
                // The image must be embedded under exactly that name.
                return ImageSource.FromResource("LanneTo.Images.Icons.face" + imageName + ".png");
            }
            
        }

        /// <summary>
        /// These flags are plain values set by whoever builds the row; unlike ShowDriver, they are
        /// not derived from other values.
        /// </summary>
        public bool ShowTripScore
        {
            get { return showTripScore; }
            set { showTripScore = value; OnPropertyChanged(nameof(ShowTripScore)); }
        }

        public bool ShowViewTripButton
        {
            get { return showViewTripButton; }
            set { showViewTripButton = value; OnPropertyChanged(nameof(ShowViewTripButton)); }
        }

        public bool ShowBusinessButton
        {
            get { return showBusinessButton; }
            set { showBusinessButton = value; OnPropertyChanged(nameof(ShowBusinessButton)); }
        }

        /// <summary>
        /// Command properties raise no change notification, so they need to be assigned before the
        /// row is bound.
        /// </summary>
        public Command ViewTripCommand { get; set; }

        public Command BusinessCommand { get; set; }
        
        public Command PrivateCommand { get; set; }

        #endregion
    }
}
