// Stand-in for the Android host: Firebase Cloud Messaging (Firebase.Messaging), Play services
// tasks (Android.Gms.Tasks) and availability checks (Android.Gms.Common).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using Android.StandIn;

namespace Android.Gms.Tasks
{
    /// <summary>A Play services task: complete when returned, or when its work ends.</summary>
    public sealed class Task : Java.Lang.Object
    {
        readonly System.Threading.Tasks.Task<Java.Lang.Object> work;
        internal Task(System.Threading.Tasks.Task<Java.Lang.Object> work) => this.work = work;
        internal Task(Java.Lang.Object result) : this(System.Threading.Tasks.Task.FromResult(result)) { }
        public Java.Lang.Object Result => work.IsCompleted ? work.Result : throw new Java.Lang.IllegalStateException("Task is not yet complete");
        internal Java.Lang.Object Wait() => work.Result;
    }

    public static class TasksClass
    {
        /// <summary>Blocks until the task is complete and gives its result; not on the main thread.</summary>
        public static Java.Lang.Object Await(Task task)
        {
            if (Android.OS.Looper.MainLooper?.IsCurrentThread == true) throw new Java.Lang.IllegalStateException("Must not be called on the main application thread");
            return task.Wait();
        }
    }
}

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
    }

    public sealed class GoogleApiAvailability : Java.Lang.Object
    {
        GoogleApiAvailability() { }
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();
        /// <summary>Play services are always available on the stand-in device.</summary>
        public int IsGooglePlayServicesAvailable(Android.Content.Context context) => ConnectionResult.Success;
        public bool IsUserResolvableError(int errorCode) => errorCode is 1 or 2 or 3 or 9;
        public string GetErrorString(int errorCode) => errorCode.ToString();
    }
}

namespace Firebase.Messaging
{
    using Android.Gms.Tasks;

    /// <summary>An FCM message; the public constructor is for the host and tests.</summary>
    public class RemoteMessage : Java.Lang.Object
    {
        public sealed class Notification : Java.Lang.Object
        {
            internal Notification(string title, string body) { Title = title; Body = body; }
            public string Title { get; }
            public string Body { get; }
        }

        readonly Notification notification;

        /// <summary>title/body make the notification part; leave both null for a data-only message.</summary>
        public RemoteMessage(string from, IDictionary<string, string> data = null, string title = null, string body = null)
        {
            From = from;
            Data = new Dictionary<string, string>(data ?? new Dictionary<string, string>());
            if (title != null || body != null) notification = new Notification(title, body);
        }

        public string From { get; }
        public IDictionary<string, string> Data { get; }
        public Notification GetNotification() => notification;
    }

    public class FirebaseMessagingService : Service
    {
        public virtual void OnMessageReceived(RemoteMessage message) { }
        public virtual void OnNewToken(string token) { }

        /// <summary>For each [Service] subclass in the app: a fresh instance, OnCreate on main, the work on a
        /// worker thread (waited for), OnDestroy on main.</summary>
        internal static void Dispatch(AppProcess p, Action<FirebaseMessagingService> work)
        {
            foreach (var type in p.Package.Types.Where(t => typeof(FirebaseMessagingService).IsAssignableFrom(t) && AppPackage.IsService(t)).ToList())
            {
                if (p.Killed) return;
                var svc = Device.RunOnMain(() => (FirebaseMessagingService)p.CreateService(type));
                var worker = new Thread(() =>
                {
                    try { work(svc); }
                    catch (Exception e) { Android.OS.Looper.Crash(Thread.CurrentThread.Name, e); }
                }) { Name = "Firebase-" + type.Name, IsBackground = true };
                worker.Start();
                worker.Join();
                if (!p.Killed) Device.RunOnMain(svc.OnDestroy);
            }
        }
    }

    public sealed class FirebaseMessaging : Java.Lang.Object
    {
        FirebaseMessaging() { }
        public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

        /// <summary>A task whose Result's ToString() is the registration token; like Play services, it
        /// completes a moment after it is asked for.</summary>
        public Task GetToken() => new Task(System.Threading.Tasks.Task.Delay(50).ContinueWith(_ => (Java.Lang.Object)new Java.Lang.String(Device.FcmToken)));

        public Task SubscribeToTopic(string topic)
        {
            if (topic?.StartsWith("/topics/") == true) topic = topic.Substring(8);
            if (topic == null || !Regex.IsMatch(topic, "^[a-zA-Z0-9-_.~%]{1,900}$"))
                throw new Java.Lang.IllegalArgumentException($"Invalid topic name: {topic} does not match the allowed format [a-zA-Z0-9-_.~%]{{1,900}}.");
            Device.Subscribe(topic);
            return new Task((Java.Lang.Object)null);
        }
    }
}
