// Stand-in for Android's part in starting the app: boots the Android stand-in with the Android
// head, starts SplashActivity as the launcher does (with any notification extras given on the
// command line as key=value, as a tapped notification would), lets the activity lifecycle run so
// that MainActivity loads the app, and prints what the app shows (pages, alerts, toasts and
// dialogs) until the app ends, standard input closes, or --for SECONDS have passed.
using System;
using System.Collections.Generic;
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

        static int Main(string[] args)
        {
            int seconds = Timeout.Infinite;
            var extras = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--for")
                    seconds = int.Parse(args[++i]);
                else if (args[i].Contains('='))
                    extras[args[i].Substring(0, args[i].IndexOf('='))] = args[i].Substring(args[i].IndexOf('=') + 1);
            }

            Start(extras);

            var ended = new List<Task> { Task.Run(() => Device.WaitForProcessEnd()) };
            if (seconds == Timeout.Infinite)
                ended.Add(Task.Run(() => { while (Console.In.ReadLine() != null) { } }));
            Task.WaitAny(ended.ToArray(), seconds == Timeout.Infinite ? Timeout.Infinite : seconds * 1000);
            return 0;
        }
    }
}
