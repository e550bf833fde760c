// Stand-in for Android's part in starting the app: boots the Android stand-in with the Android
// head, starts SplashActivity as the launcher does (with any notification extras given on the
// command line as key=value, as a tapped notification would), lets the activity lifecycle run so
// that MainActivity loads the app, and prints what the app shows (pages, alerts, toasts and
// dialogs) until the app ends, standard input closes, or --for SECONDS have passed. After --push,
// key=value pairs make a push message (title and body its notification part, the rest its data):
// once the app has registered for pushes, the host delivers it and taps the notification it posts.
// --login NAME:PASSWORD types them into the login form and taps Login, as the phone's user would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.StandIn;
using LanneTo.Droid;

namespace AndroidHost
{
    public static class Host
    {
        /// <summary>
        /// Starts the app from SplashActivity, with the given extras on its intent.
        /// </summary>
        public static void Start(IDictionary<string, string> extras = null)
        {
            Device.Boot(typeof(SplashActivity).Assembly);
            var intent = new Intent(Android.App.Application.Context, typeof(SplashActivity));
            foreach (var extra in extras ?? new Dictionary<string, string>())
                intent.PutExtra(extra.Key, extra.Value);
            Device.Launch(intent);
        }

        /// <summary>
        /// Delivers a push once the app has its notification channel, then taps the notification
        /// it posted; false when the app never registered or posted nothing.
        /// </summary>
        public static bool DeliverAndTap(IDictionary<string, string> push)
        {
            var data = push.Where(x => x.Key != "title" && x.Key != "body").ToDictionary(x => x.Key, x => x.Value);
            push.TryGetValue("title", out var title);
            push.TryGetValue("body", out var body);
            for (int i = 0; i < 300 && !Device.NotificationChannels.Any(); i++)
                Thread.Sleep(100);
            var before = Device.Notifications.Count;
            Device.DeliverPush(new Firebase.Messaging.RemoteMessage("host", data, title, body));
            if (Device.Notifications.Count == before)
                return false;
            Device.TapNotification(Device.Notifications.Last());
            return true;
        }

        /// <summary>
        /// Types the name and password into the login form once it shows, and taps Login.
        /// </summary>
        static void Login(string userName, string password)
        {
            LanneTo.Models.ViewModels.LoginPageViewModel form = null;
            for (int i = 0; i < 300 && form == null; i++, Thread.Sleep(100))
                form = Device.RunOnMain(() => (Xamarin.Forms.Application.Current?.MainPage as LanneTo.LoginPage)?.BindingContext as LanneTo.Models.ViewModels.LoginPageViewModel);
            Device.RunOnMain(() =>
            {
                form.UserName = userName;
                form.Password = password;
                form.LoginCommand.Execute(null);
            });
        }

        static int Main(string[] args)
        {
            int seconds = Timeout.Infinite;
            string login = null;
            var extras = new Dictionary<string, string>();
            Dictionary<string, string> push = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--for")
                    seconds = int.Parse(args[++i]);
                else if (args[i] == "--login")
                    login = args[++i];
                else if (args[i] == "--push")
                    push = new Dictionary<string, string>();
                else if (args[i].Contains('='))
                    (push ?? extras)[args[i].Substring(0, args[i].IndexOf('='))] = args[i].Substring(args[i].IndexOf('=') + 1);
            }

            Start(extras);
            if (login != null)
                Login(login.Substring(0, login.IndexOf(':')), login.Substring(login.IndexOf(':') + 1));
            if (push != null && !DeliverAndTap(push))
                Console.WriteLine("[host] no notification was posted (is a user signed in?)");
            else if (push != null && login != null)
                Login(login.Substring(0, login.IndexOf(':')), login.Substring(login.IndexOf(':') + 1));

            var ended = new List<Task> { Task.Run(() => Device.WaitForProcessEnd()) };
            if (seconds == Timeout.Infinite)
                ended.Add(Task.Run(() => { while (Console.In.ReadLine() != null) { } }));
            Task.WaitAny(ended.ToArray(), seconds == Timeout.Infinite ? Timeout.Infinite : seconds * 1000);
            return 0;
        }
    }
}
