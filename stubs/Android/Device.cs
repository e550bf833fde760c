// Stand-in for the Android host: Android.StandIn.Device is NOT an Android API. It is the control
// surface a host program and tests use to boot, drive and watch the stand-in device, and it keeps
// the system-side state (permissions, notifications, FCM) that outlives the app process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Gms.Maps.Model;
using Android.Util;
using Firebase.Messaging;

namespace Android.StandIn;

/// <summary>A notification the system shows (posted, not cancelled).</summary>
public sealed class PostedNotification
{
    internal PostedNotification(int id, Notification n) { Id = id; Notification = n; }
    public int Id { get; }
    public Notification Notification { get; }
    public override string ToString() => $"#{Id} {Notification}";
}

public static class Device
{
    static readonly object gate = new object();
    static readonly string[] RuntimePermissions = { "ACCESS_COARSE_LOCATION", "ACCESS_FINE_LOCATION", "CAMERA", "POST_NOTIFICATIONS",
        "READ_CONTACTS", "READ_EXTERNAL_STORAGE", "READ_MEDIA_IMAGES", "READ_PHONE_STATE", "RECORD_AUDIO", "WRITE_EXTERNAL_STORAGE" };
    static readonly HashSet<string> granted = new HashSet<string>(), topics = new HashSet<string>();
    static readonly List<PostedNotification> notifications = new List<PostedNotification>();
    static readonly List<NotificationChannel> channels = new List<NotificationChannel>();
    static readonly List<Intent> services = new List<Intent>();
    static bool installed;
    static string storageRoot, token;

    // ---- settings: the device's hardware and its user ----

    /// <summary>API level (Build.VERSION.SdkInt). Set before Boot.</summary>
    public static int SdkInt { get; set; } = 33;
    /// <summary>The user's answer to a runtime permission prompt (true = allow).</summary>
    public static Func<string, bool> PermissionAnswer { get; set; } = _ => true;
    /// <summary>Where Street View imagery exists (found within 50 m). Lock it to change it while the app runs.</summary>
    public static List<LatLng> StreetViewPanoramas { get; } = new List<LatLng>();

    /// <summary>Folder of the external storage: set, else $ANDROID_STANDIN_STORAGE, else a temp folder. Created on demand.</summary>
    public static string StorageRoot
    {
        get
        {
            var root = storageRoot ?? System.Environment.GetEnvironmentVariable("ANDROID_STANDIN_STORAGE");
            if (string.IsNullOrEmpty(root)) root = Path.Combine(Path.GetTempPath(), "android-standin-storage");
            Directory.CreateDirectory(root);
            return root;
        }
        set => storageRoot = value;
    }

    // ---- the app process ----

    public static Assembly AppAssembly { get; private set; }
    public static bool IsRunning => AppProcess.Current is { Killed: false };

    /// <summary>Installs the app the first time (manifest read, install-time permissions granted, FCM token
    /// made) and starts its process (main looper, Application.Context). No-op while it runs.</summary>
    public static void Boot(Assembly appAssembly)
    {
        lock (gate)
        {
            if (AppAssembly != null && AppAssembly != appAssembly) throw new InvalidOperationException("Another app is installed: call Reset() first.");
            if (IsRunning) return;
            var package = new AppPackage(appAssembly ?? throw new ArgumentNullException(nameof(appAssembly)));
            if (SdkInt < package.MinSdk) throw new InvalidOperationException($"INSTALL_FAILED_OLDER_SDK: needs API {package.MinSdk}, device has {SdkInt}");
            AppAssembly = appAssembly;
            if (!installed)
            {
                lock (granted) foreach (var p in package.Permissions) if (Exists(p) && (!IsRuntime(p) || SdkInt < 23)) granted.Add(p);
                token = NewToken();
                installed = true;
                Log.Info("PackageManager", $"Installed {package.Name} {package.VersionName} ({package.VersionCode}), target API {package.TargetSdk}");
            }
            AppProcess.Start(package);
        }
    }

