/*
 * Hosts the Xamarin.Forms app on Android. OnCreate sets Forms flags, registers the platform
 * services that shared code resolves through DependencyService, starts Forms, dialog and
 * Essentials support, and loads App. On start it asks for the notification permission on Android
 * 13 and later, forwards permission results to both permission libraries, and ends the process
 * when the activity finishes for good.
 */
using LanneTo.Dependencies;
using LanneTo.Droid.Dependencies;
using Acr.UserDialogs;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using LanneTo;
using Plugin.Permissions;
using System.Net;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace LanneTo.Droid
{
    /// <summary>
    /// Rotation and screen size changes reach OnConfigurationChanged instead of recreating the
    /// activity, so those changes never reach the process-ending path in OnDestroy.
    /// </summary>
    [Activity(Icon = "@drawable/icon", Theme = "@style/MyTheme", MainLauncher = false, ConfigurationChanges = (ConfigChanges.ScreenSize | ConfigChanges.Orientation) )]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            // Forms flags must be set before Forms.Init further down.
            Xamarin.Forms.Forms.SetFlags("SwipeView_Experimental");

            base.OnCreate(bundle);

            DependencyService.Register<IReadWritePermission, ReadWriteStoragePermission>();
            DependencyService.Register<IRecordPermission, RecordPermission>();
            DependencyService.Register<IAudioPlayer, AudioPlayer>();
            DependencyService.Register<IAudioRecorder, AudioRecorder>();
            DependencyService.Register<IBuildNumber, BuildNumber>();
            DependencyService.Register<IGallery, Gallery>();
            DependencyService.Register<IKeepScreenOn, KeepScreenOn>();

            Forms.SetFlags("CollectionView_Experimental");

            // Zero makes cached DNS results expire at once, so each new connection resolves the
            // host again.
            ServicePointManager.DnsRefreshTimeout = 0;
            Xamarin.Forms.Forms.Init(this, bundle);
            UserDialogs.Init(this);

            Xamarin.Essentials.Platform.Init(this, bundle);

            LoadApplication(new App());
        }

        protected override void OnStart()
        {
            base.OnStart();

            var requiredPermissions = new[]{ Android.Manifest.Permission.PostNotifications };

            // POST_NOTIFICATIONS is a runtime permission only from Android 13; earlier versions
            // grant it at install, so no request is made.
            if (Build.VERSION.SdkInt < BuildVersionCodes.Tiramisu)
                return;

            if (CheckSelfPermission(Android.Manifest.Permission.PostNotifications) != Android.Content.PM.Permission.Granted)
            {
                // Request code 0; the user's answer arrives in OnRequestPermissionsResult.
                RequestPermissions(requiredPermissions, 0);
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // Forwards the result so Plugin.Permissions and Xamarin.Essentials can finish their
            // pending requests.
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Ends the whole process when the activity is destroyed for good, so the next launch
            // starts with fresh static state; one recreated for a configuration change goes on.
            if (!IsChangingConfigurations)
                global::Android.OS.Process.KillProcess(global::Android.OS.Process.MyPid());
        }
    }
}
