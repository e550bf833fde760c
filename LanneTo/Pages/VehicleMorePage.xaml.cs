/*
 * Shows a page of actions for one vehicle and binds to itself, so its XAML reads the commands and
 * flags it exposes. The alerts, info and settings commands each raise a matching event with the
 * vehicle as sender, and subscribers decide what happens next.
 */
using System;
using LanneTo.Models;
using LanneTo.Models.ViewModels;
using LanneTo.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using System.Windows.Input;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.PlatformConfiguration;

namespace LanneTo.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VehicleMorePage : ContentPage
    {
        private VehicleViewModel vehicle;

        /// <summary>
        /// Handlers receive the vehicle passed to the constructor as sender.
        /// </summary>
        public event EventHandler<EventArgs> OnShowVehicleAlerts;
        public event EventHandler<EventArgs> OnShowVehicleInfo;
		public event EventHandler<EventArgs> OnShowVehicleSettings;
		public string RegistrationFleetNum { get; set; }

		public ICommand AlertsCommand { get; set; }
        public ICommand InfoCommand { get; set; }
        public ICommand CameraCommand { get; set; }
        public ICommand SettingsCommand { get; set; }
		public bool ShowCameras { get; set; }
        public VehicleMorePage(VehicleViewModel vehicle)
		{
			InitializeComponent();
			this.vehicle = vehicle;

			RegistrationFleetNum = vehicle.RegistrationFleetNum;
			AlertsCommand = new Command(() =>
			{
                OnShowVehicleAlerts?.Invoke(vehicle, new EventArgs());

			});

			InfoCommand = new Command(() =>
			{
				OnShowVehicleInfo?.Invoke(vehicle, new EventArgs());
			});

			SettingsCommand = new Command(() =>
			{
				OnShowVehicleSettings?.Invoke(vehicle, new EventArgs());
			});

            // Read once at construction, so a later change to the user's permission does not show
            // on this page.
            ShowCameras = User.Current.CanShowCameras;

            // Set last because the page raises no property-change notifications, so bindings
            // attached earlier would not see the values assigned above.
            BindingContext = this;
        }
    }
}
