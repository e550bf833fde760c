/*
 * Tests the main page's menu, whose rows for departments, vehicles, trips, alerts and groups load
 * their children from the server when tapped and close on a second tap. Most tests sign in with
 * the default account and wait for its three vehicles, under one department that opens by itself.
 * FailNext makes a given endpoint's next call fail, to check that a row stops loading and recovers
 * on the next tap. Tests that change server state (arming, vehicle settings) put it back
 * afterwards or flip it twice. The other tests follow a row or command into the map, the score
 * pages and the vehicle pages.
 */
using System;
using System.Linq;
using Android.StandIn;
using LanneTo.Helper;
using LanneTo.Models;
using LanneTo.Models.ViewModels;
using LanneTo.Pages;
using Xamarin.Forms;
using Xunit;
using static LanneTo.Tests.TestApp;

namespace LanneTo.Tests
{
    /// <summary>
    /// The main page's menu: vehicles, trips, alerts, arming, the vehicle pages, business/private
    /// and scores.
    /// </summary>
    public class MenuTests
    {
        /// <summary>
        /// Vehicle 1002 starts armed, so its button offers Disarm and arming is allowed; only 1001
        /// has cameras. Vehicle rows use the VehicleDataTemplate resource.
        /// </summary>
        [Fact]
        public void VehiclesShowTheirControlsAndRowsCollapseOnASecondTap()
        {
            SignedIn();
            // The only department opens by itself.
            WaitForVehicles(3);
            var department = Assert.Single(Rows<DepartmentMenuViewModel>());
            Assert.Equal(("Disarm", true), (Vehicle(1002).ArmedText, Vehicle(1002).ArmAllowed));
            Assert.Equal((true, false), (Vehicle(1001).Vehicle.HasCameras, Vehicle(1003).Vehicle.HasCameras));
            Assert.Same(Application.Current.Resources["VehicleDataTemplate"], Main(() => new VehicleDataTemplateSelector().SelectTemplate(Vehicle(1001), null)));

            // A second tap on the department closes its vehicles and a third reopens them. Tapping
            // the Vehicles root removes the departments altogether.
            TapRow(department);
            WaitForVehicles(0);
            TapRow(department);
            WaitForVehicles(3);
            TapRow(Root("Vehicles"));
            WaitFor(() => !VehicleMenu.MenuItems.OfType<DepartmentMenuViewModel>().Any(), "the vehicles to close");
        }

        /// <summary>
        /// The recovery check is repeated at each level: trips, vehicles, departments. A failed
        /// fetch must clear Loading, or the next tap could not start a new load.
        /// </summary>
        [Fact]
        public void ARowWhoseFetchFailsStopsLoadingAndLoadsOnTheNextTap()
        {
            SignedIn();
            WaitForVehicles(3);
            var department = Assert.Single(Rows<DepartmentMenuViewModel>());

            // The failure is set before the tap, so it hits the vehicle's trip fetch.
            FailNext("/vehicle/gettrips");
            TapRow(Vehicle(1001));
            WaitFor(() => !Vehicle(1001).Loading, "the failed trips");
            TapRow(Vehicle(1001));
            WaitFor(() => Rows<TripMenuViewModel>().Count == 3, "the trips");

            TapRow(department);
            WaitForVehicles(0);
            FailNext("/vehicle/getvehicles");
            TapRow(department);
            WaitFor(() => !department.Loading, "the failed vehicles");
            TapRow(department);
            WaitForVehicles(3);

            TapRow(Root("Vehicles"));
            WaitFor(() => !Rows<DepartmentMenuViewModel>().Any(), "the vehicles to close");
            FailNext("/vehicle/getdepartments");
            TapRow(Root("Vehicles"));
            WaitFor(() => !Root("Vehicles").Loading, "the failed departments");
            TapRow(Root("Vehicles"));
            WaitForVehicles(3);
        }

        [Fact]
        public void ASingleVehicleIsLocatedAtFirstLoadAndAProductMayForbidArming()
        {
            // With only one vehicle on the account, it is located on the map at first load without
            // any tap. Its product forbids arming.
            SignedIn("solo", "solo123");

            WaitFor(() => Map.CustomPins.Count == 1, "the vehicle on the map");
            Assert.Equal(3001, Map.CustomPins[0].Vehicle.VehicleID);
            Assert.False(Vehicle(3001).ArmAllowed);
        }

