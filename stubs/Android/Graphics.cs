// Stand-in for the Android host: Android.Graphics (Color, Bitmap, Canvas, Paint, BitmapFactory
// reading PNG headers from Resources/drawable*) and .Drawables. No pixels: a bitmap keeps its
// size and the texts drawn on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content.Res;

namespace Android.Graphics
{
    public readonly struct Color : IEquatable<Color>
    {
        readonly int argb;
        public Color(int argb) => this.argb = argb;
        public Color(int r, int g, int b, int a = 255) => argb = (a & 255) << 24 | (r & 255) << 16 | (g & 255) << 8 | (b & 255);
        public byte A => (byte)(argb >> 24);
        public byte R => (byte)(argb >> 16);
        public byte G => (byte)(argb >> 8);
        public byte B => (byte)argb;
        public static Color Black => new Color(unchecked((int)0xFF000000));
        public static Color White => new Color(-1);
        public static Color Transparent => new Color(0);
        public static implicit operator int(Color c) => c.argb;
        public static bool operator ==(Color a, Color b) => a.argb == b.argb;
        public static bool operator !=(Color a, Color b) => a.argb != b.argb;
        public bool Equals(Color other) => argb == other.argb;
        public override bool Equals(object obj) => obj is Color c && c.argb == argb;
        public override int GetHashCode() => argb;
        public override string ToString() => $"#{argb:X8}";
    }

    public sealed class Bitmap : Java.Lang.Object
    {
        public sealed class Config : Java.Lang.Object
        {
            Config() { }
            public static Config Argb8888 { get; } = new Config();
        }

        internal readonly List<string> texts = new List<string>();

        Bitmap(int width, int height, bool mutable) { Width = width; Height = height; IsMutable = mutable; }

        public static Bitmap CreateBitmap(int width, int height, Config config) =>
            width > 0 && height > 0 ? new Bitmap(width, height, true) : throw new Java.Lang.IllegalArgumentException("width and height must be > 0");
        internal static Bitmap Decoded(int width, int height) => new Bitmap(width, height, false);

        public int Width { get; }
        public int Height { get; }
        public bool IsMutable { get; }
        public IReadOnlyList<string> Texts => texts.ToList();

        public Bitmap Copy(Config config, bool isMutable)
        {
            var copy = new Bitmap(Width, Height, isMutable);
            copy.texts.AddRange(texts);
            return copy;
        }
    }

    public class Canvas : Java.Lang.Object
    {
        readonly Bitmap bitmap;
        public Canvas(Bitmap bitmap)
        {
            if (!(bitmap ?? throw new Java.Lang.NullPointerException()).IsMutable) throw new Java.Lang.IllegalStateException("Immutable bitmap passed to Canvas constructor");
            this.bitmap = bitmap;
        }
        public void DrawText(string text, float x, float y, Paint paint) => bitmap.texts.Add(text ?? throw new Java.Lang.NullPointerException());
    }

    public class Paint : Java.Lang.Object
    {
        public sealed class Align : Java.Lang.Object
        {
            Align() { }
            public static Align Left { get; } = new Align();
            public static Align Center { get; } = new Align();
            public static Align Right { get; } = new Align();
        }

        public float TextSize { get; set; } = 12f;
        public Color Color { get; set; } = Color.Black;
        public float StrokeWidth { get; set; }
        public Align TextAlign { get; set; } = Align.Left;
        /// <summary>
        /// Does nothing in this stub; on Android it sets the shadow drawn under text.
        /// </summary>
        public void SetShadowLayer(float radius, float dx, float dy, Color shadowColor) { }
        /// <summary>Narrow letters a quarter em, capitals and digits 0.6, others 0.5.</summary>
        public float MeasureText(string text) =>
            (text ?? throw new Java.Lang.IllegalArgumentException("text cannot be null")).Sum(c => " .,:;'!|iljft".Contains(c) ? 0.25f : char.IsUpper(c) || char.IsDigit(c) ? 0.6f : 0.5f) * TextSize;
        /// <summary>
        /// Ascent and Descent are fixed fractions of the text size here, not the typeface's real
        /// metrics.
        /// </summary>
        public float Ascent() => -0.93f * TextSize;
        public float Descent() => 0.24f * TextSize;
    }

    public static class BitmapFactory
    {
        /// <summary>Resources/drawable*/&lt;name&gt;.png of a Resource.Drawable id, sized from the PNG header (no
        /// density scaling). Null for id 0, an unknown id, a missing file or a non-PNG, as on Android.</summary>
        public static Bitmap DecodeResource(Resources res, int id)
        {
            var package = res?.Package;
            var name = id == 0 ? null : package?.ResourceName("Drawable", id);
            var file = package?.FindResourceFile("drawable", name, ".png");
            if (file == null) return null;
            var head = new byte[24];
            using (var s = File.OpenRead(file)) if (s.Read(head, 0, 24) < 24) return null;
            if (!head.Take(8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) return null;
            int BigEndian(int o) => head[o] << 24 | head[o + 1] << 16 | head[o + 2] << 8 | head[o + 3];
            return BigEndian(16) > 0 && BigEndian(20) > 0 ? Bitmap.Decoded(BigEndian(16), BigEndian(20)) : null;
        }
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object
    {
        public (int Left, int Top, int Right, int Bottom) Bounds { get; private set; }
        public void SetBounds(int left, int top, int right, int bottom) => Bounds = (left, top, right, bottom);
    }

    public class BitmapDrawable : Drawable
    {
        /// <summary>
        /// The Resources argument is ignored in this stub; on Android it sets the drawable's target
        /// density.
        /// </summary>
        public BitmapDrawable(Resources res, Bitmap bitmap) => Bitmap = bitmap;
        public Bitmap Bitmap { get; }
    }
}
