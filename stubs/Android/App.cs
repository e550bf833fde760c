// Stand-in for the Android host: Android.App (Application, Activity lifecycle, services,
// manifest attributes, notifications, pending intents) and the AndroidX AppCompat/Core pieces.
using System;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.StandIn;
using Android.Util;

namespace Android.App;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed partial class ActivityAttribute : Attribute
{
    public string Icon { get; set; }
    public string Label { get; set; }
    public string Theme { get; set; }
    public bool MainLauncher { get; set; }
    public bool NoHistory { get; set; }
    public ConfigChanges ConfigurationChanges { get; set; }
}

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed partial class ServiceAttribute : Attribute { public bool Exported { get; set; } }

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed partial class IntentFilterAttribute : Attribute
{
    public IntentFilterAttribute(string[] actions) => Actions = actions;
    public string[] Actions { get; }
}

public partial class Application : ContextWrapper
{
    /// <summary>The application context of the running app process.</summary>
    public static Context Context => AppProcess.Current?.Application;
    public virtual void OnCreate() { }
}

/// <summary>
/// A screen; the stand-in activity manager drives its lifecycle on the main looper. Each
/// lifecycle override must call its base method (else SuperNotCalledException, as on Android).
/// </summary>
public partial class Activity : Android.Views.ContextThemeWrapper
{
    internal enum State { New, Created, Started, Resumed, Paused, Stopped, Destroyed }
    internal State LifeState;
    internal ActivityAttribute Declaration;
    bool superCalled;
    Android.Views.LayoutInflater inflater;

    public Intent Intent { get; set; }
    public bool IsDestroyed => LifeState == State.Destroyed;
    /// <summary>True while the activity is destroyed to be created afresh for a configuration change.</summary>
    public bool IsChangingConfigurations { get; internal set; }
    public bool IsResumed => LifeState == State.Resumed;
    public Android.Views.LayoutInflater LayoutInflater => inflater ??= new Android.Views.LayoutInflater(this);

    protected virtual void OnCreate(Bundle savedInstanceState) => superCalled = true;
    protected virtual void OnStart() => superCalled = true;
    protected virtual void OnResume() => superCalled = true;
    protected virtual void OnPause() => superCalled = true;
    protected virtual void OnStop() => superCalled = true;
    protected virtual void OnDestroy() => superCalled = true;
    public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }
    public virtual void OnConfigurationChanged(Configuration newConfig) { }

    /// <summary>Queues the stand-in user's answers (Device.PermissionAnswer), then OnRequestPermissionsResult.
    /// A permission the manifest does not declare is denied.</summary>
    public void RequestPermissions(string[] permissions, int requestCode)
    {
        if ((requestCode & 0xffff) != requestCode) throw new Java.Lang.IllegalArgumentException("Can only use lower 16 bits for requestCode");
        var asked = (string[])(permissions ?? throw new Java.Lang.IllegalArgumentException("permissions cannot be null")).Clone();
        var proc = Proc;
        proc.Looper.Post(() =>
        {
            if (proc.Killed || IsDestroyed) return;
            OnRequestPermissionsResult(requestCode, asked, Array.ConvertAll(asked, p => Device.AnswerPermission(p) ? Permission.Granted : Permission.Denied));
        });
    }

    void Perform(State to, Action callback, string name)
    {
        superCalled = false;
        callback();
        if (!superCalled && !Proc.Killed)
            throw new SuperNotCalledException($"Activity {{{PackageName}/{GetType().FullName}}} did not call through to super.{name}()");
        LifeState = to;
    }

    /// <summary>
    /// OnCreate always gets a null Bundle in this stub, even when the activity is created afresh
    /// after a configuration change, where Android passes the saved instance state.
    /// </summary>
    internal void PerformCreate() => Perform(State.Created, () => OnCreate(null), "onCreate");
    internal void PerformStart() => Perform(State.Started, OnStart, "onStart");
    internal void PerformResume() => Perform(State.Resumed, OnResume, "onResume");
    internal void PerformPause() => Perform(State.Paused, OnPause, "onPause");
    internal void PerformStop() => Perform(State.Stopped, OnStop, "onStop");
    internal void PerformDestroy() => Perform(State.Destroyed, OnDestroy, "onDestroy");

    public override string ToString() => $"{GetType().Name}[{LifeState}]";
}

public enum StartCommandResult { NotSticky = 2, Sticky = 1 }
[Flags] public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

/// <summary>One instance per class while it runs; OnCreate, OnStartCommand and OnDestroy run on the main thread.</summary>
public abstract partial class Service : ContextWrapper
{
    internal int LastStartId;
    public virtual void OnCreate() { }
    public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
    public virtual void OnDestroy() { }
    public void StopSelf(int startId = -1)
    {
        var proc = Proc;
        proc.Looper.Post(() => { if (startId == -1 || startId == LastStartId) proc.DestroyService(this); });
    }
}

