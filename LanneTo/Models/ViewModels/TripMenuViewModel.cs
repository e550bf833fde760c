/*
 * Presents one trip as a menu row. The constructor copies the trip data once from a TripViewModel,
 * and read-only properties turn it into date range text, address labels, a score face icon and a
 * business/private label, icon and font size. Business is the only stored value here that raises
 * change notifications, so the three properties derived from it refresh together. Row visibility
 * follows the page's MultiSelectMode through two property-change handlers set up in the
 * constructor. The two commands only raise events, and the work is left to whoever subscribes to
 * OnShowTripScore and OnSetBusinessPrivate.
 */
using LanneTo.Helper;
using LanneTo.Resx;
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace LanneTo.Models.ViewModels
{
    [Preserve(AllMembers = true)]
    public class TripMenuViewModel : MenuViewModel
    {
        #region [Variables]

        /// <summary>
        /// Backing value for Business: 1 and 2 select the business and private variants, and any
        /// other value, such as 0, falls through to the default text and the question icon.
        /// </summary>
        private int business;

        #endregion
        #region [Properties]

        public VehicleViewModel Vehicle { get; set; }
        public double TripID { get; set; }
        public DateTime TripStartDateTime { get; set; }
        public DateTime? TripEndDateTime { get; set; }
        public int Score { get; set; }
        public string FromAddress { get; set; }
        public string ToAddress { get; set; }
        public bool ShowTripScore { get; set; }
        /// <summary>
        /// Trip controls appear only for trips that have an end time.
        /// </summary>
        public bool ShowTripControls => TripEndDateTime.HasValue;

        public string FullDisplay { get { return Tools.DateRangeDisplay(TripStartDateTime, TripEndDateTime); } }
        public string ScoreImage {
            get {
                string rating;

                // Lower scores give the happier face: 49 maps to happy, 50 to 99 map to
                // indifferent, and 100 or more maps to sad.
                if (Score < 50)
                    rating = "happy";
                else if (Score < 100)
                    rating = "indifferent";
                else
                    rating = "sad";

                // Builds an embedded resource name such as LanneTo.Images.Icons.facehappy.png.
                return $"LanneTo.Images.Icons.face{rating}.png";
            } 
        }

        public int Business
        {
            get { return business; }
            // The setter raises change for Business and for the text, image and font size derived
            // from it.
            set
            {
                business = value;
                OnPropertyChanged(nameof(Business));
                OnPropertyChanged(nameof(BusinessText));
                OnPropertyChanged(nameof(BusinessImage));
                OnPropertyChanged(nameof(BusinessFontSize));
            }
        }
        public string BusinessText
        {
            get
            {
                // Starts from the combined private/business text, which is kept for any value
                // other than 1 or 2.
                var result = AppResources.PrivateBusiness;
                switch (Business)
                {
                    case 1:
                        result = AppResources.Business;
                        break;
                    case 2:
                        result = AppResources.Private;
                        break;
                }

                return result;
            }
        }
        public string BusinessImage
        {
            get
            {
                var result = "question";
                switch (Business)
                {
                    case 1:
                        result = "business";
                        break;
                    case 2:
                        result = "private";
                        break;
                }
                return $"LanneTo.Images.Icons.{result}.png";
            }
        }

        public double BusinessFontSize
        {
            get
            {
                // Medium is the default, and only a value of exactly 0 drops to small, so a value
                // such as 3 keeps medium size even though it shows the default text.
                var result = Device.GetNamedSize(NamedSize.Medium, typeof(Button));
                if (business == 0)
                    result = Device.GetNamedSize(NamedSize.Small, typeof(Button));

                return result;
            }
        }

        public string FromAddressDisplay => $"{AppResources.From}: {FromAddress}";
        public string ToAddressDisplay => $"{AppResources.To}: {ToAddress}";
        /// <summary>
        /// Rows hide while the page is in multi-select mode, and the constructor re-raises this
        /// property when MultiSelectMode changes.
        /// </summary>
        public bool Visible => !MultiSelectMode;
        public ICommand GetTripScoreCommand { get; set; }
        public ICommand SetBusinessPrivateCommand { get; set; }

        #endregion
        #region [Events]

        public event EventHandler<EventArgs> OnShowTripScore;
        public event EventHandler<EventArgs> OnSetBusinessPrivate;

        #endregion
        #region [Constructor]

        public TripMenuViewModel(VehiclePageViewModel vehiclePageViewModel, VehicleViewModel vehicle, TripViewModel trip, bool showTripScore, bool showBusinessPrivate = true)
        {
            // Starts with the page's MultiSelectMode and copies it on every page property change,
            // whatever its name.
            MultiSelectMode = vehiclePageViewModel.MultiSelectMode;
            vehiclePageViewModel.PropertyChanged += (s, e) =>
            {
                MultiSelectMode = vehiclePageViewModel.MultiSelectMode;
            };

            // Visible is computed rather than stored, so it needs its own notification whenever
            // MultiSelectMode is reported as changed on this object.
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(MultiSelectMode))
                    OnPropertyChanged(nameof(Visible));
            };

            Vehicle = vehicle;
            TripID = trip.TripID;
            TripStartDateTime = trip.TripStartDateTime;
            TripEndDateTime = trip.TripEndDateTime;
            FromAddress = trip.FromAddress;
            ToAddress = trip.ToAddress;
            Score = trip.Score;
            // Assigns the field rather than Business, so no change notifications fire while the
            // object is being built.
            business = trip.IsBusPrivTrip;
            ShowTripScore = showTripScore;
            // The commands take no parameter, and subscribers receive this row as the sender, from
            // which they can read TripID or Business.
            GetTripScoreCommand = new Command(() => { OnShowTripScore?.Invoke(this, new EventArgs()); });
            SetBusinessPrivateCommand = new Command(() => { OnSetBusinessPrivate?.Invoke(this, new EventArgs()); });
        }

        #endregion
    }
}
