/*
 * Backs the vehicle list page: it tracks whether multi-select is on, supplies localized button
 * texts, a platform-specific logo margin and search-bar text color, and exposes commands plus a
 * menu list that starts empty. The constructor wraps four caller actions as commands. The
 * behaviour, vehicle-settings and arm commands start null and are left for the page to assign.
 */
using System;
using LanneTo.Helpers;
using LanneTo.Resx;
using Xamarin.Forms;
using Color = Xamarin.Forms.Color;

namespace LanneTo.Models.ViewModels
{
    public class VehiclePageViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        //Variables
        private bool multiSelectMode;
        #region Properties
        
        public bool MultiSelectMode
        {
            get { return multiSelectMode; }
            // Raises three names, because NotMultiSelectMode and MultiLocateText are both derived
            // from this flag.
            set { multiSelectMode = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("MultiSelectMode"));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("NotMultiSelectMode"));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("MultiLocateText"));
            }
        }

        public bool NotMultiSelectMode => !multiSelectMode;

        /// <summary>
        /// Initial value, replaced when the constructor picks the platform color.
        /// </summary>
        public Xamarin.Forms.Color SearchBar_TextColor { get; set; } = Xamarin.Forms.Color.White;

        public string MultiLocateText
        {
            get
            {
                // The text switches to ShowOnMap while selecting and back to MultiLocate
                // otherwise.
                return MultiSelectMode ? AppResources.ShowOnMap : AppResources.MultiLocate;
            }
        }

        public string CancelText
        {
            get
            {
                return AppResources.Cancel;
            }
        }

        public string RefreshText
        {
            get
            {
                return AppResources.Refresh;
            }
        }

        public string SettingsText
        {
            get
            {
                return AppResources.Settings;
            }
        }
        #endregion
        public Thickness SellaliaLogoMargin
        {
            get
            {
                // iOS gets a top margin of 40 instead of 10; the left, right and bottom margins
                // stay 60, 60 and 5.
                return Device.RuntimePlatform == Device.iOS ? new Thickness(60, 40, 60, 5) : new Thickness(60, 10, 60, 5);
            }
        }

        public Command MultiLocateCommand { get; set; }
        public Command CancelMultiLocateCommand { get; set; }
        public Command RefreshCommand { get; set; }
        public Command SettingsCommand { get; set; }
        public Command BehaviourCommand { get; set; }
        public Command VehicleSettingsCommand { get; set; }
        public Command ArmCommand { get; set; }
        public ObservableCollectionFast<MenuViewModel> MenuItems { get; set; }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public VehiclePageViewModel(Action multiLocateCommand, Action cancelMultiLocateCommand, Action refreshAction, Action settingsAction)
        {
            MenuItems = new ObservableCollectionFast<MenuViewModel>();
            MultiLocateCommand = new Command(multiLocateCommand);
            CancelMultiLocateCommand = new Command(cancelMultiLocateCommand);
            RefreshCommand = new Command(refreshAction);
            SettingsCommand = new Command(settingsAction);

            // iOS before major version 13 gets dark text "333333", and every other case gets
            // white. The color is set once here without notification, so bindings only see the
            // value present when they first read it.
            if (Device.RuntimePlatform == Device.iOS && Xamarin.Essentials.DeviceInfo.Version.Major < 13)
            {
                SearchBar_TextColor = Color.FromHex("333333");
            }
            else
            {
                SearchBar_TextColor = Color.White;
            }
        }
    }
}
