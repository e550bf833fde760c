/*
 * Shows camera images for a vehicle, with one section per camera. The date-and-time constructor
 * loads the vehicle's camera list and, for each camera, the last frame from the 30 seconds up to
 * that time. The single-camera constructor shows that camera's last stored frame and lets the user
 * ask for a fresh image, polling the request every 3 seconds for up to 3 minutes. The nested
 * control builds one camera's layout and decodes its base64 frame into an image. It raises events
 * for fullscreen taps, saves and latest-image requests, which the page forwards or handles.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LanneTo.Controls;
using LanneTo.Helper;
using LanneTo.Models.ViewModels;
using LanneTo.Resx;
using LanneTo.Dependencies;
using System.Windows.Input;
using System.Linq;

namespace LanneTo.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CameraViewPage : ContentPage
    {
        /// <summary>
        /// Builds and owns one camera's layout. Stack holds the name label, the offline label,
        /// StackImage and the activity indicator, in that order. StackImage is cleared and rebuilt
        /// on every SetImageFrame call.
        /// </summary>
        private class CameraImageControl
        {
            public VehicleViewModel vehicle;
            public StackLayout Stack { get; set; } = new StackLayout();
            public StackLayout StackImage { get; set; } = new StackLayout();

            /// <summary>
            /// Starts running and visible, so a new control shows activity until SetImageFrame or
            /// ShowIndicator(false) hides it.
            /// </summary>
            ActivityIndicator activityIndicator;
            private Image imgCameraFrame;
            private CameraFrameViewModel cameraFrame;

            public event EventHandler<ShowCameraImageFullscreenArgs> OnShowCameraImageFullscreen;
            public event EventHandler<EventArgs> SaveSuccessful;
            public event EventHandler<EventArgs> RequestLatestCameraImage;
            public event EventHandler<OnGetLastStoredCameraImageArgs> OnGetLastStoredCameraImage;

            public CameraViewModel camera;
            /// <summary>
            /// A new command is created on each SetImageFrame call and bound to that frame's save
            /// link button.
            /// </summary>
            public ICommand SaveCommand;

            public CameraImageControl(VehicleViewModel vehicle, CameraViewModel camera)
            {
                this.vehicle = vehicle;
                this.camera = camera;

                Stack.Children.Add(new Label { Text = camera.CameraName, Style = Application.Current.Resources["labelStyleLargeBold"] as Style });
                Stack.Children.Add(new Label { Text = camera.Offline });
                StackImage.Orientation = StackOrientation.Vertical;
                Stack.Children.Add(StackImage);
                activityIndicator = new ActivityIndicator { IsRunning = true, IsVisible = true };
                Stack.Children.Add(activityIndicator);
            }

            /// <summary>
            /// With no argument the indicator is hidden. Only IsVisible changes; IsRunning stays
            /// true from construction.
            /// </summary>
            public void ShowIndicator(bool isVisible = false)
            {
                activityIndicator.IsVisible = isVisible;
            }

            /// <summary>
            /// Stores the frame, even when it is null, so a later SaveImage uses whatever frame was
            /// set last. A null frame shows only the NoFrames label, with no save link or request
            /// button.
            /// </summary>
            public void SetImageFrame(CameraFrameViewModel cameraFrame)
            {
                StackImage.Children.Clear();
                this.cameraFrame = cameraFrame;
                SaveCommand = new Command(SaveImage);

                activityIndicator.IsVisible = false;

                if (cameraFrame != null)
                {
                    var stackImageFooter = new StackLayout { Orientation = StackOrientation.Horizontal };
                    stackImageFooter.Children.Add(new Label { Text = Tools.DateTimeDisplay(cameraFrame.DateTime), HorizontalOptions = LayoutOptions.StartAndExpand });
                    stackImageFooter.Children.Add(new LinkButton
                    {
                        Text = AppResources.Save,
                        Image = "LanneTo.Images.Icons.save.png",
                        ImageStyle = Application.Current.Resources["imageStyleAction"] as Style,
                        Command = SaveCommand,
                        HorizontalOptions = LayoutOptions.End
                    });

                    imgCameraFrame = new Image();
                    TapGestureRecognizer tappedImageFrame = new TapGestureRecognizer();
                    // The lambda captures this call's cameraFrame parameter, so the fullscreen
                    // arguments carry the frame this image was built from.
                    tappedImageFrame.Tapped += (s, e) => { OnShowCameraImageFullscreen?.Invoke(this, new ShowCameraImageFullscreenArgs(vehicle, cameraFrame)); };
                    imgCameraFrame.GestureRecognizers.Add(tappedImageFrame);
                    // ImageData is base64 text. Convert.FromBase64String throws a FormatException
                    // on malformed input, and nothing here catches it.
                    var imageBytes = Convert.FromBase64String(cameraFrame.ImageData);
                    // The factory returns a new stream of the frame's bytes every time it is called.
                    imgCameraFrame.Source = ImageSource.FromStream(() => { return new MemoryStream(imageBytes); });
                    imgCameraFrame.HorizontalOptions = LayoutOptions.FillAndExpand;
                    imgCameraFrame.VerticalOptions = LayoutOptions.FillAndExpand;
                    imgCameraFrame.Margin = 0;
                    imgCameraFrame.Aspect = Aspect.AspectFill;
                    imgCameraFrame.Scale = 1;

                    FlexLayout flex = new FlexLayout();
                    flex.BackgroundColor = Color.Purple;
                    flex.HorizontalOptions = LayoutOptions.FillAndExpand;
                    flex.VerticalOptions = LayoutOptions.FillAndExpand;
                    flex.Children.Add(imgCameraFrame);

                    StackImage.Children.Add(flex);

                    // This button exists only while a frame is shown. Clicking it just raises
                    // RequestLatestCameraImage, and the page subscribes to that event only in the
                    // single-camera constructor.
                    var btnRequestLatestImage = new Button { Text = AppResources.RequestLatestImage, VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.Fill };
                    btnRequestLatestImage.Clicked += (s, e) => {
                        RequestLatestCameraImage?.Invoke(this, new EventArgs());
                    };
                    StackImage.Children.Add(btnRequestLatestImage);
                }
                else
                {
                    StackImage.Children.Add(new Label { Text = AppResources.NoFrames });
                }
            }

            /// <summary>
            /// Does nothing if no IGallery implementation is registered or no frame has been set.
            /// The file name is the frame time as yyyyMMddHHmmss, an underscore, the camera name
            /// and .jpg. Spaces become underscores and parentheses are dropped, so a camera named
            /// "Front (Left)" ends in "_Front_Left.jpg".
            /// </summary>
            private void SaveImage()
            {
                var gallery = DependencyService.Get<IGallery>();
                if (gallery != null)
                {
                    if (cameraFrame != null)
                    {
                        //save the file locally here
                        string filename = $"{cameraFrame.DateTime.ToString("yyyyMMddHHmmss")}_{camera.CameraName}.jpg";
                        filename = filename.Replace(" ", "_").Replace("(", "").Replace(")", "");
                        string folderName = vehicle.Registration;
                        gallery.SaveImageToGallery(filename, folderName, Convert.FromBase64String(cameraFrame.ImageData));
                        // Raised as soon as SaveImageToGallery returns without throwing; the page
                        // shows a confirmation alert in response.
                        SaveSuccessful?.Invoke(this, new EventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// Set only by the single-camera constructor. The latest-image and last-stored-frame
        /// methods read this field.
        /// </summary>
        CameraImageControl cameraImageControl;

        public event EventHandler<ShowCameraImageFullscreenArgs> OnShowCameraImageFullscreen;

        public CameraViewPage(VehicleViewModel vehicle, DateTime dateTime)
        {
            InitializeComponent();
            Title = vehicle.RegistrationFleetNum;
            GetCameras(vehicle, dateTime);
        }

        /// <summary>
        /// If fetching the camera list throws, the error is tracked and the list stays empty, so no
        /// sections are added. The GetPositionFootage calls are not awaited, so this method reaches
        /// HideLoading while their fetches may still be running.
        /// </summary>
        private async void GetCameras(VehicleViewModel vehicle, DateTime dateTime)
        {
            MainController.ShowLoading();
            var cameras = new System.Collections.Generic.List<CameraViewModel>();
            try
            {
                cameras = await ApiHelper.Current.GetVehicleCamerasAsync(vehicle.VehicleID, dateTime);
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
            foreach (var camera in cameras)
            {
                GetPositionFootage(vehicle, camera, dateTime);
            }
            MainController.HideLoading();
        }

        /// <summary>
        /// Adds the camera's section at once, then fills it with the last frame in the window from
        /// 30 seconds before dateTime up to dateTime. For example, 12:00:30 asks for 12:00:00 to
        /// 12:00:30. This control lives only in this local variable; the page field is left
        /// untouched.
        /// </summary>
        private async void GetPositionFootage(VehicleViewModel vehicle, CameraViewModel camera, DateTime dateTime)
        {
            MainController.ShowLoading();
            // Each camera gets its own control and stack section, kept here until its frames
            // arrive.
            var cameraImageControl = new CameraImageControl(vehicle, camera);
            cameraImageControl.OnShowCameraImageFullscreen += (s, e) => { OnShowCameraImageFullscreen?.Invoke(s, e); };
            cameraImageControl.SaveSuccessful += CameraImageControl_SaveSuccessful;
            stack.Children.Add(cameraImageControl.Stack);

            var cameraFrames = await ApiHelper.Current.GetCameraFramesAsync(camera, dateTime.Subtract(new TimeSpan(0, 0, 30)), dateTime);
            if (cameraFrames != null && cameraFrames.Frames.Count > 0)
            {
                var lastFrame = cameraFrames.Frames.Last();
                cameraImageControl.SetImageFrame(lastFrame);
            }
            else
            {
                cameraImageControl.SetImageFrame(null);
            }
            MainController.HideLoading();
        }

        /// <summary>
        /// Title is set before InitializeComponent here, unlike the other constructor. The section
        /// is added to the page before the stored-frame fetch starts, so its indicator shows while
        /// loading.
        /// </summary>
        public CameraViewPage(VehicleViewModel vehicle, CameraViewModel cameraViewModel)
        {
            Title = vehicle.RegistrationFleetNum;
            InitializeComponent();
            cameraImageControl = new CameraImageControl(vehicle, cameraViewModel);
            cameraImageControl.OnShowCameraImageFullscreen += (s, e) => { OnShowCameraImageFullscreen?.Invoke(s, e); };
            cameraImageControl.SaveSuccessful += CameraImageControl_SaveSuccessful;
            cameraImageControl.RequestLatestCameraImage += CameraImageControl_RequestLatestCameraImage;

            stack.Children.Add(cameraImageControl.Stack);

            GetLastStoredCameraFrame();
        }

        private void CameraImageControl_SaveSuccessful(object sender, EventArgs e)
        {
            DisplayAlert("Save Successful", "Image saved to gallery", AppResources.OK);
        }

        /// <summary>
        /// An offline camera gets an alert and keeps its current image. Otherwise the image area is
        /// cleared before polling, so only the indicator remains visible.
        /// </summary>
        private void CameraImageControl_RequestLatestCameraImage(object sender, EventArgs e)
        {
            if (cameraImageControl.camera.IsOffline)
            {
                DisplayAlert("Error", "The camera is offline, please try again later.", AppResources.OK);
            }
            else
            {
                cameraImageControl.StackImage.Children.Clear();
                RequestLatestCameraImage();
            }
        }

        /// <summary>
        /// First creates a latest-image request, then polls its status until it is no longer
        /// Pending. Only then does it fetch the resulting frame.
        /// </summary>
        private async void RequestLatestCameraImage()
        {
            cameraImageControl.ShowIndicator(true);
            var cameraRequest = await ApiHelper.Current.CreateLatestRequestAsync(cameraImageControl.camera.ID);
            // A failed request has been reported by ApiHelper; there is nothing to wait for.
            if (cameraRequest == null)
            {
                cameraImageControl.ShowIndicator(false);
                return;
            }
            CameraRequestViewModel cameraRequestReply = null;
            var start = DateTime.Now;
            // Because the reply starts as null, the loop always runs at least once. A null reply
            // from GetCameraRequestAsync also keeps the loop going.
            while (cameraRequestReply == null || cameraRequestReply.Status == CameraRequestStatus.Pending)
            {
                await Task.Delay(3000);
                cameraRequestReply = await ApiHelper.Current.GetCameraRequestAsync(cameraRequest.ID);
                // Elapsed time is counted from before the first delay, so the limit includes the
                // waits as well as the calls.
                var diff = DateTime.Now.Subtract(start);
                // 60 * 3 = 180 seconds, which is about 60 polls at 3 seconds each before giving
                // up with a message.
                if (diff.TotalSeconds > (60 * 3)) // 3 mins
                {
                    DisplayAlert("Error", "Camera not responding", AppResources.OK);
                    cameraImageControl.ShowIndicator(false);
                    return;
                }
            }
            // Any final status other than Successful shows the NoFrames label. On success, a null
            // images result leaves StackImage empty, because the click handler already cleared it.
            if (cameraRequestReply.Status == CameraRequestStatus.Successful)
            {
                var images = await ApiHelper.Current.GetLatestCameraFrameAsync(cameraRequest.ID);
                if (images != null)
                {
                    // FirstOrDefault gives null for an empty frame list, which SetImageFrame turns
                    // into the NoFrames label.
                    var image = images.Frames.FirstOrDefault();
                    cameraImageControl.SetImageFrame(image);
                }
            }
            else
                cameraImageControl.SetImageFrame(null);

            cameraImageControl.ShowIndicator(false);
        }

        /// <summary>
        /// When the result is null nothing is set, so StackImage stays empty and the indicator is
        /// hidden with no message.
        /// </summary>
        private async void GetLastStoredCameraFrame()
        {
            cameraImageControl.ShowIndicator(true);
            var lastFrames = await ApiHelper.Current.GetLastStoredCameraFrameAsync(cameraImageControl.camera.ID, 99999d);
            if (lastFrames != null)
            {
                var cameraFrame = lastFrames.Frames.FirstOrDefault();
                cameraImageControl.SetImageFrame(cameraFrame);
            }
            cameraImageControl.ShowIndicator(false);
        }
    }
}
