/*
 * Loads the alerts for one vehicle from the API and raises an event when an alert is tapped so a
 * subscriber can show it on a map. The constructor starts the load without awaiting it, so the
 * page binds to itself only once Alerts is filled.
 */
using System;
using System.Collections.Generic;
using LanneTo.Helper;
using LanneTo.Models;
using LanneTo.Models.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneTo.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VehicleAlertsPage : ContentPage
    {
        public VehicleViewModel Vehicle { get; set; }
        public List<AlertViewModel> Alerts { get; set; }


        public event EventHandler<ShowAlertOnMapEventArgs> OnShowAlertOnMap;

        public VehicleAlertsPage(VehicleViewModel vehicle)
        {
            InitializeComponent();
            Vehicle = vehicle;
            GetVehicleAlerts(vehicle);
        }

        async void GetVehicleAlerts(VehicleViewModel vehicle)
        {
            MainController.ShowLoading();
            Alerts = await ApiHelper.Current.GetVehicleAlertsAsync(User.Current.UserName,
                vehicle.VehicleID, User.Current.Product.ProductID);
            // Alerts is a plain property, so setting the binding after it is assigned is what
            // makes the list show the loaded data.
            BindingContext = this;
            MainController.HideLoading();
        }

        private void List_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // If the tapped item is not an AlertViewModel, the event args carry null.
            OnShowAlertOnMap?.Invoke(this, new ShowAlertOnMapEventArgs(e.Item as AlertViewModel));
        }

        void List_ItemSelected(System.Object sender, Xamarin.Forms.SelectedItemChangedEventArgs e)
        {
            // Clearing the selection raises this handler again with null, and this check stops
            // that second call from looping.
            if (e.SelectedItem != null)
            {
                ((ListView)sender).SelectedItem = null;
            }
        }
    }
}
