/*
 * Runs the sign-in screen: it either signs in automatically with stored credentials or collects a
 * username and password from the bound view model. A successful sign-in goes through
 * CheckUserTokenAndLogin, which stores the user, picks a product and ends in GoToMainPageAsync.
 * That method replaces the application's main page with a new master page and MainController. The
 * view model calls back into Login and ForgotPassword, and its property changes are watched here
 * to confirm the remember-me warning and to strip spaces from the username.
 */
using System;
using System.ComponentModel;
using System.Linq;
using LanneTo.Controls;
using LanneTo.Helper;
using LanneTo.Models;
using LanneTo.Models.ViewModels;
using LanneTo.Pages;
using LanneTo.Resx;
using Plugin.DeviceInfo;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneTo
{
    [Preserve(AllMembers = true)]
    public partial class LoginPage : ContentPage, INotifyPropertyChanged
    {
        private readonly LoginPageViewModel loginViewModel;

        public LoginPage()
        {
            InitializeComponent();

            // The view model gets the two actions its commands invoke, so its buttons call back
            // into this page.
            loginViewModel = new LoginPageViewModel(Login, ForgotPassword);
            loginViewModel.PropertyChanged += Login_PropertyChanged;

            BindingContext = loginViewModel;

            // The form stays hidden while an automatic sign-in is attempted; each branch below
            // that cannot sign in silently shows it again.
            scrollView.IsVisible = false;
            if (User.IsStoredUser)
            {
                var user = User.RetrieveStoredUser();

                User.Current = user;
                loginViewModel.UserName = user.UserName;

                if (!string.IsNullOrEmpty(user.Password))
                {
                    CheckUserTokenAndLogin(user.UserName, user.Password, true, true);
                }
                else
                {
                    scrollView.IsVisible = true;
                }
            }
            else
            {
                scrollView.IsVisible = true;
            }
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // When the reported orientation disagrees with the measured sides, the image spans the
            // whole main page width; otherwise it takes half, e.g. 400 for an 800-wide main page.
            if ((DeviceInfo.IsOrientationPortrait() && width > height) || (!DeviceInfo.IsOrientationPortrait() && width < height))
            {
                imageView.WidthRequest = Application.Current.MainPage.Width;
            }
            else
            {
                imageView.WidthRequest = Application.Current.MainPage.Width / 2;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        public void Login()
        {
            // An empty or null username or password is rejected here before any network call.
            if (string.IsNullOrEmpty(loginViewModel.UserName) || loginViewModel.Password == null || loginViewModel.Password.Length == 0)
            {
                DisplayAlert("Error", "Please enter a username and password", AppResources.OK);
                return;
            }

            CheckUserTokenAndLogin(loginViewModel.UserName, loginViewModel.Password, loginViewModel.RememberMe, false);
        }

        private async void Login_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "RememberMe")
            {
                if (loginViewModel.RememberMe)
                {
                    var result = await DisplayAlert("Confirm", "Warning: The 'Stay Logged In' feature will allow anyone to access the Sellalia App on your device without a password.", "Accept", "Cancel").ConfigureAwait(true);

                    if (result == false)
                    {
                        // Setting this back to false raises PropertyChanged again, but the flag is
                        // then false, so no second prompt appears.
                        loginViewModel.RememberMe = false;
                    }
                }
            }
            else if (e.PropertyName == "UserName")
            {
                if (loginViewModel.UserName.Contains(" "))
                {
                    // The assignment raises UserName again, but the new value has no spaces, so it
                    // stops there; for example "a b" becomes "ab".
                    loginViewModel.UserName = loginViewModel.UserName.Replace(" ", "");
                }
            }
        }

        public async void ForgotPassword()
        {
            if (string.IsNullOrEmpty(loginViewModel.UserName))
            {
                await DisplayAlert("Error", "Please enter your username and try again", AppResources.OK).ConfigureAwait(false);
                return;
            }

            MainController.ShowLoading();
            var result = await ApiHelper.Current.ForgotPasswordAsync(loginViewModel.UserName).ConfigureAwait(true);
            MainController.HideLoading();

            // A null result shows a generic retry message; a Result other than "ok" or "error"
            // shows nothing.
            if (result == null)
            {
                await DisplayAlert("Error", "Please try again", AppResources.OK).ConfigureAwait(false);
                return;
            }

            if (result.Result == "ok")
            {
                await DisplayAlert("Success", result.Message, AppResources.OK).ConfigureAwait(false);
            }
            else if (result.Result == "error")
            {
                await DisplayAlert("Error", result.Message, AppResources.OK).ConfigureAwait(false);
            }
        }

        private async void CheckUserTokenAndLogin(string username, string password, bool rememberMe, bool autoLogin)
        {
            MainController.ShowLoading();

            // The platform and version are joined with a space into one device description, and
            // the model is sent separately.
            var response = await ApiHelper.Current.LoginAsync(username, password, $"{ CrossDeviceInfo.Current.Platform } { CrossDeviceInfo.Current.Version }", CrossDeviceInfo.Current.Model, rememberMe, autoLogin).ConfigureAwait(true);

            // Success needs all three: a response, at least one product and a non-empty token. A
            // response missing any of these counts as wrong credentials below.
            if (response != null && response.Products?.Count > 0 && !string.IsNullOrEmpty(response.UserToken))
            {
                response.Password = rememberMe ? loginViewModel.Password : null;
                // Automatic sign-in keeps the stored user and only refreshes its token and
                // products before saving.
                if (autoLogin)
                {
                    var userToken = response.UserToken;
                    if (!string.IsNullOrEmpty(userToken))
                    {
                        User.Current.UserToken = userToken;
                        User.Current.Products = response.Products;
                        User.UpdateStoredUser();
                        GoToMainPageAsync();
                    }
                }
                else
                {
                    // The first product is stored as the default at once, so a single-product
                    // account needs no choice.
                    ProductSelected(response, response.Products.First());
                    if (response.Products.Count == 1)
                    {
                        GoToMainPageAsync();
                    }
                    else
                    {
                        var productPage = new ProductSelectionPage
                        {
                            IsModal = true
                        };
                        // The main page is opened once the modal selection page goes away.
                        productPage.Disappearing += new EventHandler(delegate
                        {
                            GoToMainPageAsync();
                        });

                        await Navigation.PushModalAsync(productPage).ConfigureAwait(true);
                    }
                }
            }
            else if (response != null)
            {
                // After a rejected sign-in the form reappears and the password is cleared for a
                // new attempt.
                scrollView.IsVisible = true;
                loginViewModel.Password = "";
                MainController.HideLoading();
                DisplayAlert("Failed", "Username or password was incorrect", AppResources.OK);
            }
            else
            {
                // The request failed and ApiHelper has said why; the form lets the user try again.
                scrollView.IsVisible = true;
            }
            // Runs after every path that reaches this point, including the null-response branch,
            // which has not hidden the indicator itself.
            MainController.HideLoading();
        }

        private async void GoToMainPageAsync()
        {
            MainController.ShowLoading();

            // The short delay returns control to the caller before the pages are built.
            // ConfigureAwait(true) resumes on the UI context, where page creation must run.
            await System.Threading.Tasks.Task.Delay(10).ConfigureAwait(true);

            VehiclePage vehiclePage = new VehiclePage();
            MapPage mapPage = new MapPage();

            MasterPage masterPage = new MasterPage(vehiclePage, mapPage);

            App.MainController = new MainController(masterPage, vehiclePage, mapPage);

            // Replacing MainPage removes this login page from the app.
            Application.Current.MainPage = App.MainController.MasterPage;
        }

        private void ProductSelected(User user, Product product)
        {
            // The response object itself becomes the current user, with the chosen product
            // attached, and is then saved.
            user.Product = product;
            User.Current = user;
            User.UpdateStoredUser();
        }
    }
}
