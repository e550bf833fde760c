/*
 * Presents one vehicle as a menu row with locate, arm, more and camera actions. Arm state is read
 * from and written to the wrapped VehicleViewModel, and its setter refreshes the derived text and
 * lock icon. The position icon is chosen from the vehicle's position type and its exception text.
 * Each command only raises its matching event, and ShowVehicleControls is kept current by reacting
 * to Loading and MultiSelectMode changes, with MultiSelectMode mirrored from the page.
 */
using LanneTo.Resx;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;

namespace LanneTo.Models.ViewModels
{
    public class VehicleMenuViewModel : MenuViewModel
    {
        #region [Properties]
        public VehicleViewModel Vehicle { get; set; }
        public bool Armed
        {
            get { return Vehicle.Armed; }
            set
            {
                Vehicle.Armed = value;
                OnPropertyChanged(nameof(Armed));
                OnPropertyChanged(nameof(ArmedText));
                OnPropertyChanged(nameof(ArmedImage));
            }
        }
        /// <summary>
        /// The closed lock shows while the vehicle is armed, and the text below names the opposite
        /// action, so an armed vehicle offers Disarm.
        /// </summary>
        public string ArmedImage => !Armed ? @"LanneTo.Images.Icons.lockopen.png" : @"LanneTo.Images.Icons.lockclosed.png";
        public string ArmedText => Vehicle.Armed ? AppResources.Disarm : AppResources.Arm;
        public bool ArmAllowed { get; set; } = true;
        public ICommand LocateCommand { get; set; }
        public ICommand ArmCommand { get; set; }
        public ICommand MoreCommand { get; set; }
        public ICommand CameraCommand { get; set; }
        public string LocateText => AppResources.Locate;
        public string MoreText => AppResources.More;
        public string CameraText => AppResources.Cameras;
        public List<VehiclePositionViewModel> Positions { get; set; } = new List<VehiclePositionViewModel>();

        public ImageSource PositionImage
        {
            get
            {
                // Resource prefix shared by every case, to which the switch appends the file name.
                var imgName = "LanneTo.Images.Icons.";
                switch (Vehicle.PositionType)
                {
                    case 17:
                        imgName += @"vehicletripstart.png";
                        break;
                    case 18:
                    // These three types share the arrow icon and switch to the exception arrow
                    // when Vehicle.Exception is non-empty, so type 21 with a null Exception gives
                    // vehiclearrow.png.
                    case 21:
                    case 23:
                        if (string.IsNullOrEmpty(Vehicle.Exception))
                            imgName += @"vehiclearrow.png";
                        else
                            imgName += @"vehicleexceptionarrow.png";
                        break;
                    case 64:
                        imgName += @"vehicleexceptionarrow.png";
                        break;
                    // Any type not listed, including 0, shows the stopped icon.
                    default:
                        imgName += @"vehiclestopped.png";
                        break;
                }
                return ImageSource.FromResource(imgName);
            }
        }

        public bool ShowVehicleControls => !Loading && !MultiSelectMode;
        #endregion
        #region [Events]
        public event EventHandler<EventArgs> LocateVehicle;
        public event EventHandler<EventArgs> ArmVehicle;
        public event EventHandler<EventArgs> ShowVehicleMenu;
        public event EventHandler<EventArgs> ShowVehicleCameras;
        #endregion
        #region [Constructor]
        public VehicleMenuViewModel(VehiclePageViewModel vehiclePageViewModel, VehicleViewModel vehicle, bool armAllowed)
        {
            // Unlike the trip row, this page handler copies MultiSelectMode only when the event
            // names that property.
            vehiclePageViewModel.PropertyChanged += (s, e) =>
           {
               if (e.PropertyName == nameof(MultiSelectMode))
                   MultiSelectMode = vehiclePageViewModel.MultiSelectMode;
           };
            MultiSelectMode = vehiclePageViewModel.MultiSelectMode;

            // ShowVehicleControls is computed from Loading and MultiSelectMode, so a change to
            // either must be announced again for bindings to update.
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Loading) || e.PropertyName == nameof(MultiSelectMode))
                    OnPropertyChanged(nameof(ShowVehicleControls));
            };
            Vehicle = vehicle;
            ArmAllowed = armAllowed;
            LocateCommand = new Command(() => { LocateVehicle?.Invoke(this, new EventArgs()); });
            ArmCommand = new Command(() => { ArmVehicle?.Invoke(this, new EventArgs()); });
            MoreCommand = new Command(() => { ShowVehicleMenu?.Invoke(this, new EventArgs()); });
            CameraCommand = new Command(() => { ShowVehicleCameras?.Invoke(this, new EventArgs()); });
        }
        #endregion
    }
}
