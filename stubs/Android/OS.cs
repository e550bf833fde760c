// Stand-in for the Android host: Android.OS (looper threads and handlers, Bundle, Build, Process,
// Environment).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Android.StandIn;

namespace Android.OS;

/// <summary>
/// A thread running a message queue; messages run in (due time, post order). An exception thrown
/// by one is a crash, as on Android: it is logged and the app process dies. The main looper's thread has a
/// SynchronizationContext that posts back to it, so awaits there resume on the main thread.
/// </summary>
public sealed class Looper : Java.Lang.Object
{
    sealed class Message { public long Due; public Action Run, Dropped; }

    [ThreadStatic] static Looper mine;
    static readonly Stopwatch clock = Stopwatch.StartNew();
    readonly List<Message> queue = new List<Message>();
    bool quitting;
    internal volatile bool Busy;

    Looper(string name, bool syncContext)
    {
        using var ready = new ManualResetEventSlim();
        Thread = new Thread(() =>
        {
            mine = this;
            if (syncContext) SynchronizationContext.SetSynchronizationContext(new LooperContext(this));
            ready.Set();
            Loop();
        }) { Name = name, IsBackground = true };
        Thread.Start();
        ready.Wait();
    }

    internal static Looper StartThread(string name, bool syncContext) => new Looper(name, syncContext);

    /// <summary>The main looper of the app process (null before Device.Boot).</summary>
    public static Looper MainLooper => AppProcess.Current?.Looper;
    public static Looper MyLooper() => mine;
    public Thread Thread { get; }
    public bool IsCurrentThread => Thread.CurrentThread == Thread;
    internal static long Now => clock.ElapsedMilliseconds;

    internal bool Post(Action run, long delayMs = 0, Action dropped = null)
    {
        if (run == null) throw new Java.Lang.NullPointerException();
        lock (queue)
        {
            if (quitting) return false;
            var m = new Message { Due = Now + Math.Max(0, delayMs), Run = run, Dropped = dropped };
            int i = queue.Count;
            while (i > 0 && queue[i - 1].Due > m.Due) i--;
            queue.Insert(i, m);
            Monitor.PulseAll(queue);
            return true;
        }
    }

    internal bool IsIdle { get { lock (queue) return quitting || !Busy && (queue.Count == 0 || queue[0].Due > Now); } }

    public void Quit()
    {
        List<Message> dropped;
        lock (queue) { quitting = true; dropped = queue.ToList(); queue.Clear(); Monitor.PulseAll(queue); }
        // Messages still queued are dropped without running, as Looper.quit does on Android; this
        // stub also calls each dropped message's Dropped callback after the lock is released.
        foreach (var m in dropped) m.Dropped?.Invoke();
    }

    void Loop()
    {
        while (true)
        {
            Message m;
            lock (queue)
            {
                while (!quitting && (queue.Count == 0 || queue[0].Due > Now))
                    Monitor.Wait(queue, queue.Count == 0 ? Timeout.Infinite : (int)Math.Min(int.MaxValue, queue[0].Due - Now));
                if (quitting) return;
                m = queue[0];
                queue.RemoveAt(0);
                Busy = true;
            }
            try { m.Run(); }
            catch (Exception e) { Crash(Thread.Name, e); }
            finally { Busy = false; }
        }
    }

    internal static void Crash(string thread, Exception e)
    {
        Android.Util.Log.Error("AndroidRuntime", $"FATAL EXCEPTION: {thread}\n{e}");
        AppProcess.Current?.Kill();
    }
}

sealed class LooperContext : SynchronizationContext
{
    readonly Looper looper;
    public LooperContext(Looper looper) => this.looper = looper;
    public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));
    public override void Send(SendOrPostCallback d, object state)
    {
        if (looper.IsCurrentThread) d(state);
        else if (AppProcess.Current?.Looper == looper) Device.RunOnMain(() => d(state));
        else throw new NotSupportedException("Send to a worker looper");
    }
    public override SynchronizationContext CreateCopy() => this;
}

public class Handler : Java.Lang.Object
{
    public Handler(Looper looper) => Looper = looper ?? throw new Java.Lang.NullPointerException("looper");
    public Looper Looper { get; }
    public bool Post(Action action) => Looper.Post(action);
    public bool PostDelayed(Action action, long delayMillis) => Looper.Post(action, delayMillis);
}

/// <summary>String-keyed values, as carried by intents.</summary>
public sealed class Bundle : Java.Lang.Object
{
    /// <summary>
    /// Holds string values only, while Android's Bundle holds values of many types.
    /// </summary>
    readonly Dictionary<string, string> map = new Dictionary<string, string>();
    public Bundle() { }
    internal Bundle(Bundle other) { lock (other.map) foreach (var kv in other.map) map[kv.Key] = kv.Value; }
    public bool IsEmpty { get { lock (map) return map.Count == 0; } }
    public ICollection<string> KeySet() { lock (map) return map.Keys.ToList(); }
    public void PutString(string key, string value) { lock (map) map[key ?? ""] = value; }
    public string GetString(string key) { lock (map) return map.TryGetValue(key ?? "", out var v) ? v : null; }
}

public enum BuildVersionCodes
{
    /// <summary>
    /// Only three API levels are named here, while Android's enum names every level; other levels
    /// still cast from Device.SdkInt as bare numbers.
    /// </summary>
    Lollipop = 21, O = 26, Tiramisu = 33,
}

public static class Build
{
    public static string Model => "StandIn Phone";
    public static class VERSION
    {
        public static BuildVersionCodes SdkInt => (BuildVersionCodes)Device.SdkInt;
        /// <summary>
        /// Computed as SdkInt minus 20, so 33 gives "13" but 26 gives "6", where a level-26 device
        /// reports "8.0".
        /// </summary>
        public static string Release => (Device.SdkInt - 20).ToString();
    }
}

public static class Process
{
    public static int MyPid() => AppProcess.Current?.Pid ?? 0;

    /// <summary>Ends the app process: activities and services go without callbacks, its main looper
    /// quits. The .NET process goes on.</summary>
    public static void KillProcess(int pid)
    {
        if (AppProcess.Current is { } p && p.Pid == pid) p.Kill();
    }
}

public static class Environment
{
    public const string DirectoryPictures = "Pictures";

    /// <summary>&lt;Device.StorageRoot&gt;/&lt;type&gt;, created.</summary>
    public static Java.IO.File GetExternalStoragePublicDirectory(string type)
    {
        var f = new Java.IO.File(new Java.IO.File(Device.StorageRoot), type ?? "");
        // The directory is created here, while Android returns the path without making sure it
        // exists.
        System.IO.Directory.CreateDirectory(f.Path);
        return f;
    }
}
