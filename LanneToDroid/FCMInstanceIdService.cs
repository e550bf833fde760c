/*
 * Handles Firebase issuing a new registration token by sending it to the server for the current
 * user. This happens only when a user with a user token and a password is signed in; otherwise the
 * new token is not sent from here.
 */
using Android.App;
using Firebase.Messaging;

namespace LanneTo.Droid
{
    [Service(Exported = true),
     IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT", "com.google.firebase.MESSAGING_EVENT" })] // we will need both in our app
    public class FCMInstanceIdService : FirebaseMessagingService
    {
        public override void OnNewToken(string token)
        {
            SendRegistrationToServer(token);
        }

        private void SendRegistrationToServer(string token)
        {
            if (string.IsNullOrEmpty(Models.User.Current?.UserToken))
                return;

            if (!string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(Models.User.Current.Password))
            {
                // The save task is discarded, so its result and any error are not observed here.
                _ = Helper.ApiHelper.Current.SaveNotificationRegistrationTokenAsync(token, Models.User.Current.UserName, "10");
            }
        }
    }
}
