/*
 * Carries a vehicle's settings, the flags for which options to show, and a settable SaveCommand;
 * nothing here runs the command or checks values.
 */
using System;
using System.Windows.Input;

namespace LanneTo.Models.ViewModels
{
    public class VehicleSettingsViewModel
    {
        public string RegistrationFleetNum { get; set; }
        public bool TripScore { get; set; }
        public bool Business { get; set; }
        public int? TimeZone { get; set; }
        public bool ShowTripScoreOption { get; set; }
        public bool ShowBusinessOption { get; set; }
        public bool ShowVehicleSettings { get; set; }
        public ICommand SaveCommand { get; set; }
    }
}