/// <summary>Handles each start's intent, in order, on its worker thread, then stops itself.</summary>
public abstract partial class IntentService : Service
{
    readonly string name;
    Looper worker;

    protected IntentService(string name) => this.name = name;

    public override void OnCreate() => worker = Looper.StartThread($"IntentService[{name}]", false);

    public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
    {
        var proc = Proc;
        worker ??= Looper.StartThread($"IntentService[{name}]", false);
        Interlocked.Increment(ref proc.PendingWork);
        void Done() => Interlocked.Decrement(ref proc.PendingWork);
        if (!worker.Post(() =>
        {
            try { OnHandleIntent(intent); }
            catch (Exception e) { Looper.Crash(worker.Thread.Name, e); }
            finally { StopSelf(startId); Done(); }
        }, 0, Done)) Done();
        return StartCommandResult.NotSticky;
    }

    public override void OnDestroy() => worker?.Quit();
    protected abstract void OnHandleIntent(Intent intent);
}

public enum NotificationImportance { Unspecified = -1000, None = 0, Min = 1, Low = 2, Default = 3, High = 4, Max = 5 }
[Flags] public enum NotificationDefaults { All = -1, Sound = 1, Vibrate = 2, Lights = 4 }
[Flags] public enum PendingIntentFlags { Mutable = 0x2000000, Immutable = 0x4000000, UpdateCurrent = 0x8000000, CancelCurrent = 0x10000000, OneShot = 0x40000000 }

public class NotificationChannel : Java.Lang.Object
{
    public NotificationChannel(string id, string name, NotificationImportance importance)
    {
        Id = id ?? throw new Java.Lang.NullPointerException("id");
        Name = name;
        Importance = importance;
    }
    public string Id { get; }
    public string Name { get; set; }
    public string Description { get; set; }
    public NotificationImportance Importance { get; }
}

/// <summary>A built notification; the stand-in keeps its content as plain properties.</summary>
public class Notification : Java.Lang.Object
{
    public string ChannelId { get; internal set; }
    public string Title { get; internal set; }
    public string Text { get; internal set; }
    public int SmallIcon { get; internal set; }
    public int Color { get; internal set; }
    public int Defaults { get; internal set; }
    public bool AutoCancel { get; internal set; }
    public PendingIntent ContentIntent { get; internal set; }
    public override string ToString() => $"Notification(channel={ChannelId} title={Title} text={Text})";
}

/// <summary>The system notification service; what it shows is in Device.Notifications.</summary>
public class NotificationManager : Java.Lang.Object
{
    internal NotificationManager() { }
    public void CreateNotificationChannel(NotificationChannel channel) => Device.CreateChannel(channel ?? throw new Java.Lang.NullPointerException());
    public void Notify(int id, Notification notification) => Device.Post(id, notification ?? throw new Java.Lang.IllegalArgumentException("notification cannot be null"));
}

/// <summary>A captured intent the system can start later for the app, also after its process died.</summary>
public sealed class PendingIntent : Java.Lang.Object
{
    public sealed class CanceledException : Java.Lang.Exception { }

    readonly PendingIntentFlags flags;
    bool canceled;

    PendingIntent(Intent intent, PendingIntentFlags flags) { Intent = intent; this.flags = flags; }

    public Intent Intent { get; }

    public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
    {
        if (Device.SdkInt >= 31 && context.Proc.Package.TargetSdk >= 31 && (flags & (PendingIntentFlags.Immutable | PendingIntentFlags.Mutable)) == 0)
            throw new Java.Lang.IllegalArgumentException("Targeting S+ (version 31 and above) requires that one of FLAG_IMMUTABLE or FLAG_MUTABLE be specified when creating a PendingIntent.");
        // requestCode is ignored in this stub, and each call makes a new PendingIntent around a
        // copy of the intent. Android looks for an existing PendingIntent matching the request
        // code and intent: UpdateCurrent replaces its extras, and CancelCurrent cancels the old
        // one first.
        return new PendingIntent(new Intent(intent ?? throw new Java.Lang.NullPointerException()), flags);
    }

    /// <summary>Starts the captured activity (starting the app process if it is not running).</summary>
    public void Send()
    {
        lock (this)
        {
            if (canceled) throw new CanceledException();
            canceled = (flags & PendingIntentFlags.OneShot) != 0;
        }
        Device.StartFromSystem(new Intent(Intent).AddFlags(ActivityFlags.NewTask));
    }
}
