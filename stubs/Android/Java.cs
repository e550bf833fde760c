// Stand-in for the Android host: the Java types seen through the bindings (Java.Lang.Object and
// exceptions, Java.IO.File, Java.Net.URL, Java.Util.Locale).
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Java.Lang
{
    /// <summary>Base of every bound Java object. Dispose does nothing here; the data stays.</summary>
    public partial class Object : IDisposable
    {
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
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
            // Backslashes are turned into separators here, whereas java.io.File on Android treats
            // a backslash as an ordinary file-name character.
            var p = Regex.Replace((pathname ?? throw new Java.Lang.NullPointerException()).Replace('\\', '/'), "/{2,}", "/");
            Path = p.Length > 1 ? p.TrimEnd('/') : p;
        }
        public File(File parent, string child) : this(parent == null ? child : parent.Path + "/" + (child ?? throw new Java.Lang.NullPointerException())) { }

        public string Path { get; }
        /// <summary>
        /// GetFullPath resolves "." and ".." segments, whereas java.io.File.getAbsolutePath only
        /// prefixes the working directory and keeps them.
        /// </summary>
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

    /// <summary>java.net.URL: a spec without a protocol is refused.</summary>
    public class URL : Java.Lang.Object
    {
        readonly string spec;
        public URL(string spec)
        {
            // Any well-formed scheme is accepted here, whereas java.net.URL also throws
            // MalformedURLException (unknown protocol) when no handler exists for the scheme.
            if (!Regex.IsMatch(spec ?? "", @"^\s*[A-Za-z][A-Za-z0-9+.-]*:")) throw new MalformedURLException("no protocol: " + spec);
            this.spec = spec.Trim();
        }
        public override string ToString() => spec;
    }
}

namespace Java.Util
{
    /// <summary>java.util.Locale; the default comes from the .NET culture when the app process starts.</summary>
    public sealed class Locale : Java.Lang.Object
    {
        static Locale current;
        Locale(string language, string country)
        {
            Language = language.ToLowerInvariant();
            Country = (country ?? "").ToUpperInvariant();
        }
        public string Language { get; }
        public string Country { get; }
        public static Locale Default => current ??= FromCulture(CultureInfo.CurrentCulture);
        internal static void ResetDefault() => current = null;
        static Locale FromCulture(CultureInfo ci)
        {
            var parts = (string.IsNullOrEmpty(ci.Name) ? "en-US" : ci.Name).Split('-');
            return new Locale(parts[0], parts.Skip(1).FirstOrDefault(p => p.Length == 2 || p.Length == 3 && p.All(char.IsDigit)));
        }
        public override string ToString() => Country == "" ? Language : Language + "_" + Country;
    }
}
