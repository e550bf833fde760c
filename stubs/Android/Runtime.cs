// Stand-in for the Android host: Android.Runtime attributes, Android.Util (logcat, display
// metrics, runtime exceptions) and the Android.Manifest permission names.
using System;

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    /// <summary>
    /// The body is empty, so resource ids stay as compiled. Xamarin.Android's version updates the
    /// Resource class ids at run time.
    /// </summary>
    public static class ResourceIdManager { public static void UpdateIdValues() { } }
}

namespace Android.Util
{
    /// <summary>Logcat: "D/tag: msg" lines, printed.</summary>
    public static class Log
    {
        public static int Debug(string tag, string msg) => Write('D', tag, msg);
        public static int Info(string tag, string msg) => Write('I', tag, msg);
        public static int Warn(string tag, string msg) => Write('W', tag, msg);
        public static int Error(string tag, string msg) => Write('E', tag, msg);

        static int Write(char level, string tag, string msg)
        {
            var prefix = $"{level}/{tag}: ";
            var text = prefix + (msg ?? "null").Replace("\r", "").Replace("\n", "\n" + prefix);
            // Lines go to standard output instead of logcat.
            Console.Out.WriteLine(text);
            return text.Length;
        }
    }

    /// <summary>A 1080 x 1920 phone screen at 420 dpi.</summary>
    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 1920;
        public float Density { get; set; } = 2.625f;
        public float Xdpi { get; set; } = 420f;
        public float Ydpi { get; set; } = 420f;
    }

    public class AndroidRuntimeException : Java.Lang.RuntimeException { public AndroidRuntimeException(string message) : base(message) { } }
    public sealed class SuperNotCalledException : AndroidRuntimeException { public SuperNotCalledException(string message) : base(message) { } }
}

namespace Android
{
    public sealed partial class Manifest
    {
        public sealed partial class Permission
        {
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS",
                ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE",
                WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE",
                RecordAudio = "android.permission.RECORD_AUDIO";
        }
    }
}
