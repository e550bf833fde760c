/*
 * Lets shared code turn on push notifications: EnableNotification starts FCMIntentService with the
 * user name in the UserName extra, which that service sends along with the token.
 */
using LanneTo.Droid;
using Xamarin.Forms;

[assembly: Dependency(typeof(FCMAndroid))]
namespace LanneTo.Droid
{
    public class FCMAndroid : ISellaliaNotify
    {
        public void EnableNotification(string userName)
        {
            var intent = new Android.Content.Intent(Android.App.Application.Context, typeof(FCMIntentService));
            intent.PutExtra("UserName", userName);
            Android.App.Application.Context.StartService(intent);
        }
    }
}
