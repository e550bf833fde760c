/*
 * Launch splash screen that copies any string extras from the launching intent, turns them into a
 * notification payload stored in Settings, and then opens MainActivity. OnCreate gathers the
 * extras and passes them to CheckNotifications. OnResume starts the main screen once the activity
 * becomes visible.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Util;
using LanneTo.Helper;
using LanneTo.Helpers;
using LanneTo.Models;


namespace LanneTo.Droid
{
#pragma warning disable CA1416
    /// <summary>
    /// MainLauncher makes this the entry activity. NoHistory keeps it out of the back stack, so
    /// Back from MainActivity does not return here.
    /// </summary>
    [Activity(Icon = "@drawable/icon", Theme = "@style/MyTheme.Splash", MainLauncher = true, NoHistory = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class SplashActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Extras are copied key by key as strings; a value stored under another type comes
            // back from GetString as null.
            Bundle parameters = new Bundle();
            if (Intent.Extras != null)
            {
                foreach (var key in Intent.Extras.KeySet())
                {
                    var value = Intent.Extras.GetString(key);
                    parameters.PutString(key, value);
                }
            }

            base.OnCreate(savedInstanceState);
            CheckNotifications(parameters);


        }


        void CheckNotifications(Bundle bundleNotification)
        {
            try
            {
                if (bundleNotification != null && !bundleNotification.IsEmpty)
                {

                    // Missing numeric keys fall back to "0" and missing text to "", so an absent
                    // field becomes zero or empty. A non-numeric string makes Convert throw, which
                    // the catch below logs, leaving Settings.NotificationPayload unchanged.
                    Settings.NotificationPayload = new NotificationPayload(bundleNotification.GetString("productid"), Convert.ToInt32(bundleNotification.GetString("vehicleid") ?? "0"),
                        bundleNotification.GetString("title") ?? "", bundleNotification.GetString("message") ?? "", Convert.ToInt32(bundleNotification.GetString("exctype") ?? "0"),
                        Tools.ParseDouble(bundleNotification.GetString("exceptionid") ?? "0"), Tools.ParseDouble(bundleNotification.GetString("tripid") ?? "0"), Tools.ParseDouble(bundleNotification.GetString("tripenddt") ?? "0"),
                        Tools.ParseDouble(bundleNotification.GetString("datetime") ?? "0"),
                        Convert.ToInt32(bundleNotification.GetString("notiftype") ?? "0"), Convert.ToInt64(bundleNotification.GetString("commsrecipientID") ?? "0"));

                }
            }
            catch (Exception ex)
            {
                Log.Debug("SplashActivity", "ERROR:" + ex.Message);
                
            }

        }

        protected override void OnResume()
        {
            base.OnResume();
            // Application.Context is used as the intent's context.
            StartActivity(new Intent(Application.Context, typeof(MainActivity)));
        }
    }
#pragma warning restore CA1416
}
