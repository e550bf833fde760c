using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Acr.UserDialogs;
using LanneTo.Models;
using LanneTo.Models.ViewModels;
using Android.StandIn;
using Page = Xamarin.Forms.Page;

namespace LanneTo.Tests
{
    /// <summary>
    /// Starts the app the way the host does, on a factory-reset stand-in device, and lets a test act
    /// as its user on the main thread.
    /// </summary>
    public static class TestApp
    {
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "lanneto-tests-" + Environment.ProcessId);

        /// <summary>
        /// A fresh install and start; keepSettings starts again on the settings left by the last
        /// run, as a restart of the app on the same phone does. Unless firstLoad is asked for, the
        /// quick-start guide counts as offered already, so that no offer from an earlier test's
        /// app turns up later.
        /// </summary>
        public static void Start(IDictionary<string, string> extras = null, bool keepSettings = false, bool firstLoad = false)
        {
            if (Device.AppAssembly != null)
                Device.Reset();
            Directory.CreateDirectory(Folder);
            if (!keepSettings)
            {
                Environment.SetEnvironmentVariable("PLUGIN_SETTINGS_FILE", Path.Combine(Folder, Guid.NewGuid() + ".json"));
                Device.StorageRoot = Path.Combine(Folder, Guid.NewGuid().ToString());
                Models.User.InitialLoad = firstLoad;
            }
            Models.User.Current = null;
            App.MainController = null;
            AndroidHost.Host.Start(extras);
            WaitFor(() => Xamarin.Forms.Application.Current?.MainPage != null && Screen.VisiblePages.Count > 0, "the first page");
        }

        public static void Main(Action action) => Device.RunOnMain(action);

        public static T Main<T>(Func<T> func) => Device.RunOnMain(func);

        public static void WaitFor(Func<bool> condition, string what, int timeoutMs = 20000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!Main(condition))
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("Waited in vain for " + what + ". Shown: " + string.Join(" / ", Screen.Shown.TakeLast(8)));
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Waits, off the main thread, until the condition (such as a server's answer) holds.
        /// </summary>
        public static void Eventually(Func<bool> condition, string what, int timeoutMs = 20000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("Waited in vain for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The last shown page of that type.
        /// </summary>
        public static T Page<T>() where T : Page => Main(() => Screen.VisiblePages.OfType<T>().LastOrDefault());

        public static UserDialogsImplementation Dialogs => (UserDialogsImplementation)UserDialogs.Instance;

        /// <summary>
        /// Types the name and password into the login form and taps Login.
        /// </summary>
        public static void Login(string userName, string password)
        {
            WaitFor(() => Page<LoginPage>()?.BindingContext is LoginPageViewModel, "the login form");
            Main(() =>
            {
                var form = (LoginPageViewModel)Page<LoginPage>().BindingContext;
                form.UserName = userName;
                form.Password = password;
                form.LoginCommand.Execute(null);
            });
        }

        /// <summary>
        /// A fresh start signed in as demo, on the main page.
        /// </summary>
        public static MainController SignedIn(string userName = "demo", string password = "demo123", bool firstLoad = false)
        {
            Start(firstLoad: firstLoad);
            Login(userName, password);
            WaitFor(() => App.MainController != null && Screen.VisiblePages.Contains(App.MainController.MasterPage), "the main page");
            return App.MainController;
        }

        public static VehiclePageViewModel VehicleMenu => Main(() => (VehiclePageViewModel)App.MainController.VehiclePage.BindingContext);

        public static List<T> Rows<T>() => Main(() => App.MainController == null ? new List<T>() : VehicleMenu.MenuItems.OfType<T>().ToList());

        /// <summary>
        /// The user taps a row of the menu.
        /// </summary>
        public static void TapRow(MenuViewModel row) => TapRow((Xamarin.Forms.ListView)App.MainController.VehiclePage.FindByName("lstVehicles"), row);

        /// <summary>
        /// The user taps the list's row that shows this item.
        /// </summary>
        public static void TapRow(Xamarin.Forms.ListView list, object item) =>
            Main(() => list.NotifyRowTapped(((System.Collections.IList)list.ItemsSource).IndexOf(item), null));

        public static VehicleMenuViewModel Vehicle(int id) => Rows<VehicleMenuViewModel>().Single(v => v.Vehicle.VehicleID == id);

        public static RootMenuItem Root(string action) => Rows<RootMenuItem>().Single(r => r.Action == action);

        public static void WaitForVehicles(int count) => WaitFor(() => VehicleMenu.MenuItems.OfType<VehicleMenuViewModel>().Count() == count, count + " vehicle rows");

        /// <summary>
        /// Waits until no row of the menu is loading any more.
        /// </summary>
        public static void Settle() => WaitFor(() => !VehicleMenu.MenuItems.Any(m => m.Loading), "the menu to load");

        public static void Search(string text) => Main(() => ((Xamarin.Forms.SearchBar)App.MainController.VehiclePage.FindByName("searchBar")).Text = text);

        public static Controls.CustomMap Map => Main(() => (Controls.CustomMap)App.MainController.MapPage.FindByName("map"));

        /// <summary>
        /// The user taps the logo of the product at this place on the product page.
        /// </summary>
        public static void PickProduct(int index)
        {
            WaitFor(() => Page<Pages.ProductSelectionPage>() != null, "the product choice");
            Main(() => Tap((Xamarin.Forms.View)((Xamarin.Forms.StackLayout)Page<Pages.ProductSelectionPage>().FindByName("ImageStack")).Children[index]));
        }

        /// <summary>
        /// The user taps the view.
        /// </summary>
        public static void Tap(Xamarin.Forms.View view)
        {
            foreach (var tap in view.GestureRecognizers.OfType<Xamarin.Forms.TapGestureRecognizer>())
                tap.SendTapped(view);
        }

        /// <summary>
        /// The API stand-in answers the next request whose path starts with this one as a broken
        /// server does: with that status, or else with 200 and a page that is not JSON.
        /// </summary>
        public static void FailNext(string path, int? status = null) =>
            new System.Net.Http.HttpClient().PostAsync("https://api.sellalialive.example/StandIn/Fail?path=" + path + (status == null ? "" : "&status=" + status), null).Result.EnsureSuccessStatusCode();

        /// <summary>
        /// Waits until every failure that FailNext set up has been answered.
        /// </summary>
        public static void WaitForFailures() =>
            Eventually(() => new System.Net.Http.HttpClient().GetStringAsync("https://api.sellalialive.example/StandIn/Fail").Result == "0", "the failed answers");

        /// <summary>
        /// Waits for the alert with this message and answers it.
        /// </summary>
        public static void AnswerAlert(string message, bool accept = true)
        {
            WaitFor(() => Screen.PendingAlert?.Message == message, "the alert " + message);
            Main(() => Screen.Answer(accept));
        }
    }
}
