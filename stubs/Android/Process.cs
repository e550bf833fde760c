// Stand-in for the Android host: the installed package (manifest, generated Resource ids,
// resource files) and the app process (main looper, activity stack, running services).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Util;

namespace Android.StandIn;

/// <summary>What is installed: the app assembly with AndroidManifest.xml and Resources/ beside it.</summary>
internal sealed class AppPackage
{
    public readonly Assembly Assembly;
    public readonly string ResourcesDir;
    public readonly string Name, VersionName = "1.0";
    public readonly int VersionCode = 1, MinSdk = 1, TargetSdk;
    public readonly HashSet<string> Permissions = new HashSet<string>();
    readonly Type resourceClass;
    readonly Dictionary<string, Dictionary<int, string>> names = new Dictionary<string, Dictionary<int, string>>();

    public AppPackage(Assembly assembly)
    {
        Assembly = assembly;
        var dir = string.IsNullOrEmpty(assembly.Location) ? AppContext.BaseDirectory : Path.GetDirectoryName(assembly.Location);
        ResourcesDir = Path.Combine(dir, "Resources");
        Name = assembly.GetName().Name.ToLowerInvariant();
        TargetSdk = Device.SdkInt;
        var manifest = new[] { Path.Combine(dir, "AndroidManifest.xml"), Path.Combine(dir, "Properties", "AndroidManifest.xml") }.FirstOrDefault(File.Exists);
        if (manifest == null) Log.Warn("PackageManager", $"No AndroidManifest.xml beside {assembly.GetName().Name}: defaults used");
        else
        {
            XNamespace a = "http://schemas.android.com/apk/res/android";
            var root = XDocument.Load(manifest).Root;
            int Int(XElement e, string attr, int fallback) => int.TryParse((string)e?.Attribute(a + attr), out var v) ? v : fallback;
            Name = (string)root.Attribute("package") ?? Name;
            VersionCode = Int(root, "versionCode", 1);
            VersionName = (string)root.Attribute(a + "versionName") ?? VersionName;
            MinSdk = Int(root.Element("uses-sdk"), "minSdkVersion", 1);
            TargetSdk = Int(root.Element("uses-sdk"), "targetSdkVersion", MinSdk);
            foreach (var p in root.Elements("uses-permission"))
                Permissions.Add((string)p.Attribute(a + "name"));
        }
        resourceClass = Types.FirstOrDefault(t => t.Name == "Resource" && !t.IsNested && t.GetNestedTypes().Length > 0);
    }

