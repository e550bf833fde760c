// Stand-in for the platform part of Xamarin.Essentials on Android (the served package's .NET
// build throws for these): app version, OS version, runtime permissions, keep-screen-on and
// Platform.Init, read from and asked of the Android stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Xamarin.Essentials
{
    public enum PermissionStatus { Denied, Granted }

    public static class Platform
    {
        static readonly Dictionary<int, TaskCompletionSource<bool>> Requests = new Dictionary<int, TaskCompletionSource<bool>>();
        static int nextRequestCode = 4000;

        public static Activity CurrentActivity { get; private set; }

        public static void Init(Activity activity, Bundle bundle)
        {
            CurrentActivity = activity;
        }

        /// <summary>
        /// The activity hands on the answers to permission requests made through Permissions.
        /// </summary>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            TaskCompletionSource<bool> request;
            lock (Requests)
            {
                if (!Requests.Remove(requestCode, out request))
                    return;
            }
            request.TrySetResult(true);
        }

        internal static Task Request(string[] permissions)
        {
            var request = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            int code;
            lock (Requests)
            {
                code = nextRequestCode++;
                Requests[code] = request;
            }
            CurrentActivity.RequestPermissions(permissions, code);
            return request.Task;
        }

        internal static PackageInfo PackageInfo
        {
            get
            {
                var context = Application.Context;
                return context.PackageManager.GetPackageInfo(context.PackageName, 0);
            }
        }
    }

    public static class AppInfo
    {
        public static string VersionString => Platform.PackageInfo.VersionName;
        public static string BuildString => Platform.PackageInfo.VersionCode.ToString();
    }

    public static class DeviceInfo
    {
        public static Version Version => Version.TryParse(Build.VERSION.Release, out var version) ? version : new Version(int.Parse(Build.VERSION.Release), 0);
    }

    /// <summary>
    /// Unlike Xamarin.Essentials, KeepScreenOn here cannot be read, and setting it ignores the
    /// value.
    /// </summary>
    public static class DeviceDisplay
    {
        /// <summary>
        /// The stand-in device has no screen to keep on, so nothing is kept.
        /// </summary>
        public static bool KeepScreenOn { set { } }
    }

    public static class Permissions
    {
        public abstract class BasePlatformPermission
        {
            public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions => new (string, bool)[0];

            /// <summary>
            /// This stub only checks whether each runtime permission is granted; unlike
            /// Xamarin.Essentials, it does not first check that the permission is declared in the
            /// app manifest and throw PermissionException when it is not.
            /// </summary>
            public virtual Task<PermissionStatus> CheckStatusAsync()
            {
                var context = Application.Context;
                var denied = RequiredPermissions.Any(p => p.isRuntime && context.CheckSelfPermission(p.androidPermission) != Permission.Granted);
                return Task.FromResult(denied ? PermissionStatus.Denied : PermissionStatus.Granted);
            }

            public virtual async Task<PermissionStatus> RequestAsync()
            {
                if (await CheckStatusAsync() == PermissionStatus.Granted)
                    return PermissionStatus.Granted;
                await Platform.Request(RequiredPermissions.Where(p => p.isRuntime).Select(p => p.androidPermission).ToArray());
                return await CheckStatusAsync();
            }
        }
    }
}