        /// <summary>
        /// The search text filters whichever branch is open. Settle lets each filtering pass finish
        /// before rows are counted.
        /// </summary>
        [Fact]
        public void SearchFiltersVehiclesAlertsAndGroupsByRegistration()
        {
            SignedIn();
            WaitForVehicles(3);
            // A partial registration leaves only vehicle 1002.
            Search("202-d");
            Settle();
            Assert.Equal(new[] { 1002 }, Rows<VehicleMenuViewModel>().Select(v => v.Vehicle.VehicleID));

            TapRow(Root("Alerts"));
            Settle();
            // The alerts branch opens under the existing "202-d" filter, which matches none of
            // them; "101" matches all three.
            Assert.Empty(Rows<AlertViewModel>());
            Search("101");
            Settle();
            Assert.Equal(3, Rows<AlertViewModel>().Count);

            TapRow(Root("Communicator"));
            Settle();
            // Under the "101" filter the groups branch shows one group, and "202" matches none.
            Assert.Single(Rows<GroupModel>());
            Search("202");
            Settle();
            Assert.Empty(Rows<GroupModel>());
        }

        [Fact]
        public void AStaleAnswerForAnOlderFilterIsDropped()
        {
            SignedIn();
            WaitForVehicles(3);

            Main(() =>
            {
                // The refresh for "202" still waits for the server when the search is cleared and
                // the menu is built afresh, as a change of language does; its answer is then stale.
                Search("202");
                Search("");
                App.MainController.VehiclePage.Init();
            });

            // Settle gives the late answer for "202" time to arrive. The single department left
            // afterwards shows it neither replaced nor duplicated the rebuilt rows.
            WaitFor(() => Rows<VehicleMenuViewModel>().Count >= 3, "the vehicles");
            Settle();
            Assert.Single(Rows<DepartmentMenuViewModel>());
        }

        /// <summary>
        /// The arming is flipped on the server behind the menu's back, so only a real reload can
        /// show it. The finally block restores it for the other tests.
        /// </summary>
        [Fact]
        public void RefreshReloadsTheOpenBranch()
        {
            SignedIn();
            WaitForVehicles(3);
            var armed = Vehicle(1003).Armed;
            ApiHelper.Current.ArmVehicleAsync(1003, !armed).Wait();
            try
            {
                Main(() => VehicleMenu.RefreshCommand.Execute(null));
                WaitFor(() => VehicleMenu.MenuItems.OfType<VehicleMenuViewModel>().Any(v => v.Vehicle.VehicleID == 1003 && v.Armed != armed), "the server's arming");
            }
            finally
            {
                ApiHelper.Current.ArmVehicleAsync(1003, armed).Wait();
            }
        }

        [Fact]
        public void AVehicleListsItsTripsAndATripShowsOnTheMap()
        {
            SignedIn();
            WaitForVehicles(3);
            TapRow(Vehicle(1001));
            WaitFor(() => Rows<TripMenuViewModel>().Count == 3, "the trips");

            // Trip texts come from the server's trip. Of the date range, only its leading date
            // text is compared.
            var trip = Rows<TripMenuViewModel>().OrderBy(t => t.TripID).ElementAt(1);
            Assert.Equal(("From: Sandton City, Sandton", "LanneTo.Images.Icons.facesad.png", "Private / Business"), (trip.FromAddressDisplay, trip.ScoreImage, trip.BusinessText));
            Assert.Equal("02 Dec 2026 ", Tools.DateRangeDisplay(trip.TripStartDateTime, null).Substring(0, 12));

            // Tapping a trip plots its six positions; tapping its vehicle again closes the trips.
            TapRow(trip);
            WaitFor(() => Map.CustomPins.Count == 6, "the trip's positions on the map");
            TapRow(Vehicle(1001));
            WaitFor(() => Rows<TripMenuViewModel>().Count == 0, "the trips to close");
        }

        /// <summary>
        /// The first command only enters selection mode and relabels itself. Run with nothing
        /// selected, it alerts instead of locating.
        /// </summary>
        [Fact]
        public void MultiLocateShowsTheSelectedVehicles()
        {
            SignedIn();
            WaitForVehicles(3);
            Main(() => VehicleMenu.MultiLocateCommand.Execute(null));
            Assert.Equal("Show on map", VehicleMenu.MultiLocateText);
            Main(() => VehicleMenu.MultiLocateCommand.Execute(null));
            AnswerAlert("Please select one or more vehicles");

            // In selection mode, tapping rows selects vehicles instead of opening their trips.
            TapRow(Vehicle(1001));
            TapRow(Vehicle(1003));
            Main(() => VehicleMenu.MultiLocateCommand.Execute(null));
            WaitFor(() => Map.CustomPins.Count == 2, "two vehicles on the map");
            // Ids are sorted because pin order is not what is under test.
            Assert.Equal(new[] { 1001, 1003 }, Map.CustomPins.Select(p => p.Vehicle.VehicleID).OrderBy(id => id));

            Main(() => VehicleMenu.CancelMultiLocateCommand.Execute(null));
            Assert.False(VehicleMenu.MultiSelectMode);
        }