    /// <summary>Starts the MainLauncher activity (or the intent's), booting the process if needed. From a host
    /// thread it returns once that activity is resumed. A launcher start while an activity exists does nothing.</summary>
    public static void Launch(Intent intent = null)
    {
        Boot(AppAssembly ?? throw new InvalidOperationException("Call Boot(appAssembly) first."));
        var p = AppProcess.Current;
        if (intent == null)
        {
            if (p.Activities.Count > 0) return;
            intent = new Intent(p.Application, p.Package.MainLauncher ?? throw new ActivityNotFoundException("No [Activity(MainLauncher = true)] in the app"))
                .SetAction(Intent.ActionMain).AddFlags(ActivityFlags.NewTask);
        }
        p.StartActivity(intent);
        if (!p.Looper.IsCurrentThread) RunOnMain(() => { });
    }

    /// <summary>The user changes a device setting (dark mode, language, ...): activities that do not declare
    /// the change are created afresh, as on Android. From a host thread it returns once that is done.</summary>
    public static void ChangeConfiguration(Android.Content.PM.ConfigChanges change)
    {
        var p = IsRunning ? AppProcess.Current : throw new InvalidOperationException("The app process is not running.");
        p.ChangeConfiguration(change);
        if (!p.Looper.IsCurrentThread) RunOnMain(() => { });
    }

    public static bool WaitForProcessEnd(int timeoutMs = Timeout.Infinite) => AppProcess.Current?.Dead.Wait(timeoutMs) ?? true;

    /// <summary>Waits until the main looper has nothing due and no IntentService work is pending.</summary>
    public static bool WaitIdle(int timeoutMs = 10000)
    {
        var end = System.Environment.TickCount64 + timeoutMs;
        for (int stable = 0; System.Environment.TickCount64 < end; Thread.Sleep(5))
            if (AppProcess.Current?.IsIdle ?? true) { if (++stable == 3) return true; }
            else stable = 0;
        return false;
    }

    /// <summary>Factory reset: ends the process, uninstalls the app, clears all state and settings.</summary>
    public static void Reset()
    {
        lock (gate)
        {
            AppProcess.Current?.Kill();
            AppProcess.Current = null;
            AppAssembly = null; installed = false; token = null; storageRoot = null;
            lock (granted) granted.Clear();
            lock (topics) topics.Clear();
            lock (notifications) { notifications.Clear(); channels.Clear(); }
            lock (services) services.Clear();
            lock (StreetViewPanoramas) StreetViewPanoramas.Clear();
            SdkInt = 33; PermissionAnswer = _ => true;
        }
    }

    // ---- the main thread ----

