/*
 * Drives the camera screens through the app's UI: opening a vehicle's cameras from the vehicle
 * list or from a map marker, the tab each camera gets with its status and last frame, latest-image
 * requests, saving a frame, and the rule CameraViewModel uses to call a camera offline. The
 * helpers rely on TestApp: WaitFor polls until rows or pages exist, Main runs UI work on the main
 * thread, and Page finds the pushed CameraPage. Each test signs in or starts the app before it
 * opens anything. Frame dates and bytes are compared with what ApiHelper reads from the server at
 * the same time.
 */
using System;
using System.IO;
using System.Linq;
using Android.Gms.Maps;
using Android.StandIn;
using LanneTo.Droid;
using LanneTo.Helper;
using LanneTo.Models.ViewModels;
using LanneTo.Pages;
using Xunit;
using static LanneTo.Tests.TestApp;

namespace LanneTo.Tests
{
    public class CameraTests
    {
        static CameraPage OpenCameras(int vehicleID)
        {
            // Waits until the vehicle is listed, runs its camera command on the main thread, and
            // then waits for the pushed page, since the command does not hand back the page.
            WaitFor(() => Rows<VehicleMenuViewModel>().Any(v => v.Vehicle.VehicleID == vehicleID), "the vehicle");
            Main(() => Vehicle(vehicleID).CameraCommand.Execute(null));
            WaitFor(() => Page<CameraPage>() != null, "the camera page");
            return Page<CameraPage>();
        }

        /// <summary>
        /// A camera counts as ready when it is not busy and, when withFrame is set, shows an image.
        /// Pass false for a camera that has no frame, because ShowImage would never become true for
        /// it.
        /// </summary>
        static CameraViewModel Camera(CameraPage page, string name, bool withFrame = true)
        {
            WaitFor(() => page.Cameras.Any(c => c.CameraName == name && !c.IsBusy && (!withFrame || c.ShowImage)), name);
            return page.Cameras.Single(c => c.CameraName == name);
        }

        static CameraPage CamerasAtPosition(int marker)
        {
            // Reaches the native map through the custom renderer, clicks the info window of the
            // marker at index marker, and picks "Cameras" from the action sheet that opens.
            var map = Main(() => ((MapView)((CustomMapRenderer)Screen.RendererFor(Map)).Control).Map);
            Main(() => map.ClickInfoWindow(map.Markers[marker]));
            WaitFor(() => Dialogs.PendingActionSheet != null, "the popup menu");
            Main(() => Dialogs.Choose("Cameras"));
            WaitFor(() => Page<CameraPage>() != null, "the camera page");
            return Page<CameraPage>();
        }

