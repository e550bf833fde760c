using LanneTo.Helpers;
using Xamarin.Forms;

namespace LanneTo
{
    public partial class App : Application
    {
        /// <summary>
        /// Set once the user has signed in and the main page is built.
        /// </summary>
        public static MainController MainController { get; set; }

        public App()
        {
            InitializeComponent();

            Settings.SetupCulture();
            Settings.ForceDecimalSeparator();

            MainPage = new LoginPage();
        }
    }
}