    /// <summary>Runs action on the main thread and waits; its exception is rethrown here.</summary>
    public static void RunOnMain(Action action)
    {
        var p = IsRunning ? AppProcess.Current : throw new InvalidOperationException("The app process is not running (call Boot or Launch).");
        if (p.Looper.IsCurrentThread) { action(); return; }
        using var done = new ManualResetEventSlim();
        Exception error = null;
        if (!p.Looper.Post(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } }, 0,
                           () => { error = new InvalidOperationException("The app process ended first."); done.Set(); }))
            throw new InvalidOperationException("The app process is not running.");
        done.Wait();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static T RunOnMain<T>(Func<T> func)
    {
        T result = default;
        RunOnMain(() => { result = func(); });
        return result;
    }

    // ---- what can be seen ----

    public static IReadOnlyList<Activity> Activities => IsRunning ? AppProcess.Current.Activities : new List<Activity>();
    public static Activity CurrentActivity => Activities.LastOrDefault() is { IsResumed: true } a ? a : null;
    public static IReadOnlyList<Intent> StartedServices { get { lock (services) return services.ToList(); } }
    public static IReadOnlyList<PostedNotification> Notifications { get { lock (notifications) return notifications.ToList(); } }
    public static IReadOnlyList<NotificationChannel> NotificationChannels { get { lock (notifications) return channels.ToList(); } }
    public static IReadOnlyCollection<string> Topics { get { lock (topics) return topics.ToList(); } }
    public static IReadOnlyCollection<string> GrantedPermissions { get { lock (granted) return granted.ToList(); } }
    /// <summary>The app's FCM registration token (made at install, changed by RefreshToken).</summary>
    public static string FcmToken => token;

    // ---- what the user and the outside world do ----

    /// <summary>The user taps a shown notification: its content intent is sent; an auto-cancel one goes away.</summary>
    public static void TapNotification(PostedNotification posted)
    {
        lock (notifications)
        {
            if (!notifications.Contains(posted)) throw new InvalidOperationException("That notification is not shown.");
            if (posted.Notification.AutoCancel) notifications.Remove(posted);
        }
        posted.Notification.ContentIntent?.Send();
    }

    /// <summary>An FCM message arrives: every [Service] FirebaseMessagingService class of the app gets a fresh
    /// instance (OnCreate; OnMessageReceived on a worker thread; OnDestroy). Starts the process if needed and
    /// waits. Call from a host thread.</summary>
    public static void DeliverPush(RemoteMessage message) =>
        Dispatch(s => s.OnMessageReceived(message ?? throw new ArgumentNullException(nameof(message))));

    /// <summary>FCM rotates the token; OnNewToken is delivered like a push. Returns the new token.</summary>
    public static string RefreshToken()
    {
        token = NewToken();
        Dispatch(s => s.OnNewToken(token));
        return token;
    }

    static void Dispatch(Action<FirebaseMessagingService> work)
    {
        if (Android.OS.Looper.MainLooper?.IsCurrentThread == true) throw new InvalidOperationException("Call from a host thread: this waits for the main thread.");
        Boot(AppAssembly ?? throw new InvalidOperationException("Call Boot(appAssembly) first."));
        FirebaseMessagingService.Dispatch(AppProcess.Current, work);
    }

    // ---- system side, for the stand-in classes ----

    internal static void RecordService(Intent i) { lock (services) services.Add(i); }

    static bool IsRuntime(string p) => p.StartsWith("android.permission.") && RuntimePermissions.Contains(p.Substring(19));
    static bool Exists(string p) => p != Android.Manifest.Permission.PostNotifications || SdkInt >= 33;
    internal static bool IsGranted(string p) { lock (granted) return granted.Contains(p); }

    internal static bool AnswerPermission(string p)
    {
        if (IsGranted(p)) return true;
        if (AppProcess.Current?.Package.Permissions.Contains(p) != true || !Exists(p))
        {
            Log.Warn("PermissionController", $"{p} not declared in the manifest (or not on API {SdkInt}): denied");
            return false;
        }
        bool yes = !IsRuntime(p) || SdkInt < 23 || (PermissionAnswer ?? (_ => true))(p);
        if (yes) lock (granted) granted.Add(p);
        Log.Info("PermissionController", $"{p}: {(yes ? "granted" : "denied")}");
        return yes;
    }

    internal static void CreateChannel(NotificationChannel c)
    {
        lock (notifications)
            if (channels.FirstOrDefault(x => x.Id == c.Id) is { } old) { old.Name = c.Name; old.Description = c.Description; }
            else channels.Add(c);
    }

    /// <summary>On API 26+ a notification for a channel never created is dropped, as on Android.</summary>
    internal static void Post(int id, Notification n)
    {
        if (n.SmallIcon == 0) throw new Java.Lang.IllegalArgumentException("Invalid notification (no valid small icon): " + n);
        var pkg = AppProcess.Current?.Package.Name;
        lock (notifications)
        {
            if (SdkInt >= 26 && !channels.Any(c => c.Id == n.ChannelId))
            {
                Log.Warn("NotificationService", $"No Channel found for pkg={pkg}, channelId={n.ChannelId}, id={id}: notification dropped");
                return;
            }
            notifications.RemoveAll(x => x.Id == id);
            notifications.Add(new PostedNotification(id, n));
        }
        if (SdkInt >= 33 && !IsGranted(Android.Manifest.Permission.PostNotifications))
            Log.Warn("NotificationService", $"{pkg} lacks POST_NOTIFICATIONS: a real Android 13+ device would not show notification {id}");
    }

    internal static void StartFromSystem(Intent intent)
    {
        Boot(AppAssembly ?? throw new InvalidOperationException("The app is not installed."));
        AppProcess.Current.StartActivity(intent);
    }

    internal static void Subscribe(string topic) { lock (topics) topics.Add(topic); }

    static string NewToken()
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
        var rnd = new Random();
        string Part(int n) => new string(Enumerable.Range(0, n).Select(_ => chars[rnd.Next(chars.Length)]).ToArray());
        return Part(22) + ":APA91b" + Part(134);
    }
}
