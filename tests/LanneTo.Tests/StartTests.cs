/*
 * Tests the app's Android start. The splash activity must hand over to a single MainActivity
 * showing the login page, and TranslateExtension must resolve texts. A configuration change the
 * app does not handle must recreate the activity. Notification extras given to the splash activity
 * are stored as Settings.NotificationPayload, while a non-numeric vehicle leaves no payload.
 */
using System.Collections.Generic;
using Android.StandIn;
using LanneTo.Droid;
using LanneTo.Helpers;
using Xunit;

namespace LanneTo.Tests
{
    public class StartTests
    {
        [Fact]
        public void SplashActivityStartsTheAppOnTheLoginPage()
        {
            TestApp.Start();

            Assert.IsType<LoginPage>(TestApp.Main(() => Xamarin.Forms.Application.Current.MainPage));
            // The splash screen leaves no history once MainActivity has taken over.
            Assert.IsType<MainActivity>(Assert.Single(Device.Activities));
            // A known key yields its resource text. An unknown key yields the key itself.
            Assert.Equal("Would you like to view the quick start guide?", new TranslateExtension { Text = "ViewQuickStart" }.ProvideValue(null));
            Assert.Equal("NoSuchKey", new TranslateExtension { Text = "NoSuchKey" }.ProvideValue(null));
        }

        [Fact]
        public void ASettingChangeTheAppDoesNotHandleCreatesItsScreenAfresh()
        {
            TestApp.SignedIn();
            var before = Assert.Single(Device.Activities);

            // The app does not handle a UiMode change, so the old activity is destroyed, a new
            // MainActivity is created, and the app shows the login page again.
            Device.ChangeConfiguration(Android.Content.PM.ConfigChanges.UiMode);
            Assert.True(before.IsDestroyed);
            Assert.IsType<MainActivity>(Device.CurrentActivity);
            TestApp.WaitFor(() => TestApp.Page<LoginPage>() != null, "the app started afresh");
        }

        [Fact]
        public void NotificationExtrasGivenToSplashActivityAreStoredAsThePayload()
        {
            // The tripid and exceptionid strings are parsed as doubles. The exceptionid ends up in
            // the payload's Start, and CommsrecipientID is 0 because no extra supplies it.
            TestApp.Start(new Dictionary<string, string>
            {
                ["productid"] = "60", ["vehicleid"] = "1001", ["title"] = "Harsh braking", ["message"] = "ABC 123",
                ["exctype"] = "5", ["tripid"] = "46359.375", ["exceptionid"] = "46359.384722222225", ["notiftype"] = "0"
            });

            var payload = Settings.NotificationPayload;
            Assert.Equal(("60", 1001, "Harsh braking", 5, 46359.375, 46359.384722222225, 0L),
                (payload.ProductID, payload.VehicleID, payload.Title, payload.ExcType, payload.TripID, payload.Start, payload.CommsrecipientID));
        }

        [Fact]
        public void NotificationWithANonNumericVehicleStoresNoPayload()
        {
            // "ABC123" cannot be parsed as a vehicle number, so no payload is stored at all,
            // rather than one with vehicle 0.
            TestApp.Start(new Dictionary<string, string> { ["productid"] = "60", ["vehicleid"] = "ABC123" });

            Assert.Null(Settings.NotificationPayload);
        }
    }
}
