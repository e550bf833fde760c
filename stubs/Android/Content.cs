// Stand-in for the Android host: Android.Content (Context, Intent), Android.Content.PM (package
// info, permissions), Android.Content.Res (resources, configuration) and Android.Net.Uri.
using System;
using System.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.StandIn;

namespace Android.Content
{
    /// <summary>All contexts of the app process share its state (package, resources, services).</summary>
    public abstract partial class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification", LayoutInflaterService = "layout_inflater";

        readonly AppProcess process = AppProcess.Current;
        internal AppProcess Proc => process ?? AppProcess.Current ?? throw new InvalidOperationException("Device.Boot has not been called.");

        public virtual string PackageName => Proc.Package.Name;
        public virtual PackageManager PackageManager => Proc.PackageManager;
        public virtual Resources Resources => Proc.Resources;

        /// <summary>
        /// In this stub any name other than the notification or layout inflater service gives null,
        /// whereas Android returns the matching system service, such as "location" or
        /// "connectivity".
        /// </summary>
        public virtual Java.Lang.Object GetSystemService(string name) => name switch
        {
            NotificationService => Proc.NotificationManager,
            LayoutInflaterService => new Android.Views.LayoutInflater(this),
            _ => null,
        };

        /// <summary>Queues the start of one of the app's [Service] classes; null when it has none such.</summary>
        public virtual ComponentName StartService(Intent service) => Proc.StartService(service ?? throw new Java.Lang.IllegalArgumentException("Service Intent must be explicit"));
        /// <summary>
        /// This stub has an empty body, so no receiver gets the intent and a
        /// MEDIA_SCANNER_SCAN_FILE broadcast scans nothing, whereas Android delivers the broadcast
        /// to every matching receiver.
        /// </summary>
        public virtual void SendBroadcast(Intent intent) { }
        public virtual Permission CheckSelfPermission(string permission) =>
            Device.IsGranted(permission ?? throw new Java.Lang.IllegalArgumentException("permission is null")) ? Permission.Granted : Permission.Denied;
        public virtual void StartActivity(Intent intent) => Proc.StartActivity(intent ?? throw new Java.Lang.NullPointerException());
    }

    public partial class ContextWrapper : Context { }

    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls) { PackageName = pkg; ClassName = cls; }
        public string PackageName { get; }
        public string ClassName { get; }
        public string FlattenToString() => PackageName + "/" + ClassName;
    }

    public class ActivityNotFoundException : Android.Util.AndroidRuntimeException { public ActivityNotFoundException(string message) : base(message) { } }

    [Flags] public enum ActivityFlags { ClearTop = 0x4000000, NewTask = 0x10000000, NoHistory = 0x40000000 }

    public partial class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN", ActionMediaScannerScanFile = "android.intent.action.MEDIA_SCANNER_SCAN_FILE";

        Bundle extras;

        public Intent(string action) => Action = action;
        public Intent(Context packageContext, Type type)
        {
            ComponentType = type ?? throw new Java.Lang.NullPointerException();
            Component = new ComponentName(packageContext?.PackageName, type.FullName);
        }
        public Intent(Intent o)
        {
            Action = o.Action; Data = o.Data; Flags = o.Flags; Component = o.Component; ComponentType = o.ComponentType;
            if (o.extras != null) extras = new Bundle(o.extras);
        }

        public string Action { get; private set; }
        public Android.Net.Uri Data { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public ComponentName Component { get; }
        public Type ComponentType { get; }

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent PutExtra(string name, string value) { (extras ??= new Bundle()).PutString(name, value); return this; }
        public string GetStringExtra(string name) => extras?.GetString(name);
        public Bundle Extras => extras == null || extras.IsEmpty ? null : new Bundle(extras);

        public override string ToString() => "Intent { " + string.Join(" ", new[] {
            Action == null ? null : "act=" + Action, Data == null ? null : "dat=" + Data, Flags == 0 ? null : $"flg=0x{(int)Flags:x}",
            Component == null ? null : "cmp=" + Component.FlattenToString(), extras == null ? null : "(has extras)" }.Where(x => x != null)) + " }";
    }
}

namespace Android.Content.PM
{
    public enum Permission { Granted = 0, Denied = -1 }

    [Flags]
    public enum ConfigChanges
    {
        Locale = 4, Keyboard = 16, KeyboardHidden = 32, Orientation = 128, ScreenLayout = 256, UiMode = 512,
        ScreenSize = 1024, SmallestScreenSize = 2048, Density = 4096,
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }
        public string VersionName { get; internal set; }
        public int VersionCode { get; internal set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        public sealed class NameNotFoundException : Java.Lang.Exception { public NameNotFoundException(string name) : base(name) { } }

        readonly AppPackage package;
        internal PackageManager(AppPackage package) => this.package = package;

        /// <summary>
        /// The flags argument is ignored, and only the app's own package is found. Android fills in
        /// extra fields chosen by the flags and also finds other installed packages, where this
        /// stub throws NameNotFoundException.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags) => packageName == package.Name
            ? new PackageInfo { PackageName = package.Name, VersionName = package.VersionName, VersionCode = package.VersionCode }
            : throw new NameNotFoundException(packageName);
    }
}

namespace Android.Content.Res
{
    public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2 }

    public class Configuration : Java.Lang.Object { public Orientation Orientation { get; set; } = Orientation.Portrait; }

    public class Resources : Java.Lang.Object
    {
        public sealed class NotFoundException : Android.Util.AndroidRuntimeException { public NotFoundException(string message) : base(message) { } }

        internal Resources(AppPackage package) => Package = package;
        internal AppPackage Package { get; }
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
        public Configuration Configuration { get; } = new Configuration();
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        readonly string text;
        Uri(string text) => this.text = text;
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + string.Join("/", file.AbsolutePath.Split('/').Select(System.Uri.EscapeDataString)));
        public override string ToString() => text;
    }
}
