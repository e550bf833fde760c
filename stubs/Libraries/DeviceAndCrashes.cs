// Stand-ins for Xam.Plugin.DeviceInfo (Plugin.DeviceInfo), App Center crash reporting
// (Microsoft.AppCenter.Crashes), Plugin.CurrentActivity and Plugin.Permissions, each with the
// members the app calls. Device facts come from the Android stand-in; tracked errors go to the
// console's error output.
using System;
using Android.App;

namespace Plugin.DeviceInfo
{
    public enum Platform { Android, iOS }

    public interface IDeviceInfo
    {
        Platform Platform { get; }
        string Version { get; }
        string Model { get; }
    }

    public static class CrossDeviceInfo
    {
        public static IDeviceInfo Current { get; } = new AndroidDeviceInfo();

        class AndroidDeviceInfo : IDeviceInfo
        {
            public Platform Platform => Platform.Android;
            public string Version => Android.OS.Build.VERSION.Release;
            public string Model => Android.OS.Build.Model;
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception)
        {
            Console.Error.WriteLine("[Crashes.TrackError] " + exception);
        }
    }
}

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Activity Activity { get; set; }
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CurrentActivity();

        class CurrentActivity : ICurrentActivity
        {
            public Activity Activity { get; set; }
        }
    }
}

namespace Plugin.Permissions
{
    /// <summary>
    /// Receives the answers to runtime permission requests; this app makes its requests through
    /// Xamarin.Essentials, so the answers are only logged here.
    /// </summary>
    public class PermissionsImplementation
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        public void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
            for (int i = 0; i < permissions.Length; i++)
                Console.WriteLine($"[Permissions] {permissions[i]}: {grantResults[i]}");
        }
    }
}
