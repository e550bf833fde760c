// Stand-in for the Android host: Android.Views (view tree, layout, LayoutInflater reading
// Resources/layout/*.xml) and the Android.Widget views the app's layouts use. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;

namespace Android.Views
{
    public partial class ContextThemeWrapper : ContextWrapper { }

    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    public enum MeasureSpecMode { Exactly = 1073741824 }

    public partial class View : Java.Lang.Object
    {
        public const int NoId = -1;

        public static class MeasureSpec
        {
            const int Mask = 3 << 30;
            public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & ~Mask) | ((int)mode & Mask);
        }

        public View(Context context) => Context = context;

        public Context Context { get; }
        public int Id { get; set; } = NoId;
        public ViewStates Visibility { get; set; }
        public ViewGroup Parent { get; internal set; }
        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Right { get; private set; }
        public int Bottom { get; private set; }
        public int Width => Right - Left;
        public int Height => Bottom - Top;

        /// <summary>Nothing is measured here: Layout alone sizes a view.</summary>
        public void Measure(int widthMeasureSpec, int heightMeasureSpec) { }

        public void Layout(int l, int t, int r, int b)
        {
            bool changed = l != Left || t != Top || r != Right || b != Bottom;
            Left = l; Top = t; Right = r; Bottom = b;
            OnLayout(changed, l, t, r, b);
            // Fires when any edge moves, so a pure move counts too. Android calls onSizeChanged
            // only when the width or height changes.
            if (changed) OnSizeChanged();
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }
        internal virtual void OnSizeChanged() { }
        public virtual void OnWindowFocusChanged(bool hasWindowFocus) { }

        public View FindViewById(int id) => id == NoId ? null : Find(id);
        internal virtual View Find(int id) => Id == id ? this : null;
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
    }

    public partial class ViewGroup : View
    {
        readonly List<View> children = new List<View>();
        public ViewGroup(Context context) : base(context) { }

        public virtual void AddView(View child)
        {
            if (child == null) throw new Java.Lang.IllegalArgumentException("Cannot add a null child view to a ViewGroup");
            if (child.Parent != null) throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            children.Add(child);
            child.Parent = this;
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            // Each child gets the group's full size at its origin, so a LinearLayout here stacks
            // nothing. On Android, LinearLayout places its children one after another along its
            // orientation.
            foreach (var c in children.ToList()) c.Layout(0, 0, r - l, b - t);
        }

        internal override View Find(int id) => base.Find(id) ?? children.Select(c => c.Find(id)).FirstOrDefault(v => v != null);
    }

    /// <summary>Builds views from Resources/layout/&lt;name&gt;.xml, the name found from the app's Resource.Layout id.</summary>
    public class LayoutInflater : Java.Lang.Object
    {
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
        readonly Context context;
        internal LayoutInflater(Context context) => this.context = context;

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var package = context.Resources.Package;
            var name = package.ResourceName("Layout", resource);
            var file = package.FindResourceFile("layout", name, ".xml", ".axml")
                ?? throw new Android.Content.Res.Resources.NotFoundException($"Resource ID #0x{resource:x} (layout {name ?? "?"}) not found");
            var view = Build(XDocument.Load(file).Root);
            if (root == null || !attachToRoot) return view;
            root.AddView(view);
            return root;
        }

        View Build(XElement e)
        {
            var tag = e.Name.LocalName;
            // An unknown tag becomes a plain View here. Android's inflater throws an
            // InflateException for a class it cannot find.
            View view = tag switch
            {
                "TextView" => new Android.Widget.TextView(context),
                "LinearLayout" => new Android.Widget.LinearLayout(context),
                "FrameLayout" => new Android.Widget.FrameLayout(context),
                "com.google.android.gms.maps.StreetViewPanoramaView" => new Android.Gms.Maps.StreetViewPanoramaView(context),
                _ => new View(context),
            };
            if ((string)e.Attribute(A + "id") is string id)
                view.Id = context.Resources.Package.ResourceId("Id", id.Substring(id.IndexOf('/') + 1)) is var v && v != 0 ? v : View.NoId;
            if (view is ViewGroup group) foreach (var child in e.Elements()) group.AddView(Build(child));
            return view;
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public partial class TextView : View
    {
        string text = "";
        public TextView(Context context) : base(context) { }
        public string Text { get => text; set => text = value ?? ""; }
    }

    public partial class FrameLayout : ViewGroup { public FrameLayout(Context context) : base(context) { } }
    public partial class LinearLayout : ViewGroup { public LinearLayout(Context context) : base(context) { } }
}
