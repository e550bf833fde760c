/*
 * Shows one vehicle's cameras as tabs, each with its newest stored frame or the frame at a given
 * time. The constructor fills the bound Cameras collection through GetVehicleCameras, which loads
 * each camera's frame in turn and passes it to UpdateCameraImage. UpdateCameraImage sets the
 * picture and builds the save and request-latest commands around the vehicle, camera and frame.
 * Request-latest asks the camera for a new image, polls until the request leaves Pending, then
 * sends the new frame back through UpdateCameraImage. Errors go to App Center Crashes, and the
 * save and request paths also show an alert.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LanneTo.Dependencies;
using LanneTo.Helper;
using LanneTo.Models.ViewModels;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneTo.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CameraPage : TabbedPage
    {
        /// <summary>
        /// A null dateTime loads each camera's last stored frame; a value asks for the frame at
        /// that instant and falls back to the last stored frame before it.
        /// </summary>
        public CameraPage(VehicleViewModel vehicle, DateTime? dateTime = null)
        {
            InitializeComponent();

            Title = vehicle.RegistrationFleetNum;

            // The collection exists before BindingContext is set and before loading starts, so the
            // bindings see this one collection and each later Add updates the tabs.
            Cameras = new System.Collections.ObjectModel.ObservableCollection<CameraViewModel>();

            BindingContext = this;

            // GetVehicleCameras is async void, so the constructor returns at its first await and
            // tabs appear as cameras are added.
            GetVehicleCameras(vehicle, dateTime);
        }


        public System.Collections.ObjectModel.ObservableCollection<CameraViewModel> Cameras { get; set; }

        /// <summary>
        /// Both commands are rebuilt on every call so they capture the frame now shown. If the
        /// Base64 data is bad, the date text and commands are already replaced, the image source
        /// stays as it was, and the error is only logged.
        /// </summary>
        public void UpdateCameraImage(VehicleViewModel vehicle, CameraViewModel camera, CameraFrameViewModel frame)
        {
            try
            {
                camera.CameraImageDateTime = "Image date: " + Tools.DateTimeDisplay(frame.DateTime);
                camera.SaveImageCommand = new Command(() =>
                {
                    SaveImage(vehicle, camera, frame);
                });
                camera.RequestLatestCameraImageCommand = new Command(() =>
                {
                    SendRequestLatestCameraImage(vehicle, camera);
                }
                 );
                            
                // Each load of the image reads its own stream of the frame's bytes.
                var imageBytes = Convert.FromBase64String(frame.ImageData);
                camera.ImageSource = ImageSource.FromStream(() => new MemoryStream(imageBytes));
                                
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }

        public async void SaveImage(VehicleViewModel vehicle, CameraViewModel camera, CameraFrameViewModel cameraFrame)
        {
            try
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    var readWritePermission = DependencyService.Get<IReadWritePermission>();

                    if (await readWritePermission.CheckStatusAsync() != PermissionStatus.Granted)
                    {
                        await readWritePermission.RequestAsync();
                    }
                }

                // Spaces become underscores and parentheses are dropped, so a camera named "Front
                // (Left)" gives a 14-digit timestamp followed by "_Front_Left.jpg".
                var imageName = $"{cameraFrame.DateTime:yyyyMMddHHmmss}_{camera.CameraName.Replace(" ", "_").Replace("(", "").Replace(")", "") }.jpg";

                var gallery = DependencyService.Get<IGallery>();

                // The name always ends in ".jpg", so only blank ImageData stops the save, and then
                // no alert is shown.
                if (!String.IsNullOrWhiteSpace(cameraFrame.ImageData) && !String.IsNullOrWhiteSpace(imageName))
                {
                    // Images are grouped into an album named after the vehicle's registration.
                    string album = vehicle.Registration;

                    gallery.SaveImageToGallery(imageName, album, Convert.FromBase64String(cameraFrame.ImageData));

                    DisplayAlert("Save Successful", "Image saved to gallery", Resx.AppResources.OK);
                }
            }
            catch (Exception ex)
            {
                DisplayAlert("Error", "Failed to save image", Resx.AppResources.OK);
                Crashes.TrackError(ex);
            }
        }

        private async void GetVehicleCameras(VehicleViewModel vehicle, DateTime? dateTime = null)
        {
            System.Collections.Generic.List<CameraViewModel> cameras;
            // If the camera list can't be fetched, the error is logged and the page keeps an empty
            // collection.
            try
            {
                cameras = await ApiHelper.Current.GetVehicleCamerasAsync(vehicle.VehicleID, dateTime).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                return;
            }


            foreach (var camera in cameras)
            {
                camera.IsBusy = true;

                try
                {
                    camera.ShowImage = false;
                    camera.CameraStatus = "Status: " + camera.Offline;

                    // The camera is added before its frame loads, so its tab shows as busy with
                    // its status while the frame is fetched.
                    Cameras.Add(camera);

                    CameraFramesViewModel cameraFrames = null;

                    // The exact instant is tried first as a range from dt to dt; the fallback
                    // passes dt as an OLE Automation date.
                    if (dateTime is DateTime dt)
                    {
                        cameraFrames = await ApiHelper.Current.GetCameraFramesAsync(camera, dt, dt).ConfigureAwait(true);

                        if (cameraFrames == null || cameraFrames.Frames.Count == 0)
                        {
                            cameraFrames = await ApiHelper.Current.GetLastStoredCameraFrameAsync(camera.ID, dt.ToOADate()).ConfigureAwait(true);
                        }
                    }
                    else
                    {
                        cameraFrames = await ApiHelper.Current.GetLastStoredCameraFrameAsync(camera.ID, 99999).ConfigureAwait(true);
                    }
                                        

                    // With no frames, IsBusy is cleared here because continue skips the reset at
                    // the end of the loop.
                    if (cameraFrames == null || cameraFrames.Frames.Count == 0)
                    {
                        camera.ImageSource = null;
                        camera.CameraImageInfo = Resx.AppResources.NoFrames;
                        camera.IsBusy = false;
                        continue;
                    }

                    camera.ShowRequestLatest = true;
                    camera.ShowImage = true;

                    // Only the first frame returned is shown.
                    UpdateCameraImage(vehicle, camera, cameraFrames.Frames[0]);
                                        
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex);
                }

                // Reached after both a loaded frame and a caught error, so no camera stays busy.
                camera.IsBusy = false;
            }
        }


        private async void SendRequestLatestCameraImage(VehicleViewModel vehicle, CameraViewModel camera)
        {
            // An offline camera gets no request at all.
            if (camera.IsOffline)
            {
                DisplayAlert("Error", "The camera is offline, please try again later",  Resx.AppResources.OK);
                camera.IsBusy = false;
                return;
            }

            camera.IsBusy = true;

            try
            {
                var cameraRequest = await ApiHelper.Current.CreateLatestRequestAsync(camera.ID).ConfigureAwait(true);
                CameraRequestViewModel cameraRequestReply = null;

                var start = DateTime.Now;

                // cameraRequestReply starts null, so the loop always polls at least once, waiting
                // 3 s before each poll, until the request leaves the Pending state.
                while (cameraRequestReply == null || cameraRequestReply.Status == CameraRequestStatus.Pending)
                {
                    await Task.Delay(3000).ConfigureAwait(true);
                    cameraRequestReply = await ApiHelper.Current.GetCameraRequestAsync(cameraRequest.ID).ConfigureAwait(true);

                    // The limit is checked after each poll, so a reply that arrives once 180 s
                    // have passed still throws. With at least 3 s per pass, this allows about 60
                    // polls.
                    if (DateTime.Now.Subtract(start).TotalSeconds > 180)
                    {
                        throw new Exception("Camera not responding");
                    }
                }

                // The frames are fetched by the request's ID, not the camera's.
                var latestFrames = await ApiHelper.Current.GetLatestCameraFrameAsync(cameraRequest.ID).ConfigureAwait(true);

                // A null reply or null Frames makes the comparison false, so those cases also show
                // the alert.
                if (latestFrames?.Frames?.Count > 0)
                {
                    camera.ShowImage = true;
                    UpdateCameraImage(vehicle, camera, latestFrames.Frames[0]);
                }
                else
                {
                    DisplayAlert("Error", "The camera sent no image, please try again later", Resx.AppResources.OK);
                }
            }
            catch (Exception ex)
            {
                // The camera did not answer in time or the request failed.
                DisplayAlert("Error", "The latest image could not be fetched, please try again later", Resx.AppResources.OK);
                Crashes.TrackError(ex);
            }

            // Reached on success, on the no-image alert and after a caught error.
            camera.IsBusy = false;
        }
    }
}
