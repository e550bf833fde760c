/*
 * Tests how the app handles push messages. It covers registering the device's messaging token with
 * the server, subscribing to the Global topic and channel, posting incoming messages, and routing
 * a tapped or stored payload to a page. Each test starts the app afresh through SignedIn,
 * SignedInToStay or Start, then drives it on the main thread with Main and WaitFor. Server state
 * is polled off the main thread with Eventually and Registered. Settings.NotificationPayload is
 * state shared between the host and the app's controller; tests check that handling it leaves it
 * null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Android.StandIn;
using Firebase.Messaging;
using LanneTo.Helpers;
using LanneTo.Models;
using LanneTo.Models.ViewModels;
using LanneTo.Pages;
using Newtonsoft.Json.Linq;
using Xunit;
using static LanneTo.Tests.TestApp;

namespace LanneTo.Tests
{
    public class PushTests
    {
        /// <summary>
        /// Parses the JSON from the state endpoint, takes its Devices object, and returns true when
        /// any entry has this MessagingID and the Type "10". It blocks on Result, so it runs on the
        /// test thread inside Eventually or an Assert, never inside Main.
        /// </summary>
        static bool Registered(string token) =>
            ((JObject)JObject.Parse(new HttpClient().GetStringAsync("https://api.sellalialive.example/StandIn/State").Result)["Devices"])
                .Properties().Any(d => (string)d.Value["MessagingID"] == token && (string)d.Value["Type"] == "10");

        /// <summary>
        /// Signs in with Stay logged in ticked, so the password is kept.
        /// </summary>
        static void SignedInToStay()
        {
            // A fresh Start gives a new settings file, so the Stay logged in box begins unticked.
            Start();
            // Ticking the box raises a warning that must be accepted. A refusal unticks it, as the
            // sign-in tests show, and the password would not be kept.
            Main(() => ((LoginPageViewModel)Page<LoginPage>().BindingContext).RememberMe = true);
            WaitFor(() => Android.StandIn.Screen.PendingAlert != null, "the warning");
            Main(() => Android.StandIn.Screen.Answer(true));
            Login("demo", "demo123");
            // Only the controller is awaited here, not the master page becoming visible as in
            // SignedIn.
            WaitFor(() => App.MainController != null, "the main page");
        }

        [Fact]
        public void TheMainPageRegistersTheDeviceAndSubscribesToGlobal()
        {
            SignedIn();

            // Registration reaches the server asynchronously, so it is polled rather than asserted
            // once.
            Eventually(() => Registered(Device.FcmToken), "the registration on the server");
            // Assert.Single also proves that no second channel was created.
            Assert.Equal("Global", Assert.Single(Device.NotificationChannels).Id);
            Assert.Contains("Global", Device.Topics);
            // The started service's intent must carry the signed-in user's name as its UserName
            // extra.
            Assert.Contains(Device.StartedServices, s => s.GetStringExtra("UserName") == "demo");
        }

        [Fact]
        public void NothingIsRegisteredWhileNoUserIsSignedIn()
        {
            Start();
            // EnableNotification is called directly with nobody signed in. WaitIdle lets any
            // queued work run, so the negative checks below cannot pass merely because that work
            // had not yet happened.
            Main(() => Xamarin.Forms.DependencyService.Get<ISellaliaNotify>().EnableNotification("demo"));
            Device.WaitIdle();

            Assert.False(Registered(Device.FcmToken));
            Assert.Empty(Device.Topics);
        }

        [Fact]
        public void ANewTokenIsRegisteredOnlyForAUserWithAStoredPassword()
        {
            SignedIn();
            Eventually(() => Registered(Device.FcmToken), "the first registration");
            // A user signed in without Stay logged in has no stored password, so the refreshed
            // token is expected not to be registered.
            var withoutPassword = Device.RefreshToken();
            Assert.False(Registered(withoutPassword));

            // This starts again on a fresh device with a stored password, so the first
            // registration is awaited once more before the token changes.
            SignedInToStay();
            Eventually(() => Registered(Device.FcmToken), "the first registration");
            var withPassword = Device.RefreshToken();
            // Here the new token must reach the server, which happens asynchronously.
            Eventually(() => Registered(withPassword), "the new token on the server");
        }

        [Fact]
        public void AMessageWithANotificationPartIsPostedOnTheGlobalChannel()
        {
            SignedIn();
            // The message is delivered only after the app has set up its channel.
            WaitFor(() => Device.NotificationChannels.Any(), "the channel");

            // A data-only message, with no title or body, posts nothing.
            Device.DeliverPush(new RemoteMessage("server", new Dictionary<string, string> { ["vehicleid"] = "1001" }));
            Assert.Empty(Device.Notifications);
            // The same data with a title and body is posted once, with those two values as its
            // title and text.
            Device.DeliverPush(new RemoteMessage("server", new Dictionary<string, string> { ["vehicleid"] = "1001" }, "Harsh braking", "GP 101-ABC"));
            var posted = Assert.Single(Device.Notifications).Notification;
            Assert.Equal(("Global", "Harsh braking", "GP 101-ABC"), (posted.ChannelId, posted.Title, posted.Text));
        }

        [Fact]
        public void TappingATripScorePushOpensTheScoreWithTheBusinessChoiceAndClearsThePayload()
        {
            SignedInToStay();
            // The payload names the first trip the API returns for vehicle 1001, so the score page
            // has a trip the server knows.
            var trip = Helper.ApiHelper.Current.GetTripsAsync(1001, "").Result.First();

            // The tripid is formatted with the invariant culture so the decimal separator is a
            // dot. For example, 46359.375 stays "46359.375" rather than "46359,375".
            Assert.True(AndroidHost.Host.DeliverAndTap(new Dictionary<string, string>
            {
                ["title"] = "Trip ended", ["body"] = "GP 101-ABC", ["productid"] = "60", ["vehicleid"] = "1001",
                ["exctype"] = "21", ["tripid"] = trip.TripID.ToString(System.Globalization.CultureInfo.InvariantCulture), ["notiftype"] = "0"
            }));

            WaitFor(() => Page<BehaviourScorePage>() != null, "the trip score");
            var score = Main(() => (ScoreViewModel)Page<BehaviourScorePage>().BindingContext);
            // The business choice is awaited, not asserted, because it may be set after the page
            // appears.
            WaitFor(() => score.ShowBusinessButton, "the business choice");
            Assert.Equal(trip.TripID, score.TripID);
            // Opening the score from the tap is expected to leave no stored payload behind.
            Assert.Null(Settings.NotificationPayload);
        }

        [Fact]
        public void AnyOtherPushShowsTheAlertOnTheMapWithTheAlertList()
        {
            var controller = SignedIn();
            // All three vehicle rows must exist before Vehicle(1001) runs, because its Single
            // throws when the row is missing.
            WaitForVehicles(3);
            // The more page is opened first so the test can show that handling the payload closes
            // it and returns to the map.
            Main(() => Vehicle(1001).MoreCommand.Execute(null));
            WaitFor(() => Page<VehicleMorePage>() != null, "the more page");
            // The payload carries an exception of type 2 from the server's alert list, with its
            // ExceptionID and TripID.
            var alert = Helper.ApiHelper.Current.GetAlertsAsync("demo").Result.First(a => a.ExceptionType == 2);
            Main(() => controller.HandleNotification(new NotificationPayload("60", 1001, "Max speed", "GP 101-ABC", 2, alert.ExceptionID, alert.TripID, 0, 0, 0, null)));

            WaitFor(() => Map.CustomPins.Any(p => p.Exceptions.Contains("Max speed exceeded")), "the alert on the map");
            // Handling the alert also expands the Alerts root row of the menu.
            WaitFor(() => Root("Alerts").Expanded, "the alert list");
            // The page that was open is closed, so the map shows.
            WaitFor(() => controller.MapPage.Navigation.NavigationStack.Count == 1, "the map on top");
        }

        [Fact]
        public void APayloadWithoutAVehicleOpensNothingAndIsCleared()
        {
            var controller = SignedIn();
            // VehicleID 0 means the payload names no vehicle.
            Settings.NotificationPayload = new NotificationPayload("60", 0, "t", "m", 21, 0, 46356.25, 0, 0, 0, null);
            Main(() => controller.HandleNotification());

            Assert.Null(Settings.NotificationPayload);
            // The pause gives any wrongly started navigation time to show. A stack count of 1
            // afterwards means only the map's root page is open.
            System.Threading.Thread.Sleep(300);
            Assert.Equal(1, Main(() => controller.MapPage.Navigation.NavigationStack.Count));
        }
    }
}