        /// <summary>
        /// The confirmation names the action that follows from the current state. The state is
        /// flipped twice, so the vehicle ends as it began.
        /// </summary>
        [Fact]
        public void ArmingAsksThenFlipsTheVehicle()
        {
            SignedIn();
            WaitForVehicles(3);
            var vehicle = Vehicle(1003);
            var armed = vehicle.Armed;

            Main(() => vehicle.ArmCommand.Execute(null));
            AnswerAlert((armed ? "Disarm" : "Arm") + " Vehicle?");
            WaitFor(() => vehicle.Armed != armed, "the new state");
            Assert.Equal(armed ? "Arm" : "Disarm", vehicle.ArmedText);
            Main(() => vehicle.ArmCommand.Execute(null));
            AnswerAlert((armed ? "Arm" : "Disarm") + " Vehicle?");
            WaitFor(() => vehicle.Armed == armed, "the state back");
        }

        [Fact]
        public void AlertsShowOnTheMapOrOpenTheWeeklyScore()
        {
            SignedIn();
            WaitForVehicles(3);
            TapRow(Root("Alerts"));
            WaitFor(() => Rows<AlertViewModel>().Count == 3, "the alerts");
            // General alerts (NotifType 1) use their own template.
            var general = Rows<AlertViewModel>().Single(a => a.NotifType == 1);
            Assert.Same(Application.Current.Resources["AlertGeneralDataTemplate"], Main(() => new VehicleDataTemplateSelector().SelectTemplate(general, null)));

            // An alert with ExceptionType 2 is plotted with a "Max speed exceeded" exception.
            TapRow(Rows<AlertViewModel>().Single(a => a.ExceptionType == 2));
            WaitFor(() => Map.CustomPins.Any(p => p.Exceptions.Contains("Max speed exceeded")), "the alert on the map");

            // A weekly-score alert (NotifType 2) opens the score page on the same Monday-to-Sunday
            // week that the weekly-score theory below expects.
            TapRow(Rows<AlertViewModel>().Single(a => a.NotifType == 2));
            WaitFor(() => Page<BehaviourScorePage>() != null, "the weekly score");
            var score = Main(() => (ScoreViewModel)Page<BehaviourScorePage>().BindingContext);
            WaitFor(() => score.Score > 0, "the week's score");
            Assert.Equal((new DateTime(2026, 11, 30), new DateTime(2026, 12, 6, 23, 59, 59)), (score.Start, score.End));
        }

        /// <summary>
        /// The more page's info, alerts and settings commands push pages on the map page's
        /// navigation stack.
        /// </summary>
        [Fact]
        public void MorePageOpensTheVehiclesAlertsInfoAndSettings()
        {
            var controller = SignedIn();
            WaitForVehicles(3);
            Main(() => Vehicle(1001).MoreCommand.Execute(null));
            WaitFor(() => Page<VehicleMorePage>() != null, "the more page");
            var more = Page<VehicleMorePage>();

            Main(() => more.InfoCommand.Execute(null));
            WaitFor(() => Page<VehicleInfoPage>()?.BindingContext is VehicleInfoViewModel, "the vehicle's info");
            var info = Main(() => (VehicleInfoViewModel)Page<VehicleInfoPage>().BindingContext);
            Assert.Equal(("Toyota", "Hilux 2.8 GD-6", "White", "AHTFR22G706101001"), (info.Make, info.Model, info.Colour, info.VIN));
            // Popping returns to the more page, so its alerts command can run next.
            Main(() => controller.MapPage.Navigation.PopAsync());

            Main(() => more.AlertsCommand.Execute(null));
            WaitFor(() => Page<VehicleAlertsPage>()?.Alerts?.Count == 3, "the vehicle's alerts");
            // Tapping a speeding alert closes the alerts page and plots the alert on the map.
            TapRow((ListView)Page<VehicleAlertsPage>().Content, Page<VehicleAlertsPage>().Alerts.First(a => a.ExceptionType == 2));
            WaitFor(() => Page<VehicleAlertsPage>() == null && Map.CustomPins.Count > 0, "the alert on the map");
        }

