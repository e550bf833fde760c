/*
 * A tabbed page whose tabs come from an observable list of camera view models; the constructor
 * fills it with three named entries and binds it as ItemsSource. A separate async method fetches a
 * vehicle's cameras from the API, attaches each camera's latest stored frame as its image, and
 * appends them to the same list while a loading indicator shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LanneTo.Models;
using LanneTo.Models.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;

namespace LanneTo.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CameraTabbedSelection : TabbedPage
    {
        /// <summary>
        /// Being an ObservableCollection, items added after binding appear as new tabs.
        /// </summary>
        public IList<CameraViewModel> Cameras { get; set; } = new System.Collections.ObjectModel.ObservableCollection<CameraViewModel>();

        public CameraTabbedSelection(VehicleViewModel vehicle)
        {
            InitializeComponent();

            this.Cameras.Add(new CameraViewModel { CameraName = "One" });
            this.Cameras.Add(new CameraViewModel { CameraName = "Two" });
            this.Cameras.Add(new CameraViewModel { CameraName = "Three" });

            ItemsSource = Cameras;
        }

        private async void GetVehicleCameras(VehicleViewModel vehicle)
        {
            MainController.ShowLoading();

            var cameras = await Helper.ApiHelper.Current.GetVehicleCamerasAsync(vehicle.VehicleID);
            // Frames are fetched one camera at a time, each awaited before the next.
            foreach (CameraViewModel camera in cameras)
            {
                var storedFrame = await Helper.ApiHelper.Current.GetLastStoredCameraFrameAsync(camera.ID, 99999);
                // Cameras with no stored frame are still added, just without an image.
                if (storedFrame != null && storedFrame.Frames.Count > 0)
                {
                    var frame = storedFrame.Frames.First();
                    // ImageData arrives as Base64 text, so it is decoded to raw bytes, and each load
                    // of the image reads them from a new stream.
                    var imageBytes = Convert.FromBase64String(frame.ImageData);
                    camera.ImageSource = ImageSource.FromStream(() => new MemoryStream(imageBytes));
                }

                Cameras.Add(camera);
            }

            MainController.HideLoading();
        }
    }
}
