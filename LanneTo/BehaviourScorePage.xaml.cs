/*
 * Shows a driving-behaviour score either for one trip or for a date range, with the mode chosen by
 * whether the constructor receives an end date. The constructor builds and binds one
 * ScoreViewModel, then starts a loader that is not awaited, so the page appears before any data
 * arrives. The trip loader reads vehicle settings and then the trip score; the range loader reads
 * a range score. Both copy results into the bound instance and wrap their network calls in the
 * shared loading indicator. The view-trip, business and private commands report back to the host
 * through the OnViewTripOnMap and OnClose events.
 */
using LanneTo.Helper;
using LanneTo.Models.ViewModels;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LanneTo
{
    public partial class BehaviourScorePage : ContentPage
    {
        public event EventHandler<EventArgs> OnClose;
        public event EventHandler<EventArgs> OnViewTripOnMap;

        /// <summary>
        /// The constructor replaces this instance before binding, so only the constructor's object
        /// is ever bound.
        /// </summary>
        private ScoreViewModel scoreViewModel = new ScoreViewModel();

        /// <summary>
        /// start is an OLE Automation date number; it becomes both the trip start time and the
        /// TripID sent when classifying the trip. A null end selects single-trip mode.
        /// </summary>
        public BehaviourScorePage(string productID, int vehicleID, double start, DateTime? end, bool isNotification = false)
        {
            InitializeComponent();

            scoreViewModel = new ScoreViewModel
            {
                ShowTripScore = false,
                ShowViewTripButton = false,
                ShowBusinessButton = false,
                ShowDriver = false,
                ViewTripCommand = new Command(() => OnViewTripOnMap?.Invoke(this, new EventArgs())),
                BusinessCommand = new Command(async () => await SetBusinessTripAsync()),
                PrivateCommand = new Command(async () => await SetPrivateTripAsync()),
                Trip = end == null,
                TripStartDT = Tools.OAtoDateTime(start),
                VehicleID = vehicleID,
                TripID = start,
                TripEndDT = null
            };

            // Binding happens before either loader starts, so the values the loaders write later
            // land on the object the page is bound to.
            this.BindingContext = scoreViewModel;

            if (end == null)
            {
                scoreViewModel.ShowTripScore = true;
                scoreViewModel.ShowViewTripButton = true;
                // Neither loader is awaited; the constructor returns while the request is still
                // pending.
                GetInfoTrip(productID, vehicleID, start, isNotification);
            }
            else
            {
                GetInfoRange(productID, vehicleID, scoreViewModel.TripStartDT, end.Value, isNotification);
            }
        }

        /// <summary>
        /// If the settings request returns null, no score is fetched and only the loading indicator
        /// is hidden. In notification mode the vehicle settings decide which sections and buttons
        /// appear.
        /// </summary>
        private async void GetInfoTrip(string productID, int vehicleID, double tripID, bool isNotification)
        {
            MainController.ShowLoading();

            VehicleSettingsViewModel vehicleSettings = await ApiHelper.SelectedProduct(productID).GetVehicleSettingsAsync(LanneTo.Models.User.Current.UserName, vehicleID);

            if (vehicleSettings != null)
            {
                scoreViewModel.ShowViewTripButton = true;

                if (isNotification)
                {
                    scoreViewModel.ShowTripScore = vehicleSettings.TripScore;
                    scoreViewModel.ShowBusinessButton = vehicleSettings.Business;

                    // With TripScore false and Business false, the page has nothing to offer, so
                    // it asks the host to open the map right away. The score is still fetched
                    // afterwards.
                    if (!vehicleSettings.TripScore && !vehicleSettings.Business)
                    {
                        OnViewTripOnMap?.Invoke(this, new EventArgs());
                    }
                }

                ScoreViewModel score = await ApiHelper.SelectedProduct(productID).GetTripScore(vehicleID, tripID);

                // Fields are copied one by one into the bound instance rather than swapping
                // BindingContext. TripEndDT takes the trip's End, and Trip set to true marks the
                // data as loaded.
                if (score != null)
                {
                    scoreViewModel.Score = score.Score;
                    scoreViewModel.Distance = score.Distance;
                    scoreViewModel.MaxSpeed = score.MaxSpeed;
                    scoreViewModel.RoadSpeedExceeded = score.RoadSpeedExceeded;
                    scoreViewModel.MaxSpeedExceeded = score.MaxSpeedExceeded;
                    scoreViewModel.HarshMovements = score.HarshMovements;
                    scoreViewModel.HarshAccelerations = score.HarshAccelerations;
                    scoreViewModel.HarshBrakes = score.HarshBrakes;
                    scoreViewModel.TotalExceptions = score.TotalExceptions;
                    scoreViewModel.Start = score.Start;
                    scoreViewModel.End = score.End;
                    scoreViewModel.TripEndDT = score.End;
                    scoreViewModel.Trip = true;
                }
            }

            MainController.HideLoading();
        }

        /// <summary>
        /// Range scores come from ApiHelper.Current rather than the product-specific helper used
        /// for trips.
        /// </summary>
        private async void GetInfoRange(string productID, int vehicleID, DateTime start, DateTime end, bool isNotification)
        {
            MainController.ShowLoading();

            ScoreViewModel score = await ApiHelper.Current.GetRangeScore(vehicleID, start, end);

            if(score != null)
            {
                scoreViewModel.Score = score.Score;
                scoreViewModel.Distance = score.Distance;
                scoreViewModel.MaxSpeed = score.MaxSpeed;
                scoreViewModel.RoadSpeedExceeded = score.RoadSpeedExceeded;
                scoreViewModel.MaxSpeedExceeded = score.MaxSpeedExceeded;
                scoreViewModel.HarshMovements = score.HarshMovements;
                scoreViewModel.HarshAccelerations = score.HarshAccelerations;
                scoreViewModel.HarshBrakes = score.HarshBrakes;
                scoreViewModel.TotalExceptions = score.TotalExceptions;
                scoreViewModel.TripStartDT = score.TripStartDT;
                scoreViewModel.TripEndDT = score.TripEndDT;
                scoreViewModel.TripDisplay = score.TripDisplay;
            }

            // These run even when the score request returns null, so the chosen range and the
            // score section always show. The buttons stay hidden because a range has no single
            // trip to classify.
            scoreViewModel.Start = start;
            scoreViewModel.End = end;
            scoreViewModel.ShowTripScore = true;
            scoreViewModel.ShowViewTripButton = false;
            scoreViewModel.ShowBusinessButton = false;

            MainController.HideLoading();
        }

        private void Close()
        {
            OnClose?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// The trip is identified by the same OA start value passed to the constructor. OnClose
        /// fires before the loading indicator is hidden.
        /// </summary>
        private async Task SetBusinessTripAsync()
        {
            MainController.ShowLoading();

            await ApiHelper.Current.SetBusinessTrip(scoreViewModel.VehicleID, scoreViewModel.TripID);

            OnClose?.Invoke(this, new EventArgs());

            MainController.HideLoading();
        }

        private async Task SetPrivateTripAsync()
        {
            MainController.ShowLoading();

            await ApiHelper.Current.SetPrivateTrip(scoreViewModel.VehicleID, scoreViewModel.TripID);

            OnClose?.Invoke(this, new EventArgs());

            MainController.HideLoading();
        }
    }
}
