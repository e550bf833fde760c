/*
 * Lets the user mark a trip as business or private. The trip's Business code sets which buttons
 * appear. The view model raises an event for each choice; the handler posts it to the API, writes
 * the new code back into the caller's TripMenuViewModel, and raises OnClose.
 */
using LanneTo.Helper;
using LanneTo.Models.ViewModels;
using System;
using Xamarin.Forms;

namespace LanneTo
{
    public partial class BusinessPrivatePage : ContentPage
    {
        BusinessPrivateViewModel businessPrivateViewModel;
        TripMenuViewModel tripViewModel;

        public event EventHandler<EventArgs> OnClose;

        public BusinessPrivatePage(TripMenuViewModel tripViewModel)
        {
            InitializeComponent();

            this.tripViewModel = tripViewModel;

            businessPrivateViewModel = new BusinessPrivateViewModel();
            businessPrivateViewModel.Registration = tripViewModel.Vehicle.Registration;
            businessPrivateViewModel.TripDisplay = tripViewModel.FullDisplay;
            // Code 0 shows both buttons, 1 shows only Private and 2 shows only Business, so the
            // current classification is never offered again.
            businessPrivateViewModel.ShowBusinessButton = tripViewModel.Business == 0 || tripViewModel.Business == 2;
            businessPrivateViewModel.ShowPrivateButton = tripViewModel.Business == 0 || tripViewModel.Business == 1;
            businessPrivateViewModel.OnSetBusiness += BusinessPrivateViewModel_OnSetBusiness;
            businessPrivateViewModel.OnSetPrivate += BusinessPrivateViewModel_OnSetPrivate;

            this.BindingContext = businessPrivateViewModel;
        }

        private async void BusinessPrivateViewModel_OnSetPrivate(object sender, EventArgs e)
        {
            MainController.ShowLoading();

            await ApiHelper.Current.SetPrivateTrip(tripViewModel.Vehicle.VehicleID, tripViewModel.TripID);

            // Writing to the shared tripViewModel lets the caller's trip list show the new state
            // without reloading.
            tripViewModel.Business = 2;

            OnClose?.Invoke(this, new EventArgs());

            MainController.HideLoading();
        }

        private async void BusinessPrivateViewModel_OnSetBusiness(object sender, EventArgs e)
        {
            MainController.ShowLoading();

            await ApiHelper.Current.SetBusinessTrip(tripViewModel.Vehicle.VehicleID, tripViewModel.TripID);

            tripViewModel.Business = 1;

            OnClose?.Invoke(this, new EventArgs());

            MainController.HideLoading();
        }
    }
}