    public IEnumerable<Type> Types
    {
        get
        {
            try { return Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }

    public static ActivityAttribute ActivityOf(Type t) => t != null && typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract ? t.GetCustomAttribute<ActivityAttribute>(false) : null;
    public static bool IsService(Type t) => t != null && typeof(Service).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<ServiceAttribute>(false) != null;
    public Type MainLauncher => Types.FirstOrDefault(t => ActivityOf(t)?.MainLauncher == true);

    Dictionary<int, string> Kind(string kind)
    {
        lock (names)
        {
            if (names.TryGetValue(kind, out var map)) return map;
            map = new Dictionary<int, string>();
            foreach (var f in resourceClass?.GetNestedType(kind)?.GetFields(BindingFlags.Public | BindingFlags.Static) ?? new FieldInfo[0])
                if (f.FieldType == typeof(int)) map.TryAdd((int)(f.IsLiteral ? f.GetRawConstantValue() : f.GetValue(null)), f.Name);
            return names[kind] = map;
        }
    }

    public string ResourceName(string kind, int id) => Kind(kind).TryGetValue(id, out var n) ? n : null;
    public int ResourceId(string kind, string name) => Kind(kind).FirstOrDefault(kv => kv.Value == name).Key;

    /// <summary>Resources/&lt;folder&gt;[-qualifiers]/&lt;name&gt;&lt;ext&gt;, ignoring case (Xamarin lower-cases
    /// resource file names); the unqualified folder first.</summary>
    public string FindResourceFile(string folder, string name, params string[] exts)
    {
        if (name == null || !Directory.Exists(ResourcesDir)) return null;
        // Qualified folders are ranked only by name length, shortest first, so layout comes before
        // layout-land. They are not matched against the device configuration, as Android's
        // resource selection would do.
        return Directory.GetDirectories(ResourcesDir)
            .Where(d => Path.GetFileName(d).Equals(folder, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(d).StartsWith(folder + "-", StringComparison.OrdinalIgnoreCase))
            .OrderBy(d => d.Length)
            .SelectMany(Directory.GetFiles)
            .FirstOrDefault(f => exts.Any(e => Path.GetFileName(f).Equals(name + e, StringComparison.OrdinalIgnoreCase)));
    }
}

/// <summary>The running app process: main looper, Application, activity stack, services.</summary>
internal sealed class AppProcess
{
    static int lastPid = 4000;
    internal static volatile AppProcess Current;

    public readonly int Pid = Interlocked.Increment(ref lastPid);
    public readonly AppPackage Package;
    public readonly PackageManager PackageManager;
    public readonly Resources Resources;
    public readonly NotificationManager NotificationManager = new NotificationManager();
    public readonly ManualResetEventSlim Dead = new ManualResetEventSlim();
    public Looper Looper { get; private set; }
    public Application Application { get; private set; }
    public volatile bool Killed;
    public int PendingWork;
    readonly List<Activity> stack = new List<Activity>();
    readonly List<Service> services = new List<Service>();

    AppProcess(AppPackage package)
    {
        Package = package;
        PackageManager = new PackageManager(package);
        Resources = new Resources(package);
    }

    public static void Start(AppPackage package)
    {
        var p = new AppProcess(package);
        Java.Util.Locale.ResetDefault();
        Android.Gms.Maps.MapsInitializer.Initialized = false;
        Current = p;
        p.Looper = Looper.StartThread("main", true);
        Log.Info("ActivityManager", $"Start proc {p.Pid}:{package.Name}");
        // The Application is always a plain Application here. Android instead creates the
        // application class the manifest names, so a subclass in the app gets no OnCreate here.
        Device.RunOnMain(() => { p.Application = new Application(); p.Application.OnCreate(); });
    }

    public List<Activity> Activities { get { lock (stack) return stack.ToList(); } }
    public bool IsIdle => Killed || Looper.IsIdle && Volatile.Read(ref PendingWork) == 0;

    public void Kill()
    {
        if (Killed) return;
        Killed = true;
        Log.Info("ActivityManager", $"Process {Package.Name} (pid {Pid}) has died");
        lock (stack) stack.Clear();
        lock (services) services.Clear();
        Looper.Quit();
        Dead.Set();
    }

    public void StartActivity(Intent intent)
    {
        // Only explicit intents resolve. An intent with no component type throws
        // ActivityNotFoundException, where Android would also search the declared intent filters
        // for a match.
        var type = intent.ComponentType ?? throw new ActivityNotFoundException("No Activity found to handle " + intent);
        // An activity counts as declared only through its [Activity] attribute. The manifest file
        // read by AppPackage is not consulted here.
        if (AppPackage.ActivityOf(type) == null)
            throw new ActivityNotFoundException($"Unable to find explicit activity class {{{Package.Name}/{type.FullName}}}; have you declared this activity in your AndroidManifest.xml?");
        var copy = new Intent(intent);
        Log.Info("ActivityTaskManager", "START u0 " + copy);
        Looper.Post(() => Launch(copy, type));
    }

    /// <summary>On the main looper: the top pauses; the new activity is created, started, resumed; the old
    /// top stops (destroyed if NoHistory). ClearTop also finishes an existing instance and those above it.</summary>
    void Launch(Intent intent, Type type)
    {
        if (Killed) return;
        var flags = intent.Flags;
        var list = Activities;
        var top = list.LastOrDefault();
        var doomed = new List<Activity>();   // bottom first
        int i = (flags & ActivityFlags.ClearTop) != 0 ? list.FindLastIndex(a => a.GetType() == type) : -1;
        if (i >= 0) doomed.AddRange(list.Skip(i));

        if (top?.LifeState == Activity.State.Resumed && !Do(top.PerformPause)) return;
        var act = (Activity)Activator.CreateInstance(type, true);
        act.Intent = intent;
        act.Declaration = AppPackage.ActivityOf(type);
        lock (stack) stack.Add(act);
        if (!Do(act.PerformCreate)) return;
        if (!Do(act.PerformStart) || !Do(act.PerformResume)) return;
        if (top != null && !doomed.Contains(top))
        {
            if (top.LifeState != Activity.State.Stopped && !Do(top.PerformStop)) return;
            if (top.Declaration?.NoHistory == true || top.Intent != null && (top.Intent.Flags & ActivityFlags.NoHistory) != 0) Destroy(top);
        }
        End(doomed);
    }

    bool Do(Action step) { step(); return !Killed; }

    /// <summary>On the main looper: an activity that declares the change gets OnConfigurationChanged; any
    /// other is destroyed (IsChangingConfigurations) and a new instance takes its place and state.</summary>
    public void ChangeConfiguration(ConfigChanges change) => Looper.Post(() =>
    {
        foreach (var old in Activities)
        {
            if (Killed) return;
            if (((old.Declaration?.ConfigurationChanges ?? 0) & change) == change) { old.OnConfigurationChanged(Resources.Configuration); continue; }
            var was = old.LifeState;
            int at = Activities.IndexOf(old);
            old.IsChangingConfigurations = true;
            End(new List<Activity> { old });
            if (Killed) return;
            var act = (Activity)Activator.CreateInstance(old.GetType(), true);
            act.Intent = old.Intent;
            act.Declaration = old.Declaration;
            lock (stack) stack.Insert(at, act);
            if (!Do(act.PerformCreate)) return;
            if (was is Activity.State.Resumed or Activity.State.Started or Activity.State.Paused && !Do(act.PerformStart)) return;
            if (was == Activity.State.Resumed && !Do(act.PerformResume)) return;
        }
    });

    void End(List<Activity> doomed)
    {
        for (int i = doomed.Count - 1; i >= 0 && !Killed; i--)
        {
            var a = doomed[i];
            if (a.LifeState == Activity.State.Resumed && !Do(a.PerformPause)) return;
            if (a.LifeState is Activity.State.Started or Activity.State.Paused && !Do(a.PerformStop)) return;
            Destroy(a);
        }
    }

    void Destroy(Activity a)
    {
        if (a.IsDestroyed) return;
        a.PerformDestroy();
        lock (stack) stack.Remove(a);
    }

    public ComponentName StartService(Intent intent)
    {
        var type = intent.ComponentType;
        if (!AppPackage.IsService(type))
        {
            Log.Warn("ActivityManager", $"Unable to start service {intent} U=0: not found");
            return null;
        }
        var copy = new Intent(intent);
        Device.RecordService(copy);
        Looper.Post(() =>
        {
            Service svc;
            lock (services) svc = services.FirstOrDefault(s => s.GetType() == type);
            if (svc == null) { svc = CreateService(type); lock (services) services.Add(svc); }
            if (!Killed) svc.OnStartCommand(copy, 0, ++svc.LastStartId);
        });
        return new ComponentName(Package.Name, type.FullName);
    }

    public Service CreateService(Type type)
    {
        var svc = (Service)Activator.CreateInstance(type, true);
        svc.OnCreate();
        return svc;
    }

    public void DestroyService(Service s)
    {
        lock (services) if (Killed || !services.Remove(s)) return;
        s.OnDestroy();
    }
}
