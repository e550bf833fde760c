/*
 * Builds a fixed five-step help sequence and exposes it for XAML data binding. The constructor
 * loads the XAML, fills HelpPages in display order with a caption and an embedded-resource image
 * per step, then makes the page its own binding context so bindings to HelpPages resolve.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace LanneTo.Pages
{
    public partial class HelpPage : ContentPage
    {
        /// <summary>
        /// The setter raises no property-change notification, so assigning a new list after
        /// construction would not refresh bindings.
        /// </summary>
        public List<HelpPageInfo> HelpPages { get; set; }

        public HelpPage()
        {
            InitializeComponent();

            HelpPages = new List<HelpPageInfo>();

            // Each image is looked up by manifest resource name, with dots standing for folders.
            // The "n/5" caption prefixes must be kept in step with the number of pages added.
            HelpPages.Add(new HelpPageInfo
            {
                Text = "1/5 - Main Menu: \r\nExpanding Departments (1) will show vehicles, expanding a vehicle (2) will show trips, touching a trip (3) will show the trip on the map.",
                ImageSource = ImageSource.FromResource("LanneTo.Images.Help.VehiclesMenu.png")
            });

            HelpPages.Add(new HelpPageInfo
            {
                Text = "2/5 - Trip displayed on the map: \r\nTouching a position (1) will show more information (2). Touching the information (2) will show Google Street View. (3) is a Trip Start, (4) is a Trip End.",
                ImageSource = ImageSource.FromResource("LanneTo.Images.Help.TripMap.png")
            });

            HelpPages.Add(new HelpPageInfo
            {
                Text = "3/5 - Street View: \r\nThis gives you a ground level view of the surroundings of the selected position.",
                ImageSource = ImageSource.FromResource("LanneTo.Images.Help.StreetView.png")
            });

            HelpPages.Add(new HelpPageInfo
            {
                Text = "4/5 - Multiple Vehicles on Map: \r\nTouch the Multi Locate button (1). Then select the vehicles (2) to show on the map. Then touch Multi Locate button (1) again.",
                ImageSource = ImageSource.FromResource("LanneTo.Images.Help.VehicleMultiSelect.png")
            });

            HelpPages.Add(new HelpPageInfo
            {
                Text = "5/5 - Multiple vehicles on the map: \r\nTouch a vehicle to see more information.",
                ImageSource = ImageSource.FromResource("LanneTo.Images.Help.MultiMap.png")
            });

            // Set last so bindings see the already filled list.
            BindingContext = this;
        }
    }
}
