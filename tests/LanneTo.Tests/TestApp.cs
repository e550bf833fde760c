using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Acr.UserDialogs;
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
        /// run, as a restart of the app on the same phone does.
        /// </summary>
        public static void Start(IDictionary<string, string> extras = null, bool keepSettings = false)
        {
            if (Device.AppAssembly != null)
                Device.Reset();
            Directory.CreateDirectory(Folder);
            if (!keepSettings)
            {
                Environment.SetEnvironmentVariable("PLUGIN_SETTINGS_FILE", Path.Combine(Folder, Guid.NewGuid() + ".json"));
                Device.StorageRoot = Path.Combine(Folder, Guid.NewGuid().ToString());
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
        /// The last shown page of that type.
        /// </summary>
        public static T Page<T>() where T : Page => Main(() => Screen.VisiblePages.OfType<T>().LastOrDefault());

        public static UserDialogsImplementation Dialogs => (UserDialogsImplementation)UserDialogs.Instance;
    }
}
