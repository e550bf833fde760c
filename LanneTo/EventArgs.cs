using System;
using System.Collections.Generic;
using LanneTo.Models.ViewModels;

namespace LanneTo
{
    /// <summary>
    /// The list is stored as given, not copied, so later changes to it show through.
    /// </summary>
    public class LocateVehiclesEventArgs : EventArgs
    {
        public List<VehicleViewModel> Vehicles { get; }
        public LocateVehiclesEventArgs(List<VehicleViewModel> vehicles) { Vehicles = vehicles; }
    }

    public class TripEventArgs : EventArgs
    {
        public TripMenuViewModel TripViewModel { get; }
        public TripEventArgs(TripMenuViewModel tripViewModel) { TripViewModel = tripViewModel; }
    }

    public class ShowAlertOnMapEventArgs : EventArgs
    {
        public AlertViewModel Alert { get; }
        public ShowAlertOnMapEventArgs(AlertViewModel alert) { Alert = alert; }
    }

    public class ShowAudioEventArgs : EventArgs
    {
        public GroupModel Comms { get; }
        public ShowAudioEventArgs(GroupModel comms) { Comms = comms; }
    }

    /// <summary>
    /// The position whose map popup was tapped, with the vehicle it belongs to.
    /// </summary>
    public class ShowPopupMenuArgs : EventArgs
    {
        /// <summary>
        /// Heading is an int, matching what FireShowPopupMenu passes.
        /// </summary>
        public VehicleViewModel Vehicle { get; }
        public DateTime DateTime { get; }
        public double Latitude { get; }
        public double Longitude { get; }
        public int Heading { get; }

        public ShowPopupMenuArgs(VehicleViewModel vehicle, DateTime dateTime, double latitude, double longitude, int heading)
        {
            Vehicle = vehicle;
            DateTime = dateTime;
            Latitude = latitude;
            Longitude = longitude;
            Heading = heading;
        }
    }

    public class ShowCameraImageFullscreenArgs : EventArgs
    {
        public VehicleViewModel Vehicle { get; }
        public CameraFrameViewModel CameraFrame { get; }
        public ShowCameraImageFullscreenArgs(VehicleViewModel vehicle, CameraFrameViewModel cameraFrame) { Vehicle = vehicle; CameraFrame = cameraFrame; }
    }

    /// <summary>
    /// Carries no data. The event itself is the whole signal.
    /// </summary>
    public class OnGetLastStoredCameraImageArgs : EventArgs
    {
    }
}
