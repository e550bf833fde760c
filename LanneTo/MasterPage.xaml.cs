/*
 * Lays out the vehicle page as a side panel beside the map, which sits inside a styled navigation
 * page, and opens the panel at start.
 */
using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneTo
{
    public partial class MasterPage : MasterDetailPage
    {
        VehiclePage vehiclePage;
        MapPage mapPage;

        /// <summary>
        /// Leaves both page fields null and attaches no panel handler.
        /// </summary>
        public MasterPage()
        {
            InitializeComponent();
        }

        public MasterPage(VehiclePage vehiclePage, MapPage mapPage)
        {
            InitializeComponent();

            this.vehiclePage = vehiclePage;
            this.mapPage = mapPage;

            MasterBehavior = MasterBehavior.Split;
            Master = vehiclePage;
            Detail = new NavigationPage(mapPage) { Style = (Style)Application.Current.Resources["navigationStyle"] };
            IsPresented = true;

            // Subscribed after IsPresented is set, so opening the panel at start does not run the
            // handler.
            this.IsPresentedChanged += MasterPage_IsPresentedChanged;
        }

        void MasterPage_IsPresentedChanged(object sender, System.EventArgs e)
        {
            vehiclePage.SearchBar_Unfocus();
            mapPage.DisableAutoRefresh();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            App.MainController.HandleNotification(null);
        }
    }
}
