/*
 * Drives the settings screen: it shows app, time-zone, user and product details, and runs the
 * logout, change-password, help and product-change flows from bound commands. IsBusy guards them:
 * each flow sets it as it starts, every command's can-execute check reads it, and it is cleared
 * when the pushed page disappears or the logout dialog closes. The latest app version is fetched
 * in the background from the constructor. Session and product data come from User.Current.
 */
using LanneTo.Helper;
using LanneTo.Helpers;
using LanneTo.Pages;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using static LanneTo.Helper.ApiHelper;

namespace LanneTo.Models.ViewModels
{
    public class SettingsViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly INavigation navigation;
        private string _latestVersion;

        #region Events

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        #endregion

        #region Constructor

        public SettingsViewModel(INavigation navigation)
        {
            this.navigation = navigation;
            LogoutCommand = new Command(async () => await LogoutAsync(), () => !IsBusy);
            ChangePasswordCommand = new Command(async () => await ChangePasswordAsync(), () => !IsBusy);
            HelpCommand = new Command(async () => await ShowHelpAsync(), () => !IsBusy);
            ChangeProductCommand = new Command(async () => await ChangeProductAsync(), () => !IsBusy);
            // Must come after the commands are created, because the IsBusy setter calls
            // ChangeCanExecute on each of them and would throw on a null command.
            IsBusy = false;
            // Not awaited: the constructor returns at once, and LatestVersion is filled, with
            // notification, when the API call completes.
            GetLatestAppVersion();
        }

        #endregion

        #region Commands

        public Command ChangePasswordCommand { get; set; }
        public Command HelpCommand { get; set; }
        public Command ChangeProductCommand { get; set; }
        public Command LogoutCommand { get; set; }

        #endregion

        #region Properties

        bool isBusy;

        /// <summary>
        /// Each change asks the commands again whether they can run.
        /// </summary>
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                isBusy = value;
                LogoutCommand.ChangeCanExecute();
                ChangePasswordCommand.ChangeCanExecute();
                HelpCommand.ChangeCanExecute();
                ChangeProductCommand.ChangeCanExecute();
            }
        }

        public string LatestVersion
        {
            get { return _latestVersion; }
            set
            {
                _latestVersion = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("LatestVersion"));
            }
        }

        public string AppVersion { get { return AppInfo.VersionString + " Build:" + AppInfo.BuildString; } }

        public string TimeZone { get { return TimeZoneInfo.Local.DisplayName ?? ""; } }

        public string UserName { get { return User.Current.UserName; } }

        /// <summary>
        /// Reads and writes Settings directly with no change notification.
        /// </summary>
        public bool ShowVehicleAreas { get { return Settings.ShowVehicleAreas; } set { Settings.ShowVehicleAreas = value; } }

        ImageSource selectedProductImage;

        public ImageSource SelectedProductImage
        {
            get
            {
                // FindIndex gives -1 when the current product is not in the list, and the next
                // line then falls back to the first product. The list must hold at least one
                // entry.
                int index = User.Current.Products.FindIndex(x => x.ProdLstID == User.Current.Product.ProdLstID);
                Product product = User.Current.Products[index < 0 ? 0 : index];
                if (!String.IsNullOrEmpty(product.ButtonLogoData))
                {
                    // Drops everything up to and including the first comma, as in a data URI
                    // header. With no comma, IndexOf gives -1, so adding 1 starts at 0 and the
                    // whole string is decoded.
                    byte[] imageBytes = Convert.FromBase64String(product.ButtonLogoData.Substring(product.ButtonLogoData.IndexOf(',') + 1));
                    // The image is decoded again on every read. When the logo data is empty, the
                    // previously stored image, or null, is returned.
                    SelectedProductImage = ImageSource.FromStream(() => { return new System.IO.MemoryStream(imageBytes); });
                }

                return selectedProductImage;
            }
            set
            {
                selectedProductImage = value;
            }
        }

        #endregion

        #region Methods

        private async Task ChangePasswordAsync()
        {
            IsBusy = true;
            ChangePasswordPage page = new ChangePasswordPage();
            page.Disappearing += (sender2, e2) =>
            {
                // Raised on return so that the bound product logo is read again.
                OnPropertyChanged(nameof(SelectedProductImage));
                IsBusy = false;
            };
            await navigation.PushAsync(page);
        }

        private async Task ShowHelpAsync()
        {
            IsBusy = true;
            HelpPage page = new HelpPage();
            page.Disappearing += (sender2, e2) =>
            {
                OnPropertyChanged(nameof(SelectedProductImage));
                IsBusy = false;
            };
            await navigation.PushAsync(page);
        }

        private async Task ChangeProductAsync()
        {
            if (User.Current.Products.Count > 1)
            {
                IsBusy = true;
                ProductSelectionPage page = new ProductSelectionPage();
                page.Disappearing += (sender2, e2) =>
                {
                    IsBusy = false;
                    // After the selection page has gone, this pops one more page from the same
                    // navigation stack.
                    navigation.PopAsync();
                };
                await navigation.PushAsync(page);
            }
        }

        private async Task LogoutAsync()
        {
            IsBusy = true;
            var confirm = await Application.Current.MainPage.DisplayAlert("Confirm Logout", "Warning: Logging out will disable the 'Stay Logged In' feature.", "Logout", "Cancel");
            if (confirm)
            {
                // Clearing the token and password and storing the user is what turns off staying
                // logged in. The new LoginPage then replaces the whole page stack.
                User.Current.UserToken = null;
                User.Current.Password = null;
                User.UpdateStoredUser();
                Application.Current.MainPage = new LoginPage();
            }
            IsBusy = false;
        }

        private async void GetLatestAppVersion()
        {
            LatestVersion = await ApiHelper.Current.GetLatestAppVersion();
        }

        #endregion
    }
}
