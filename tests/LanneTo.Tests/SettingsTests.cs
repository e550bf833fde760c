/*
 * Tests the settings page and what it leads to: the user and version details, the areas switch,
 * password change, product change, help pages, the first-load quick start offer, a stored
 * language, and logout. OpenSettings signs in afresh as demo, opens the page through the vehicle
 * menu's SettingsCommand, and returns the page's view model. Tests then act on that model inside
 * Main. Several results arrive asynchronously, so they are awaited with WaitFor before they are
 * asserted.
 */
using System.Linq;
using Android.StandIn;
using LanneTo.Helpers;
using LanneTo.Models;
using LanneTo.Models.ViewModels;
using LanneTo.Pages;
using Xamarin.Forms;
using Xunit;
using static LanneTo.Tests.TestApp;

namespace LanneTo.Tests
{
    public class SettingsTests
    {
        static SettingsViewModel OpenSettings()
        {
            var controller = SignedIn();
            // The settings page is reached through the menu's command, as a tap would do.
            Main(() => ((VehiclePageViewModel)controller.VehiclePage.BindingContext).SettingsCommand.Execute(null));
            WaitFor(() => Page<SettingsPage>() != null, "the settings page");
            return Main(() => (SettingsViewModel)Page<SettingsPage>().BindingContext);
        }

        [Fact]
        public void SettingsShowTheUserTheVersionsAndTheAreasSwitch()
        {
            var settings = OpenSettings();

            // The latest version arrives after the page opens, so it is awaited. The app version
            // combines the version with its build, as in "1.4.0 Build:600".
            WaitFor(() => settings.LatestVersion == "1.4.2", "the latest version");
            Assert.Equal(("demo", "1.4.0 Build:600"), (settings.UserName, settings.AppVersion));
            Assert.NotNull(Main(() => settings.SelectedProductImage));
            // Setting the switch on the view model must write through to the stored
            // ShowVehicleAreas setting.
            Main(() => settings.ShowVehicleAreas = true);
            Assert.True(Settings.ShowVehicleAreas);
        }

        [Fact]
        public void ChangePasswordShowsTheServersAnswer()
        {
            var settings = OpenSettings();
            Main(() => settings.ChangePasswordCommand.Execute(null));
            WaitFor(() => Page<ChangePasswordPage>() != null, "the change password page");

            Main(() =>
            {
                var form = (ChangePasswordViewModel)Page<ChangePasswordPage>().BindingContext;
                form.CurrentPassword = "demo123";
                // The new password and its repeat differ, "one" against "two".
                form.NewPassword = "one";
                form.RepeatNewPassword = "two";
                form.ChangePasswordCommand.Execute(null);
            });
            WaitFor(() => Screen.PendingAlert != null, "the answer");
            // The answer is expected as an alert titled Error. After it is dismissed, the change
            // password page stays open.
            Assert.Equal("Error", Screen.PendingAlert.Title);
            Main(() => Screen.Answer(true));
            Assert.NotNull(Page<ChangePasswordPage>());
        }

        [Fact]
        public void ChangingTheProductRefreshesTheMenu()
        {
            Start();
            // The fleet user has two products, so the product page appears and the first logo is
            // tapped.
            Login("fleet", "fleet123");
            PickProduct(0);
            WaitFor(() => App.MainController != null && Screen.VisiblePages.Contains(App.MainController.MasterPage), "the main page");
            var menu = (VehiclePageViewModel)Main(() => App.MainController.VehiclePage.BindingContext);
            // The first product's menu has two departments. After the change it must have one, and
            // the current product becomes "60".
            WaitFor(() => menu.MenuItems.OfType<DepartmentMenuViewModel>().Count() == 2, "the product's two departments");

            Main(() => menu.SettingsCommand.Execute(null));
            WaitFor(() => Page<SettingsPage>() != null, "the settings page");
            Main(() => ((SettingsViewModel)Page<SettingsPage>().BindingContext).ChangeProductCommand.Execute(null));
            PickProduct(1);

            // The settings page is also expected to close once the other product is chosen.
            WaitFor(() => Page<SettingsPage>() == null && menu.MenuItems.OfType<DepartmentMenuViewModel>().Count() == 1, "the other product's menu");
            Assert.Equal("60", User.Current.Product.ProductID);
        }

        [Fact]
        public void HelpShowsTheFiveHelpPages()
        {
            var settings = OpenSettings();
            Main(() => settings.HelpCommand.Execute(null));

            WaitFor(() => Page<HelpPage>() != null, "the help page");
            // Only help pages with both text and an image count, and there must be exactly five.
            Assert.Equal(5, Page<HelpPage>().HelpPages.Count(p => p.Text.Length > 0 && p.ImageSource != null));
        }

        [Fact]
        public void TheFirstLoadOffersTheQuickStartOnce()
        {
            // With firstLoad set, User.InitialLoad starts true, so the Welcome offer appears. It
            // is awaited for 15 seconds instead of the default 20.
            SignedIn(firstLoad: true);
            WaitFor(() => Dialogs.PendingConfirm?.Title == "Welcome", "the quick start offer", 15000);
            Main(() => Dialogs.Answer(true));

            WaitFor(() => Page<HelpPage>() != null, "the help page");
            // Accepting the offer opens help and clears InitialLoad, so the offer is not made
            // again.
            Assert.False(User.InitialLoad);
        }

        [Fact]
        public void AStoredLanguageIsTheCultureOfTheTextsFromTheNextStartOn()
        {
            Start();
            // The language is stored, and the restart keeps the same settings file so the new
            // start reads it.
            Main(() => Settings.LanguageCode = "de");
            Start(keepSettings: true);
            try
            {
                Assert.Equal("de", LanneTo.Resx.AppResources.Culture.Name);
            }
            finally
            {
                // English is stored again whether or not the assertion passed.
                Settings.LanguageCode = "en";
            }
        }

        [Fact]
        public void LogoutAsksThenForgetsTheTokenAndShowsTheLoginPage()
        {
            var settings = OpenSettings();
            // Logout first shows a warning, which the test accepts.
            Main(() => settings.LogoutCommand.Execute(null));
            AnswerAlert("Warning: Logging out will disable the 'Stay Logged In' feature.");

            WaitFor(() => Xamarin.Forms.Application.Current.MainPage is LoginPage, "the login page");
            var stored = User.RetrieveStoredUser();
            // The stored user keeps its name but loses both its token and its password.
            Assert.Equal(("demo", null, null), (stored.UserName, stored.UserToken, stored.Password));
        }
    }
}
