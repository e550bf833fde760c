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
    /// <summary>A Play services task; the stand-in's are complete when returned.</summary>
    public sealed class Task : Java.Lang.Object
    {
        readonly Java.Lang.Object result;
        internal Task(Java.Lang.Object result, Java.Lang.Exception error) { this.result = result; Exception = error; }
        public bool IsComplete => true;
        public bool IsSuccessful => Exception == null;
        public Java.Lang.Exception Exception { get; }
        public Java.Lang.Object Result => Exception == null ? result : throw new Java.Lang.RuntimeException(Exception.Message, Exception);
    }
}

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0, ServiceMissing = 1, ServiceVersionUpdateRequired = 2, ServiceDisabled = 3, ServiceInvalid = 9;
    }

    public sealed class GoogleApiAvailability : Java.Lang.Object
    {
        GoogleApiAvailability() { }
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();
        public int IsGooglePlayServicesAvailable(Android.Content.Context context) => Device.PlayServicesResult;
        public bool IsUserResolvableError(int errorCode) => errorCode is 1 or 2 or 3 or 9;
        public string GetErrorString(int errorCode) => errorCode switch
        {
            0 => "SUCCESS", 1 => "SERVICE_MISSING", 2 => "SERVICE_VERSION_UPDATE_REQUIRED", 3 => "SERVICE_DISABLED",
            7 => "NETWORK_ERROR", 8 => "INTERNAL_ERROR", 9 => "SERVICE_INVALID", 18 => "SERVICE_UPDATING", _ => $"UNKNOWN_ERROR_CODE({errorCode})",
        };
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

        static Java.Lang.Exception Unavailable() => Device.PlayServicesResult == 0 ? null : new Java.IO.IOException("SERVICE_NOT_AVAILABLE");

        /// <summary>A finished task whose Result's ToString() is the registration token.</summary>
        public Task GetToken() => new Task(Unavailable() == null ? new Java.Lang.String(Device.FcmToken) : null, Unavailable());

        public Task SubscribeToTopic(string topic)
        {
            if (topic?.StartsWith("/topics/") == true) topic = topic.Substring(8);
            if (topic == null || !Regex.IsMatch(topic, "^[a-zA-Z0-9-_.~%]{1,900}$"))
                throw new Java.Lang.IllegalArgumentException($"Invalid topic name: {topic} does not match the allowed format [a-zA-Z0-9-_.~%]{{1,900}}.");
            if (Unavailable() == null) Device.Subscribe(topic);
            return new Task(null, Unavailable());
        }
    }
}
