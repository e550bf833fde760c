/*
 * Tests the map page by signing in, opening vehicles, trips or alerts through the menu or
 * view-model commands, and then checking two views of the result: the custom pins on the Forms map
 * and the markers, polygons and info windows on the GoogleMap behind CustomMapRenderer.
 * LocateVehicle is the shared way in. It waits for the three vehicles, runs a vehicle's locate
 * command and returns its single titled marker. Waits poll through WaitFor, and its text names
 * what was awaited. The last two tests call MapPage.GetPinType and MapPage.GetRegion directly,
 * with no app running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.StandIn;
using Android.Widget;
using LanneTo.Controls;
using LanneTo.Droid;
using LanneTo.Helper;
using LanneTo.Helpers;
using LanneTo.Models;
using LanneTo.Models.ViewModels;
using Xunit;
using static LanneTo.Tests.TestApp;
using Position = Xamarin.Forms.Maps.Position;

namespace LanneTo.Tests
{
    /// <summary>
    /// The map page drawn through CustomMapRenderer on the stand-in map.
    /// </summary>
    public class MapTests
    {
        /// <summary>
        /// Resolved again on every read, so each check sees the current renderer's map; callers use
        /// ?. because the map may not exist yet.
        /// </summary>
        static GoogleMap NativeMap => Main(() => ((MapView)((CustomMapRenderer)Screen.RendererFor(Map)).Control).Map);

        /// <summary>
        /// The map page's view model, read from its BindingContext on each access.
        /// </summary>
        static MapViewModel MapModel => Main(() => (MapViewModel)App.MainController.MapPage.BindingContext);

        /// <summary>
        /// Untitled markers are area name labels (see the areas test), so counting only titled
        /// markers counts vehicles. Single throws if the locate left more than one.
        /// </summary>
        static Marker LocateVehicle(int id)
        {
            WaitForVehicles(3);
            Main(() => Vehicle(id).LocateCommand.Execute(null));
            WaitFor(() => NativeMap?.Markers.Count(m => m.Title != null) == 1 && Map.CustomPins[0].Vehicle.VehicleID == id, "the vehicle on the map");
            return NativeMap.Markers.Single(m => m.Title != null);
        }

        /// <summary>
        /// Inclusive box test: for example, with southwest (-26.2, 28.0) and northeast (-26.0,
        /// 28.4), the point (-26.1, 28.1) lies inside and (-25.9, 28.1) does not.
        /// </summary>
        static bool Holds(LatLngBounds bounds, Position p) =>
            p.Latitude >= bounds.Southwest.Latitude && p.Latitude <= bounds.Northeast.Latitude && p.Longitude >= bounds.Southwest.Longitude && p.Longitude <= bounds.Northeast.Longitude;

        /// <summary>
        /// The second trip by TripID of vehicle 1001 has six positions, each becoming one pin and
        /// one marker.
        /// </summary>
        [Fact]
        public void ATripBecomesPinsInARegionHoldingThemAllAndRefreshReloadsIt()
        {
            SignedIn();
            WaitForVehicles(3);
            TapRow(Vehicle(1001));
            WaitFor(() => Rows<TripMenuViewModel>().Count == 3, "the trips");
            TapRow(Rows<TripMenuViewModel>().OrderBy(t => t.TripID).ElementAt(1));
            WaitFor(() => NativeMap?.Markers.Count == 6, "the trip's markers");

            var pins = Map.CustomPins;
            // The first and last pins carry the trip start and end labels in place of exceptions;
            // the fourth joins its exceptions with ", ".
            Assert.Equal(("Trip start", "Trip end"), (pins[0].Exceptions, pins[5].Exceptions));
            Assert.Equal("Max speed exceeded, Road speed exceeded", pins[3].Exceptions);
            // Pins and markers are compared pairwise in order, so each marker's rotation must be
            // its own position's heading cast to float.
            Assert.Equal(pins.Select(p => (float)p.VehiclePosition.Heading), NativeMap.Markers.Select(m => m.Rotation));
            var bounds = NativeMap.Projection.VisibleRegion.LatLngBounds;
            Assert.All(pins, p => Assert.True(Holds(bounds, p.Pin.Position)));

            // Pins are emptied first, so reaching six again can only come from the refresh
            // reloading the trip.
            Main(() => Map.CustomPins.Clear());
            Main(() => MapModel.RefreshCommand.Execute(null));
            WaitFor(() => Map.CustomPins.Count == 6, "the trip again");
        }

        /// <summary>
        /// Locating opens the marker's info window at once; its title and speed-limit texts come
        /// from the vehicle and from the pin's MaxSpeed.
        /// </summary>
        [Fact]
        public void ALocatedVehicleOpensItsInfoWindow()
        {
            SignedIn();
            var marker = LocateVehicle(1001);

            Assert.True(marker.IsInfoWindowShown);
            var title = Main(() => marker.InfoWindowView.FindViewById<TextView>(Resource.Id.txtInfoTitle).Text);
            var limit = Main(() => marker.InfoWindowView.FindViewById<TextView>(Resource.Id.txtInfoSpeedLimit).Text);
            Assert.Equal(("GP 101-ABC (T1)", "Max speed: " + Map.CustomPins[0].VehiclePosition.MaxSpeed + " km/h"), (title, limit));
        }

        /// <summary>
        /// The expected areas come straight from the API for vehicle 1001, and the setting is
        /// switched on before locating so the first draw includes them.
        /// </summary>
        [Fact]
        public void AreasAreDrawnWithTheirNamesOnlyWhenShownAndAllowed()
        {
            SignedIn();
            var areas = ApiHelper.Current.GetAreasAsync(1001).Result.Areas;
            Settings.ShowVehicleAreas = true;
            LocateVehicle(1001);
            // Each area becomes one polygon.
            WaitFor(() => NativeMap.Polygons.Count == areas.Count, "the areas");
            // Label markers carry their names as texts on the icon bitmap.
            var labels = NativeMap.Markers.Where(m => m.Title == null).SelectMany(m => m.Icon.Bitmap.Texts).ToList();
            // Areas of category 10 get a polygon but no name label. Both sides are sorted, so
            // label order does not matter.
            Assert.Equal(areas.Where(a => a.CategoryID != 10).Select(a => a.Name).OrderBy(n => n), labels.OrderBy(n => n));

            // With the setting off, a refresh must remove every polygon, not just skip new ones.
            Settings.ShowVehicleAreas = false;
            Main(() => MapModel.RefreshCommand.Execute(null));
            WaitFor(() => NativeMap.Polygons.Count == 0, "no areas");
        }

        /// <summary>
        /// Clicking a located vehicle's info window offers these three actions in this order.
        /// </summary>
        [Fact]
        public void ThePopupOffersStreetViewCamerasAndAWaypoint()
        {
            SignedIn();
            var marker = LocateVehicle(1001);
            Main(() => NativeMap.ClickInfoWindow(marker));

            WaitFor(() => Dialogs.PendingActionSheet != null, "the popup menu");
            Assert.Equal(new[] { "Street View", "Cameras", "Create waypoint" }, Dialogs.PendingActionSheet.Options.Select(o => o.Text));
        }

        /// <summary>
        /// The basic account has one vehicle, which shows on the map without a tap. Its info window
        /// goes straight to Street View with no action sheet, and with no imagery at that spot an
        /// alert sends the user back to the map.
        /// </summary>
        [Fact]
        public void StreetViewAloneOpensAtOnceAndWithoutImageryGoesBackToTheMap()
        {
            SignedIn("basic", "basic123");
            WaitFor(() => NativeMap?.Markers.Count == 1, "the lone vehicle on the map");
            Main(() => NativeMap.ClickInfoWindow(NativeMap.Markers[0]));

            AnswerAlert("Street View is not available here");
            WaitFor(() => Page<StreetViewPage>() == null && Screen.VisiblePages.Contains(App.MainController.MapPage), "the map");
            Assert.Null(Dialogs.PendingActionSheet);
        }

        [Fact]
        public void StreetViewOpensAtThePositionFacingItsHeading()
        {
            SignedIn();
            var marker = LocateVehicle(1001);
            var position = Map.CustomPins[0].VehiclePosition;
            // Registering the vehicle's own coordinates in Device.StreetViewPanoramas gives the
            // panorama imagery there, so no alert may appear (checked at the end).
            lock (Device.StreetViewPanoramas)
                Device.StreetViewPanoramas.Add(new LatLng(position.Latitude, position.Longitude));
            Main(() => NativeMap.ClickInfoWindow(marker));
            WaitFor(() => Dialogs.PendingActionSheet != null, "the popup menu");
            Main(() => Dialogs.Choose("Street View"));

            WaitFor(() => Page<StreetViewPage>() != null, "Street View");
            // The panorama is found inside the Street View page's renderer by its resource id.
            var panorama = Main(() => ((StreetViewPageRenderer)Screen.RendererFor(Page<StreetViewPage>())).FindViewById<StreetViewPanoramaView>(Resource.Id.street_view_panorama).Panorama);
            // The camera bearing must equal the position's heading, so the view faces the way the
            // vehicle was going.
            WaitFor(() => panorama.Location != null && panorama.PanoramaCamera.Bearing == position.Heading, "the panorama facing the heading");
            Assert.Null(Screen.PendingAlert);
        }

        /// <summary>
        /// Choosing the action shows the waypoint form with its title. An empty name is refused
        /// with an alert before anything is sent.
        /// </summary>
        [Fact]
        public void AWaypointNeedsANameAndIsSavedForTheTappedPosition()
        {
            SignedIn();
            var marker = LocateVehicle(1001);
            Main(() => NativeMap.ClickInfoWindow(marker));
            WaitFor(() => Dialogs.PendingActionSheet != null, "the popup menu");
            Main(() => Dialogs.Choose("Create waypoint"));
            Assert.Equal((true, "Create waypoint"), (MapModel.ShowCreateWaypoint, MapModel.CreateWaypointText));

            Main(() => MapModel.SaveWaypointCommand.Execute(null));
            AnswerAlert("Please enter a waypoint name");
            // A random suffix keeps each run's waypoint distinct among the areas the server
            // already holds.
            var name = "Gate " + Guid.NewGuid().ToString("N").Substring(0, 6);
            Main(() => { MapModel.WaypointName = name; MapModel.WaypointWidth = 300; MapModel.SaveWaypointCommand.Execute(null); });
            AnswerAlert("Waypoint saved");
            Assert.False(MapModel.ShowCreateWaypoint);
            // The saved waypoint appears among the vehicle's areas on the server.
            Assert.Contains(ApiHelper.Current.GetAreasAsync(1001).Result.Areas, a => a.Name == name);

            // Cancelling hides a form that was opened straight from the page as well.
            Main(() => { App.MainController.MapPage.ShowCreateWaypoint(); MapModel.CancelWaypointCommand.Execute(null); });
            Assert.False(MapModel.ShowCreateWaypoint);
        }

        /// <summary>
        /// Counter arithmetic: it starts at 30 and drops once a second, so after 2.5 seconds it
        /// reads 28 or 27, depending on when the ticks fall.
        /// </summary>
        [Fact]
        public void AutoRefreshCountsDownReloadsAtZeroAndTheMenuTurnsItOff()
        {
            SignedIn();
            LocateVehicle(1003);
            Main(() => MapModel.AutoRefresh = true);
            System.Threading.Thread.Sleep(2500);
            Assert.InRange(MapModel.AutoRefreshTimerCounter, 27, 28);

            // Pins are cleared so that one pin returning can only mean a reload. The 35-second
            // wait covers a full countdown.
            Main(() => Map.CustomPins.Clear());
            WaitFor(() => Map.CustomPins.Count == 1, "the reload at zero", 35000);
            // Just after the reload the counter has restarted, so it reads 30 or 29.
            Assert.InRange(MapModel.AutoRefreshTimerCounter, 29, 30);

            // Opening the menu presents the master page and turns auto refresh off. The Switch in
            // the page's last StackLayout must follow.
            Main(() => MapModel.MenuCommand.Execute(null));
            Assert.True(Main(() => App.MainController.MasterPage.IsPresented));
            Assert.False(MapModel.AutoRefresh);
            var toggle = Main(() => ((Xamarin.Forms.Grid)App.MainController.MapPage.Content).Children.OfType<Xamarin.Forms.StackLayout>().Last().Children.OfType<Xamarin.Forms.Switch>().Single());
            Assert.False(Main(() => toggle.IsToggled));
        }

        /// <summary>
        /// WKT lists longitude then latitude. The depot is a square between longitudes 28.0 and
        /// 28.1 and latitudes -26.0 and -26.1. The second area has category 1 and so cannot make a
        /// pin a depot.
        /// </summary>
        [Fact]
        public void APinIsADepotInsideADepotAreaStaleWhenLongSilentElseMovingOrStanding()
        {
            var depot = new Area { CategoryID = 10, WKT = "POLYGON((28.0 -26.0, 28.1 -26.0, 28.1 -26.1, 28.0 -26.1, 28.0 -26.0))" };
            depot.ParseWKT();
            var office = new Area { CategoryID = 1, WKT = "POLYGON((28.2 -26.0, 28.3 -26.0, 28.3 -26.1, 28.2 -26.0))" };
            office.ParseWKT();
            var now = new DateTime(2026, 12, 13, 12, 0, 0);
            // Every position sits at latitude -26.05, so longitude alone picks the area. Passing
            // now keeps the age checks independent of the clock.
            VehiclePositionViewModel At(double lon, int speed, int hoursAgo, bool latest) =>
                new VehiclePositionViewModel { Longitude = lon, Latitude = -26.05, Speed = speed, DateTime = now.AddHours(-hoursAgo), LatestPos = latest };
            var areas = new List<Area> { depot, office };

            // Longitude 28.05 lies in the depot, which wins even for a latest position 48 hours
            // old.
            Assert.Equal(CustomPinType.Depot, MapPage.GetPinType(At(28.05, 0, 48, true), areas, now));
            // A latest position 25 hours old, outside any depot, is stale.
            Assert.Equal(CustomPinType.Stale, MapPage.GetPinType(At(28.25, 0, 25, true), areas, now));
            // An equally silent position that is not the latest is judged only by its speed of 0,
            // so it is standing.
            Assert.Equal(CustomPinType.Standing, MapPage.GetPinType(At(28.25, 0, 48, false), areas, now));
            // Speed 60 one hour ago, outside both areas, is online.
            Assert.Equal(CustomPinType.Online, MapPage.GetPinType(At(28.5, 60, 1, true), areas, now));
        }

        [Fact]
        public void TheRegionHoldsEveryPinWithAMarginAndKeepsAMinimumSize()
        {
            // Latitudes span -26.0 to -26.2 and longitudes 28.0 to 28.4, so the centre is the
            // midpoint (-26.1, 28.2). Spans 0.2 and 0.4 grow by a factor of 1.2 to 0.24 and 0.48.
            // Rounding to six places absorbs floating-point error.
            var region = MapPage.GetRegion(new[] { new Position(-26.0, 28.0), new Position(-26.2, 28.4), new Position(-26.1, 28.1) });
            Assert.Equal((-26.1, 28.2), (Math.Round(region.Center.Latitude, 6), Math.Round(region.Center.Longitude, 6)));
            Assert.Equal((0.24, 0.48), (Math.Round(region.LatitudeDegrees, 6), Math.Round(region.LongitudeDegrees, 6)));

            // A single point has zero span, so both spans fall back to the 0.01-degree minimum.
            var single = MapPage.GetRegion(new[] { new Position(-26.0, 28.0) });
            Assert.Equal((0.01, 0.01), (single.LatitudeDegrees, single.LongitudeDegrees));
        }
    }
}
