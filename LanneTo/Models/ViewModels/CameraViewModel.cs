/*
 * Bindable state for one camera view: the image, its title and time text, visibility flags, a busy
 * flag and two commands assigned from outside. The online/offline state is computed on read from
 * MinutesLastReported, with a two-minute threshold and null treated as offline.
 */
using System;
using System.Windows.Input;
using System.ComponentModel;
using Xamarin.Forms;
using LanneTo.Helper;
using LanneTo.Resx;

namespace LanneTo.Models.ViewModels
{
    public class CameraViewModel : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;

        ImageSource imageSource;
        public ImageSource ImageSource

        {
            get
            {
                return imageSource;
            }
            set
            {
                imageSource = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ImageSource"));
            }
        }

        public long ID { get; set; }

        string cameraImageInfo;
        public string CameraImageInfo { get { return cameraImageInfo; } set { cameraImageInfo = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CameraImageInfo")); } } // station name for camera image title
        string cameraImageDateTime;
        public string CameraImageDateTime { get { return cameraImageDateTime; } set { cameraImageDateTime = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CameraImageDateTime")); } } // date and time of camera image
        bool showRequestLatest;
        public bool ShowRequestLatest { get { return showRequestLatest; } set { showRequestLatest = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShowRequestLatest")); } }
        bool showImage;
        public bool ShowImage { get { return showImage; } set { showImage = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShowImage")); } }

        /// <summary>
        /// Has no field of its own; bindings see it change only because the IsBusy setter raises a
        /// notification for both names.
        /// </summary>
        public bool IsNotBusy { get { return !IsBusy; } }

        bool isBusy;
        public bool IsBusy { get { return isBusy; } set { isBusy = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsBusy")); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsNotBusy")); } }

        /// <summary>
        /// Backed by the field at the end of the class; the command is supplied by whoever builds
        /// this object, and reassigning it notifies the binding.
        /// </summary>
        public ICommand SaveImageCommand { get { return saveImageCommand; } set { saveImageCommand = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SaveImageCommand")); } }

        public ICommand RequestLatestCameraImageCommand { get { return requestLatestCameraImageCommand; } set { requestLatestCameraImageCommand = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("RequestLatestCameraImageCommand")); } }

        public string CameraStatus { get; set; } // is it online/Camera is inactive/pending etc...

        public string CameraName { get; set; } // shows the name of the camera

        /// <summary>
        /// Null means no report time is known, which both IsOffline and Offline treat as offline.
        /// </summary>
        public long? MinutesLastReported { get; set; } // minutes since last online/report

        public bool IsOffline
        {
            get
            {
                if (MinutesLastReported.HasValue)
                {
                    // The comparison is strict: 2 minutes still counts as online, 3 minutes is
                    // offline.
                    return MinutesLastReported > 2;
                }
                else
                {
                    return true;
                }
            }
        }

        public string Offline
        {
            get
            {

                // Online is the default and stands for values from 0 to 2 minutes inclusive.
                string value = AppResources.Online;

                if (!MinutesLastReported.HasValue)
                {
                    value = AppResources.Offline;
                }
                else if(MinutesLastReported > 2)
                {
                    // The last-seen moment is worked back from the current local time; for 5
                    // minutes at 10:05 this gives 10:00, shown after the OfflineSince text.
                    DateTime offlineSince = DateTime.Now.Subtract(new TimeSpan(0, (int)MinutesLastReported.Value, 0));
                    value = AppResources.OfflineSince + " " + Tools.DateTimeDisplay(offlineSince);
                }

                return value;
            }
        }

        ICommand saveImageCommand;

        ICommand requestLatestCameraImageCommand;
    }
}
