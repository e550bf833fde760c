/*
 * Turns incoming Firebase messages that carry a notification part into a system notification on
 * the Global channel. Tapping the notification opens SplashActivity with the message's data pairs
 * as intent extras. Messages without a notification part post nothing here, and errors are only
 * logged.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using AndroidX.Core.App;
using Firebase.Messaging;

namespace LanneTo.Droid
{
    [Service(Exported = true), IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class FCMMessagingService : FirebaseMessagingService
    {
        const string TAG = "FCMMessagingService";
        
        public override void OnMessageReceived(RemoteMessage message)
        {
            Log.Debug(TAG, "From: " + message.From);

            try
            {
                var notification = message.GetNotification();
                if (notification != null)
                {
                    var title = notification.Title;
                    var body = notification.Body;
                    // A missing Data map becomes empty, so SendNotification copies no extras.
                    var extraData = message?.Data ?? new Dictionary<string, string>();
                    SendNotification(title, body, extraData);
                }
            }
            catch (Exception ex)
            {
                Log.Debug(TAG, "Error:" + ex.Message);
            }
        }
        
        void SendNotification(string messageTitle, string messageBody, IDictionary<string, string> data)
        {
            // ClearTop reuses a SplashActivity already in the task and closes the activities above
            // it rather than stacking another.
            var intent = new Intent(this, typeof(SplashActivity))
                .SetFlags(ActivityFlags.ClearTop);
            foreach (var key in data.Keys)
            {
                intent.PutExtra(key, data[key]);
            }

            // One random value serves as the PendingIntent request code, keeping each
            // notification's intent and extras apart, and as the notification id in Notify, so a
            // new message replaces an earlier one only if the values collide.
            var requestCode = new Random().Next();
            // Immutable: nothing fills in the intent later, and from API 31 one of the mutability
            // flags must be given.
            var flags = Android.App.PendingIntentFlags.OneShot | Android.App.PendingIntentFlags.Immutable;
            var pendingIntent = PendingIntent.GetActivity(this, requestCode, intent, flags);

            // Global is the channel created by FCMIntentService; on Android 8 and later, a
            // notification posted to a channel that does not exist is not shown.
            NotificationCompat.Builder notificationBuilder = new NotificationCompat.Builder(this, "Global")
                .SetContentTitle(messageTitle)
                .SetContentText(messageBody)
                .SetDefaults((int)NotificationDefaults.All)
                .SetAutoCancel(true)
                .SetContentIntent(pendingIntent);

            // From Lollipop on, the secondary icon is tinted with notification_color; earlier
            // versions get the plain icon.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                notificationBuilder.SetSmallIcon(Resource.Drawable.icon_notification_torviria_secondary);
                notificationBuilder.SetColor(AndroidX.Core.Content.ContextCompat.GetColor(this, Resource.Color.notification_color));
            }
            else
            {
                notificationBuilder.SetSmallIcon(Resource.Drawable.icon_notification);
            }

            var notificationManager = NotificationManagerCompat.From(this);
            notificationManager.Notify(requestCode, notificationBuilder.Build());
        }
    }
}
