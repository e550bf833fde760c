// Stand-in for Xamarin.Forms.Platform.Android: the part of Xamarin.Forms that runs a shared app
// inside an Android activity. Forms.Init gives Xamarin.Forms its platform services on the main
// looper, registers the [assembly: ExportRenderer] and [assembly: Dependency] types, answers
// alerts and action sheets, sends Appearing/Disappearing as pages are shown, pushed, popped and
// shown modally, and creates the registered renderer of each element that appears. Nothing is
// drawn: what is shown is printed and kept in Android.StandIn.Screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.StandIn;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }

    public static class Forms
    {
        public static Context Context { get; private set; }
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Replaces the flags, as on Android.
        /// </summary>
        public static void SetFlags(params string[] flags) => Device.SetFlags(flags);

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            if (IsInitialized)
                return;
            Device.PlatformServices = new LooperPlatformServices();
            Device.Info = new ScreenDeviceInfo(activity);
            Device.SetIdiom(TargetIdiom.Phone);
            Device.SetFlowDirection(FlowDirection.LeftToRight);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            MessagingCenter.Subscribe<Page, AlertArguments>(Screen.Subscriber, Page.AlertSignalName, (page, alert) => Screen.ShowAlert(alert));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(Screen.Subscriber, Page.ActionSheetSignalName, (page, sheet) => Screen.ShowActionSheet(sheet));
            IsInitialized = true;
        }

        class SystemResourcesProvider : ISystemResourcesProvider
        {
            /// <summary>
            /// An empty dictionary, so in this stub none of the system styles that Xamarin.Forms on
            /// Android provides (such as the title, body and caption text styles) can be found as
            /// resources.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        class ScreenDeviceInfo : DeviceInfo
        {
            readonly Android.Util.DisplayMetrics metrics;
            /// <summary>
            /// The orientation is worked out once, from the display size at Init, and never changes
            /// afterwards; on Android, Xamarin.Forms updates it when the device is rotated.
            /// </summary>
            public ScreenDeviceInfo(Context context) { metrics = context.Resources.DisplayMetrics; CurrentOrientation = metrics.HeightPixels >= metrics.WidthPixels ? DeviceOrientation.Portrait : DeviceOrientation.Landscape; }
            public override Size PixelScreenSize => new Size(metrics.WidthPixels, metrics.HeightPixels);
            public override Size ScaledScreenSize => new Size(metrics.WidthPixels / metrics.Density, metrics.HeightPixels / metrics.Density);
            public override double ScalingFactor => metrics.Density;
        }

        class LooperTicker : Ticker
        {
            Timer timer;
            protected override void EnableTimer() => timer = new Timer(_ => Screen.Post(() => SendSignals(16)), null, 16, 16);
            protected override void DisableTimer() { timer?.Dispose(); timer = null; }
        }

        class LooperPlatformServices : IPlatformServices
        {
            static readonly HttpClient Http = new HttpClient();

            public bool IsInvokeRequired => !Screen.IsMainThread;
            /// <summary>
            /// Always Light in this stub, whatever night mode is set; on Android the theme follows
            /// the configuration's night mode.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;
            public string RuntimePlatform => Device.Android;
            public void BeginInvokeOnMainThread(Action action) => Screen.Post(action);
            public Ticker CreateTicker() => new LooperTicker();
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => GetMD5Hash(input);
            public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
            public Color GetNamedColor(string name) => Color.Default;
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Http.GetStreamAsync(uri, cancellationToken);
            /// <summary>
            /// Throws in this stub, whereas on Android Xamarin.Forms returns the application's
            /// isolated storage.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
            /// <summary>
            /// Only printed here; on Android the URI is opened by starting a view intent.
            /// </summary>
            public void OpenUriAction(Uri uri) => Console.WriteLine("[screen] opens " + uri);
            public void QuitApplication() => Console.WriteLine("[screen] quits");

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 14;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    case NamedSize.Title: return 24;
                    case NamedSize.Caption: return 12;
                    default: return 16;
                }
            }

            /// <summary>
            /// Nothing is drawn, so a view with text asks for about a line per 40 characters.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            {
                // Nothing is measured natively here: only Label, Button and Entry text counts, at
                // 8 units per character. For example, 100 characters under a width limit of 300
                // give a width of 300 and ceil(800 / 300) = 3 lines, so the height is 120, or the
                // height limit if that is smaller.
                var text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as Entry)?.Text ?? "";
                var width = Math.Min(widthConstraint, Math.Max(40, text.Length * 8));
                var lines = Math.Max(1, (int)Math.Ceiling(text.Length * 8 / Math.Max(1, width)));
                return new SizeRequest(new Size(width, Math.Min(heightConstraint, 40 * lines)));
            }

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                void Tick() { if (callback()) Screen.PostDelayed(Tick, interval); }
                Screen.PostDelayed(Tick, interval);
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public TElement OldElement { get; }
        public TElement NewElement { get; }
        public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
    }

    public interface IVisualElementRenderer
    {
        VisualElement Element { get; }
        global::Android.Views.View View { get; }
        void SetElement(VisualElement element);
    }

    public abstract class VisualElementRenderer<TElement> : global::Android.Views.ViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer() : base(Xamarin.Forms.Forms.Context) { }

        public TElement Element { get; private set; }
        VisualElement IVisualElementRenderer.Element => Element;
        global::Android.Views.View IVisualElementRenderer.View => this;

        public void SetElement(VisualElement element)
        {
            var old = Element;
            Element = (TElement)element;
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }

        protected override void OnLayout(bool changed, int l, int t, int r, int b) { }
    }

    public class PageRenderer : VisualElementRenderer<Page>
    {
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : global::Android.Views.View
    {
        public TNativeView Control { get; private set; }

        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
            AddView(control);
        }

        /// <summary>
        /// The native control fills the renderer.
        /// </summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            if (Control == null)
                return;
            Control.Measure(MeasureSpec.MakeMeasureSpec(r - l, global::Android.Views.MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(b - t, global::Android.Views.MeasureSpecMode.Exactly));
            Control.Layout(0, 0, r - l, b - t);
        }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color color)
        {
            return new global::Android.Graphics.Color((int)(color.R * 255), (int)(color.G * 255), (int)(color.B * 255), (int)(color.A * 255));
        }
    }

    /// <summary>
    /// An activity that hosts a Xamarin.Forms application and keeps its lifecycle in step.
    /// </summary>
    public class FormsAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        Application application;
        bool started;

        protected void LoadApplication(Application application)
        {
            this.application = application;
            Screen.Attach(application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (application == null)
                return;
            if (started)
                application.SendResume();
            else
                application.SendStart();
            started = true;
        }

        protected override void OnStop()
        {
            base.OnStop();
            application?.SendSleep();
        }
    }
}
