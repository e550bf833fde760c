/*
 * Holds a position and heading for street view and lets other code report, through an event, that
 * street view is unavailable.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneTo
{
	public partial class StreetViewPage : ContentPage
	{
        public double Latitude { get; set;}
        public double Longitude { get; set; }
        public int Heading { get; set; }

        public event EventHandler<EventArgs> OnStreetViewNotAvailable;

        public StreetViewPage(double latitude, double longitude, int heading)
		{
            // Set before InitializeComponent, so the values already exist while the markup loads.
            Latitude = latitude;
            Longitude = longitude;
            Heading = heading;
			InitializeComponent();
		}

        public void FireOnStreetViewNotAvailable()
        {
            OnStreetViewNotAvailable?.Invoke(this, new EventArgs());
        }
    }
}
