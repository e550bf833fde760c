using System;
using LanneTo.Helper;
using LanneTo.Models;
using LanneTo.Models.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneTo.Pages
{
    /// <summary>
    /// Shows one vehicle's settings as the server holds them; Save stores them and raises OnClose.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VehicleSettingsPage : ContentPage
    {
        readonly VehicleViewModel vehicle;

        public event EventHandler<EventArgs> OnClose;

        public VehicleSettingsPage(VehicleViewModel vehicle)
        {
            InitializeComponent();
            this.vehicle = vehicle;
            GetVehicleSettings();
        }

        async void GetVehicleSettings()
        {
            MainController.ShowLoading();
            var settings = await ApiHelper.Current.GetVehicleSettingsAsync(User.Current.UserName, vehicle.VehicleID);
            // The view model raises no change notification, so it is bound only once it is filled.
            if (settings != null)
            {
                settings.RegistrationFleetNum = vehicle.RegistrationFleetNum;
                settings.SaveCommand = new Command(async () =>
                {
                    MainController.ShowLoading();
                    await ApiHelper.Current.SaveVehicleSettingsAsync(User.Current.UserName, vehicle.VehicleID, settings.TripScore, settings.Business);
                    MainController.HideLoading();
                    OnClose?.Invoke(this, EventArgs.Empty);
                });
                BindingContext = settings;
            }
            MainController.HideLoading();
        }
    }
}