        /// <summary>
        /// The bytes that one load of the image reads.
        /// </summary>
        static byte[] Load(Xamarin.Forms.ImageSource source)
        {
            // Each call to Stream opens a new stream, so calling Load twice checks that the source
            // can be read more than once. The cast fails if the source is not a StreamImageSource.
            using var stream = ((Xamarin.Forms.StreamImageSource)source).Stream(System.Threading.CancellationToken.None).Result;
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        [Fact]
        public void EachCameraHasATabWithItsStatusAndLastFrame()
        {
            SignedIn();
            var page = OpenCameras(1001);
            var latest = ApiHelper.Current.GetLastStoredCameraFrameAsync(501).Result.Frames.Single();

            WaitFor(() => page.Children.Count == 2, "both tabs");
            Assert.Equal(new[] { "Front road camera", "Cabin camera (rear)" }, Main(() => page.Children.Select(c => c.Title).ToArray()));
            var front = Camera(page, "Front road camera");
            // The image date is Tools.DateTimeDisplay of the last stored frame, the same frame
            // that was read straight from the API above.
            Assert.Equal(("Status: Online", "Image date: " + Tools.DateTimeDisplay(latest.DateTime)), (front.CameraStatus, front.CameraImageDateTime));
            Assert.StartsWith("Status: Offline since ", Camera(page, "Cabin camera (rear)").CameraStatus);
            // The image can be loaded again, as a tab shown anew does.
            Assert.Equal(Convert.FromBase64String(latest.ImageData), Load(front.ImageSource));
            Assert.Equal(Convert.FromBase64String(latest.ImageData), Load(front.ImageSource));
        }

        [Fact]
        public void ACameraListThatCannotBeReadShowsNoTabAndTheNextTryWorks()
        {
            SignedIn();
            // Only the next request for the camera list fails. The page opened then stays without
            // cameras, while a second opening after going back loads both tabs.
            FailNext("/camera/getcameras");
            var failed = OpenCameras(1001);
            // Waits for the failure before leaving the page.
            WaitForFailures();
            Main(() => App.MainController.MapPage.Navigation.PopAsync());
            WaitFor(() => Page<CameraPage>() == null, "the way back");

            var page = OpenCameras(1001);
            WaitFor(() => page.Children.Count == 2, "both tabs");
            Assert.Empty(failed.Cameras);
        }

        [Fact]
        public void TheViewOfAMomentShowsEachCamerasFrameInItsOwnSection()
        {
            SignedIn();
            WaitForVehicles(3);
            // The moment used is the time of camera 502's last stored frame.
            var moment = ApiHelper.Current.GetLastStoredCameraFrameAsync(502).Result.Frames.Single().DateTime;
            var page = Main(() => new CameraViewPage(Vehicle(1001).Vehicle, moment));

            // A section holds the name, the offline text, the frame and the indicator.
            var sections = Main(() => ((Xamarin.Forms.StackLayout)page.FindByName("stack")).Children);
            // Each section's third child holds the frame, and it holds a FlexLayout once the frame
            // has loaded.
            WaitFor(() => sections.Count == 2 && sections.All(s => ((Xamarin.Forms.StackLayout)((Xamarin.Forms.StackLayout)s).Children[2]).Children.FirstOrDefault() is Xamarin.Forms.FlexLayout), "a frame in each section");
            // The frame can be loaded again, as a relayout does.
            var image = Main(() => (Xamarin.Forms.Image)((Xamarin.Forms.FlexLayout)((Xamarin.Forms.StackLayout)((Xamarin.Forms.StackLayout)sections[0]).Children[2]).Children[0]).Children[0]);
            Assert.Equal(Load(image.Source), Load(image.Source));
        }

        [Fact]
        public void TheTabbedSelectionTitlesEachTabByItsCamera()
        {
            Start();
            // Built from an empty VehicleViewModel, the selection still has three tabs, titled
            // One, Two and Three.
            var page = Main(() => new CameraTabbedSelection(new VehicleViewModel()));
            Assert.Equal(new[] { "One", "Two", "Three" }, Main(() => page.Children.Select(c => c.Title).ToArray()));
        }

        [Fact]
        public void ACameraWithNoFrameSaysSo()
        {
            Start();
            // fleet, first product, Pretoria department: vehicle 2001 there has a front camera
            // with no frame.
            Login("fleet", "fleet123");
            PickProduct(0);
            WaitFor(() => Rows<DepartmentMenuViewModel>().Count == 2, "the departments");
            TapRow(Rows<DepartmentMenuViewModel>().Single(d => d.Name == "Pretoria"));
            var camera = Camera(OpenCameras(2001), "Front road camera", false);

            Assert.Equal(("Status: Offline", "No images available", false), (camera.CameraStatus, camera.CameraImageInfo, camera.ShowImage));
        }

        [Fact]
        public void FromTheMapEachCameraShowsItsFrameAtThatMoment()
        {
            SignedIn();
            WaitForVehicles(3);
            TapRow(Vehicle(1001));
            WaitFor(() => Rows<TripMenuViewModel>().Count == 3, "the trips");
            // The second trip by ID has six positions, and each gets a pin.
            TapRow(Rows<TripMenuViewModel>().OrderBy(t => t.TripID).ElementAt(1));
            WaitFor(() => Map.CustomPins.Count == 6, "the trip");

            // The fourth position was reported at the moment both cameras took a frame.
            var page = CamerasAtPosition(3);
            var moment = "Image date: " + Tools.DateTimeDisplay(Map.CustomPins[3].VehiclePosition.DateTime);
            Assert.Equal(moment, Camera(page, "Front road camera").CameraImageDateTime);
            Assert.Equal(moment, Camera(page, "Cabin camera (rear)").CameraImageDateTime);
        }

        [Fact]
        public void FromTheMapACameraWithoutAFrameThenShowsTheLastOneBefore()
        {
            SignedIn();
            WaitForVehicles(3);
            Main(() => Vehicle(1001).LocateCommand.Execute(null));
            // Also waits for the map renderer, because CamerasAtPosition reads the native map
            // through it.
            WaitFor(() => Map.CustomPins.Count == 1 && Screen.RendererFor(Map) != null, "the vehicle");
            var moment = Map.CustomPins[0].VehiclePosition.DateTime;

            var page = CamerasAtPosition(0);
            var shown = Camera(page, "Front road camera").CameraImageDateTime;
            // The expected frame is the latest one stored in the day before the position's time.
            var before = ApiHelper.Current.GetCameraFramesAsync(page.Cameras[0], moment.AddDays(-1), moment).Result.Frames.Max(f => f.DateTime);
            Assert.Equal("Image date: " + Tools.DateTimeDisplay(before), shown);
        }

        [Fact]
        public void RequestingTheLatestImageShowsTheNewFrameAndAnOfflineCameraIsNotAsked()
        {
            SignedIn();
            var page = OpenCameras(1001);
            var front = Camera(page, "Front road camera");
            var shown = front.ImageSource;

            // IsBusy turns true while the request runs. The request may take up to 30 s to bring a
            // new frame, which replaces the ImageSource object.
            Main(() => front.RequestLatestCameraImageCommand.Execute(null));
            WaitFor(() => front.IsBusy, "the request");
            WaitFor(() => !front.IsBusy, "the new frame", 30000);
            Assert.NotSame(shown, front.ImageSource);
            Assert.Equal(front.CameraImageDateTime, "Image date: " + Tools.DateTimeDisplay(ApiHelper.Current.GetLastStoredCameraFrameAsync(501).Result.Frames.Single().DateTime));

            // Only the length of the state text is compared. An offline camera shows an alert and
            // sends no request, so the length stays the same.
            var requests = new System.Net.Http.HttpClient().GetStringAsync("https://api.sellalialive.example/StandIn/State").Result;
            Main(() => Camera(page, "Cabin camera (rear)").RequestLatestCameraImageCommand.Execute(null));
            AnswerAlert("The camera is offline, please try again later");
            Assert.Equal(requests.Length, new System.Net.Http.HttpClient().GetStringAsync("https://api.sellalialive.example/StandIn/State").Result.Length);
        }

        [Fact]
        public void SavingAsksForStorageAndWritesTheFrameUnderItsDateAndCameraName()
        {
            SignedIn();
            var camera = Camera(OpenCameras(1001), "Cabin camera (rear)");
            // Storage permission is asked for only when saving. The file name is the frame's
            // timestamp followed by the camera name, with spaces turned into underscores and
            // parentheses dropped.
            Assert.DoesNotContain("android.permission.WRITE_EXTERNAL_STORAGE", Device.GrantedPermissions);

            Main(() => camera.SaveImageCommand.Execute(null));
            AnswerAlert("Image saved to gallery");
            Assert.Contains("android.permission.WRITE_EXTERNAL_STORAGE", Device.GrantedPermissions);
            Assert.True(File.Exists(Path.Combine(Device.StorageRoot, "Pictures", "20261202153000_Cabin_camera_rear.jpg")));
        }

        [Theory]
        [InlineData(null, true, "Offline")]
        [InlineData(2L, false, "Online")]
        [InlineData(3L, true, "Offline since")]
        public void ACameraIsOfflineWithoutAReportOrAfterTwoMinutes(long? minutes, bool offline, string text)
        {
            // No report counts as offline, two minutes still counts as online, and three minutes
            // counts as offline with a "since" text.
            var camera = new CameraViewModel { MinutesLastReported = minutes };
            Assert.Equal(offline, camera.IsOffline);
            Assert.StartsWith(text, camera.Offline);
        }
    }
}
