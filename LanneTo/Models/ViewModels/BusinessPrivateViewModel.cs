/*
 * Exposes two commands for marking a trip business or private. Each command raises its matching
 * event, with this view model as the sender. If no handler is attached, the command does nothing.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace LanneTo.Models.ViewModels
{
    public class BusinessPrivateViewModel
    {
        public event EventHandler<EventArgs> OnSetBusiness;
        public event EventHandler<EventArgs> OnSetPrivate;

        public ICommand BusinessCommand { get; set; }
        public ICommand PrivateCommand { get; set; }
        public string Registration { get; set; }
        public string TripDisplay { get; set; }
        public bool ShowBusinessButton { get; set; }
        public bool ShowPrivateButton { get; set; }

        public BusinessPrivateViewModel()
        {
            // The commands are created once here and read the event when they run, so handlers can
            // be attached later.
            BusinessCommand = new Command(() => OnSetBusiness?.Invoke(this, new EventArgs()));
            PrivateCommand = new Command(() => OnSetPrivate?.Invoke(this, new EventArgs()));
        }
    }
}
