/*
 * Registers the device for push notifications on a worker thread. With a signed-in user and Google
 * Play Services available, it creates the Global notification channel, fetches the current
 * Firebase token, sends it to the server with the user name from the starting intent, and
 * subscribes to the Global topic. FCMAndroid.EnableNotification starts it, and any failure along
 * the way is logged and swallowed.
 */
using Android.App;
using Android.Content;
using Android.Gms.Common;
using Android.OS;
using Android.Util;
using Firebase.Messaging;

namespace LanneTo.Droid
{
    [Service(Exported = false)]
    internal class FCMIntentService : IntentService
    {
        private static readonly string TAG = "FCMIntentService";
        /// <summary>
        /// Static, so handling is serialized across every instance of the service in the process.
        /// </summary>
        private static object locker = new object();

        public FCMIntentService() : base("FCMIntentService")
        {
        }

        /// <summary>
        /// on >= Android 8.0
        /// </summary>
        private void CreateNotificationChannel()
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                // Notification channels are new as of "Oreo".
                // There is no need to create a notification channel on older versions of Android.
                return;
            }

            // The channel id Global must match the one FCMMessagingService builds notifications
            // with; creating it again with the same values has no effect.
            var channel = new NotificationChannel("Global", "Global", Android.App.NotificationImportance.High)
            {
                Description = "Sellalia messages appear in this channel"
            };

            var notificationManager = (NotificationManager)GetSystemService(NotificationService);
            notificationManager.CreateNotificationChannel(channel);
        }

        public bool IsPlayServicesAvailable()
        {
            // Only logs the reason; any result other than success returns false, whether or not
            // the user could resolve it, and no dialog is shown.
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
            if (resultCode != ConnectionResult.Success)
            {
                if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                    Log.Debug(TAG, GoogleApiAvailability.Instance.GetErrorString(resultCode));
                else
                {
                    Log.Debug(TAG, "This device is not supported");
                }
                return false;
            }
            else
            {
                Log.Debug(TAG, "Google Play Services is available.");
                return true;
            }
        }

        protected override void OnHandleIntent(Android.Content.Intent intent)
        {
            try
            {
                lock (locker)
                {
                    if (string.IsNullOrEmpty(Models.User.Current?.UserToken))
                        return;

                    if (IsPlayServicesAvailable())
                    {
                        CreateNotificationChannel();

                        // Await blocks this worker thread until Firebase returns the token. Any
                        // failure is caught below and logged.
                        var token = Android.Gms.Tasks.TasksClass.Await(FirebaseMessaging.Instance.GetToken()).ToString();
                        if (!string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(Models.User.Current.UserName))
                        {
                            // The name sent comes from the UserName extra put in by FCMAndroid,
                            // while the check above is on the current user's name.
                            _ = Helper.ApiHelper.Current.SaveNotificationRegistrationTokenAsync(token, intent.GetStringExtra("UserName"), "10");

                            // Subscribing lets messages sent to the Global topic reach this device
                            // as well.
                            FirebaseMessaging.Instance.SubscribeToTopic("Global");
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                Log.Debug(TAG, "Failed to get a registration token");
            }
        }
    }
}
