// Stand-in for the Android host: the Java types seen through the bindings (Java.Lang.Object and
// exceptions, Java.IO.File, Java.Net.URL, Java.Util.Locale).
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Java.Lang
{
    /// <summary>Base of every bound Java object. Dispose only drops the handle; the data stays.</summary>
    public partial class Object : IDisposable
    {
        static long last;
        long handle = Interlocked.Increment(ref last);
        public IntPtr Handle => (IntPtr)Interlocked.Read(ref handle);
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) => Interlocked.Exchange(ref handle, 0);
    }

    public sealed class String : Object
    {
        readonly string value;
        public String(string value) => this.value = value ?? throw new NullPointerException();
        public override string ToString() => value;
    }

    public class Throwable : System.Exception { public Throwable(string message = null, System.Exception inner = null) : base(message, inner) { } }
    public class Exception : Throwable { public Exception(string message = null, System.Exception inner = null) : base(message, inner) { } }
    public class RuntimeException : Exception { public RuntimeException(string message = null, System.Exception inner = null) : base(message, inner) { } }
    public class NullPointerException : RuntimeException { public NullPointerException(string message = null) : base(message) { } }
    public class IllegalStateException : RuntimeException { public IllegalStateException(string message = null) : base(message) { } }
    public class IllegalArgumentException : RuntimeException { public IllegalArgumentException(string message = null) : base(message) { } }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception { public IOException(string message = null) : base(message) { } }

    /// <summary>A path on the local file system, with java.io.File semantics.</summary>
    public class File : Java.Lang.Object
    {
        public File(string pathname)
        {
            var p = Regex.Replace((pathname ?? throw new Java.Lang.NullPointerException()).Replace('\\', '/'), "/{2,}", "/");
            Path = p.Length > 1 ? p.TrimEnd('/') : p;
        }
        public File(File parent, string child) : this(parent == null ? child : parent.Path + "/" + (child ?? throw new Java.Lang.NullPointerException())) { }

        public string Path { get; }
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
        public string Name => Path.Substring(Path.LastIndexOf('/') + 1);
        public bool IsDirectory => System.IO.Directory.Exists(Path);
        public bool Exists() => IsDirectory || System.IO.File.Exists(Path);
        public long LastModified() => Exists() ? new DateTimeOffset(System.IO.File.GetLastWriteTimeUtc(Path)).ToUnixTimeMilliseconds() : 0;
        public File[] ListFiles() => IsDirectory ? System.IO.Directory.GetFileSystemEntries(Path).Select(e => new File(this, System.IO.Path.GetFileName(e))).ToArray() : null;
        public override string ToString() => Path;
    }
}

namespace Java.Net
{
    public class MalformedURLException : Java.IO.IOException { public MalformedURLException(string message) : base(message) { } }

    /// <summary>java.net.URL: only protocols with a built-in handler are accepted.</summary>
    public class URL : Java.Lang.Object
    {
        readonly string spec;
        public URL(string spec)
        {
            var m = Regex.Match(spec ?? "", @"^\s*([A-Za-z][A-Za-z0-9+.-]*):");
            if (!m.Success) throw new MalformedURLException("no protocol: " + spec);
            Protocol = m.Groups[1].Value.ToLowerInvariant();
            if (!new[] { "http", "https", "ftp", "file", "jar", "mailto" }.Contains(Protocol)) throw new MalformedURLException("unknown protocol: " + Protocol);
            this.spec = spec.Trim();
        }
        public string Protocol { get; }
        public override string ToString() => spec;
    }
}

namespace Java.Util
{
    /// <summary>java.util.Locale; the default comes from the .NET culture when the app process starts.</summary>
    public sealed class Locale : Java.Lang.Object
    {
        static Locale current;
        public Locale(string language, string country = "")
        {
            language = (language ?? "").ToLowerInvariant();
            Language = language switch { "he" => "iw", "yi" => "ji", "id" => "in", _ => language };   // Java keeps the old ISO codes
            Country = (country ?? "").ToUpperInvariant();
        }
        public string Language { get; }
        public string Country { get; }
        public static Locale Default
        {
            get => current ??= FromCulture(CultureInfo.CurrentCulture);
            set => current = value ?? throw new Java.Lang.NullPointerException();
        }
        internal static void ResetDefault() => current = null;
        static Locale FromCulture(CultureInfo ci)
        {
            var parts = (string.IsNullOrEmpty(ci.Name) ? "en-US" : ci.Name).Split('-');
            return new Locale(parts[0], parts.Skip(1).FirstOrDefault(p => p.Length == 2 || p.Length == 3 && p.All(char.IsDigit)));
        }
        public override string ToString() => Country == "" ? Language : Language + "_" + Country;
    }
}
