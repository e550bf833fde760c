/*
 * Shows details for one vehicle: the constructor starts an unawaited load of model info for the
 * current user and vehicle, then binds the result to the page.
 */
using System;
using LanneTo.Helper;
using LanneTo.Models;
using LanneTo.Models.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneTo.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VehicleInfoPage : ContentPage
    {
        VehicleViewModel vehicle;
        VehicleInfoViewModel vehicleInfoViewModel;

        public VehicleInfoPage(VehicleViewModel vehicle)
        {
            InitializeComponent();

            this.vehicle = vehicle;

            GetVehicleInfo();
        }

        async void GetVehicleInfo()
        {
            MainController.ShowLoading(null);
            vehicleInfoViewModel = await ApiHelper.Current.GetVehicleModelInfoAsync(User.Current.UserName, vehicle.VehicleID);

            // On null, the binding context stays unchanged but the loading indicator is still
            // hidden.
            if (vehicleInfoViewModel != null)
            {
                // Takes the fleet number from the vehicle passed in.
                vehicleInfoViewModel.RegistrationFleetNum = vehicle.RegistrationFleetNum;

                BindingContext = vehicleInfoViewModel;
            }

            MainController.HideLoading();
        }
    }
}