        [Fact]
        public void VehicleSettingsAreSavedAndTheAppGoesBackToTheRoot()
        {
            var controller = SignedIn();
            WaitForVehicles(3);
            Main(() => Vehicle(1001).MoreCommand.Execute(null));
            WaitFor(() => Page<VehicleMorePage>() != null, "the more page");
            Main(() => Page<VehicleMorePage>().SettingsCommand.Execute(null));
            WaitFor(() => Page<VehicleSettingsPage>()?.BindingContext is VehicleSettingsViewModel, "the vehicle's settings");
            var settings = Main(() => (VehicleSettingsViewModel)Page<VehicleSettingsPage>().BindingContext);

            // Saving pops back to the root page, leaving a navigation stack of one.
            Main(() => { settings.TripScore = !settings.TripScore; settings.SaveCommand.Execute(null); });
            WaitFor(() => controller.MapPage.Navigation.NavigationStack.Count == 1, "the root page");
            var saved = ApiHelper.Current.GetVehicleSettingsAsync("demo", 1001).Result;
            Assert.Equal(settings.TripScore, saved.TripScore);
            // Saving the opposite of the toggled value puts back the original for later runs.
            ApiHelper.Current.SaveVehicleSettingsAsync("demo", 1001, !settings.TripScore, settings.Business).Wait();
        }

        [Fact]
        public void BusinessPrivateOffersOnlyTheOtherClassAndUpdatesTheTrip()
        {
            SignedIn();
            WaitForVehicles(3);
            TapRow(Vehicle(1001));
            WaitFor(() => Rows<TripMenuViewModel>().Count == 3, "the trips");
            // The last trip is made a business trip on the server and in the row (Business 1), so
            // the page offers only the private button.
            var trip = Rows<TripMenuViewModel>().OrderBy(t => t.TripID).Last();
            ApiHelper.Current.SetBusinessTrip(1001, trip.TripID).Wait();
            Main(() => trip.Business = 1);

            Main(() => trip.SetBusinessPrivateCommand.Execute(null));
            WaitFor(() => Page<BusinessPrivatePage>() != null, "the business/private page");
            var choice = Main(() => (BusinessPrivateViewModel)Page<BusinessPrivatePage>().BindingContext);
            Assert.Equal((false, true), (choice.ShowBusinessButton, choice.ShowPrivateButton));

            Main(() => choice.PrivateCommand.Execute(null));
            // Choosing private sets Business to 2 on the row and IsBusPrivTrip to 2 on the server,
            // and closes the page.
            WaitFor(() => trip.Business == 2 && Page<BusinessPrivatePage>() == null, "the private trip");
            Assert.Equal("Private", trip.BusinessText);
            Assert.Equal(2, ApiHelper.Current.GetTripsAsync(1001, "").Result.Single(t => t.TripID == trip.TripID).IsBusPrivTrip);
        }

        [Fact]
        public void TheTripScoreShowsTheServersCountsAndViewTripShowsTheMap()
        {
            SignedIn();
            WaitForVehicles(3);
            TapRow(Vehicle(1001));
            WaitFor(() => Rows<TripMenuViewModel>().Count == 3, "the trips");
            var trip = Rows<TripMenuViewModel>().OrderBy(t => t.TripID).ElementAt(1);

            // The score page shows the server's counts for the trip: its score, four exceptions
            // and a top speed of 135.
            Main(() => trip.GetTripScoreCommand.Execute(null));
            WaitFor(() => Page<BehaviourScorePage>() != null, "the score page");
            var score = Main(() => (ScoreViewModel)Page<BehaviourScorePage>().BindingContext);
            WaitFor(() => score.TotalExceptions > 0, "the score");
            Assert.Equal((trip.Score, 4, true), (score.Score, score.TotalExceptions, score.Distance > 0 && score.MaxSpeed == 135));

            // ViewTrip closes the score page and plots the trip's six positions.
            Main(() => score.ViewTripCommand.Execute(null));
            WaitFor(() => Page<BehaviourScorePage>() == null && Map.CustomPins.Count == 6, "the trip on the map");
        }

        /// <summary>
        /// The two inline days are a Monday and a Wednesday of one week. Both must give the Monday
        /// to Sunday of the week before, so a notification sent on a Monday does not score its own
        /// week.
        /// </summary>
        [Theory]
        [InlineData(2026, 12, 9)]
        [InlineData(2026, 12, 7)]
        public void TheWeeklyScoreCoversMondayToSundayOfTheWeekBefore(int year, int month, int day)
        {
            var controller = SignedIn();
            // The notification's time travels as an OLE Automation date at 06:00.
            Main(() => controller.HandleNotification(new NotificationPayload("60", 1001, "Weekly score", "", 0, 0, 0, 0,
                new DateTime(year, month, day, 6, 0, 0).ToOADate(), 2, null)));

            WaitFor(() => Page<BehaviourScorePage>() != null, "the weekly score");
            var score = Main(() => (ScoreViewModel)Page<BehaviourScorePage>().BindingContext);
            // The end is polled for because the week is filled in after the page appears. It
            // closes at 23:59:59 on the Sunday.
            WaitFor(() => score.End != default, "the week");
            Assert.Equal((new DateTime(2026, 11, 30), new DateTime(2026, 12, 6, 23, 59, 59)), (score.Start, score.End));
        }
    }
}
