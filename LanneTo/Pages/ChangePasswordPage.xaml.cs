using System;
using LanneTo.Helper;
using LanneTo.Models;
using LanneTo.Models.ViewModels;
using LanneTo.Resx;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneTo.Pages
{
    /// <summary>
    /// Sends the password change to the server and shows its answer; a successful change goes
    /// back to the settings page.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangePasswordPage : ContentPage
    {
        readonly ChangePasswordViewModel changePasswordViewModel = new ChangePasswordViewModel();

        public ChangePasswordPage()
        {
            InitializeComponent();
            changePasswordViewModel.OnChangePassword += ChangePasswordViewModel_OnChangePassword;
            BindingContext = changePasswordViewModel;
        }

        async void ChangePasswordViewModel_OnChangePassword(object sender, EventArgs e)
        {
            MainController.ShowLoading();
            // The helper answers an anonymous object with result and message strings.
            dynamic answer = await ApiHelper.Current.ChangePasswordAsync(User.Current.UserName, changePasswordViewModel.CurrentPassword,
                changePasswordViewModel.NewPassword, changePasswordViewModel.RepeatNewPassword);
            MainController.HideLoading();

            if (answer == null)
            {
                await DisplayAlert(AppResources.Error, "Please try again", AppResources.OK);
                return;
            }

            bool ok = answer.result == "ok";
            await DisplayAlert(ok ? "Success" : AppResources.Error, (string)answer.message, AppResources.OK);
            if (ok)
                await Navigation.PopAsync();
        }
    }
}
