// Stand-in for the Android screen under Xamarin.Forms (part of the Xamarin.Forms.Platform.Android
// stand-in): tracks which pages are shown, sends them Appearing and Disappearing, lays them out
// at the device's size, attaches the registered renderers, and holds the alerts and action sheets
// until the user (a test or the host) answers them. Not an Android API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Android.StandIn
{
    public static class Screen
    {
        internal static readonly object Subscriber = new object();
        static readonly object Gate = new object();
        static readonly List<string> shown = new List<string>();
        static readonly Dictionary<VisualElement, IVisualElementRenderer> renderers = new Dictionary<VisualElement, IVisualElementRenderer>();
        static Application application;
        static List<Page> visible = new List<Page>();
        static ModalNavigation modals;

        /// <summary>
        /// Everything shown so far, oldest first: "Page: Type Title", "Alert: title | message [buttons]",
        /// "ActionSheet: title [buttons]".
        /// </summary>
        public static List<string> Shown { get { lock (Gate) return shown.ToList(); } }

        /// <summary>
        /// The pages now on screen, outermost first.
        /// </summary>
        public static IReadOnlyList<Page> VisiblePages => visible;

        public static AlertArguments PendingAlert { get; private set; }
        public static ActionSheetArguments PendingActionSheet { get; private set; }

        public static IVisualElementRenderer RendererFor(VisualElement element) => renderers.TryGetValue(element, out var r) ? r : null;

        static readonly Dictionary<ListView, object> scrolledTo = new Dictionary<ListView, object>();

        /// <summary>
        /// The item a list was last asked to bring into view, null when none was.
        /// </summary>
        public static object ScrolledTo(ListView list) => scrolledTo.TryGetValue(list, out var item) ? item : null;

        internal static bool IsMainThread => Looper.MainLooper?.IsCurrentThread == true;
        internal static void Post(Action action) => new Handler(Looper.MainLooper).Post(action);
        internal static void PostDelayed(Action action, TimeSpan delay) => new Handler(Looper.MainLooper).PostDelayed(action, (long)delay.TotalMilliseconds);

        static void Print(string text)
        {
            lock (Gate) shown.Add(text);
            Console.WriteLine("[screen] " + text);
        }

        internal static void Attach(Application app)
        {
            application = app;
            visible = new List<Page>();
            watched.Clear();
            renderers.Clear();
            PendingAlert = null;
            PendingActionSheet = null;
            modals = new ModalNavigation();
            app.NavigationProxy.Inner = modals;
            app.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) Update(); };
            Update();
        }

        internal static void ShowAlert(AlertArguments alert)
        {
            PendingAlert = alert;
            Print($"Alert: {alert.Title} | {alert.Message} [{string.Join("/", new[] { alert.Accept, alert.Cancel }.Where(x => x != null))}]");
        }

        internal static void ShowActionSheet(ActionSheetArguments sheet)
        {
            PendingActionSheet = sheet;
            Print($"ActionSheet: {sheet.Title} [{string.Join("/", sheet.Buttons.Append(sheet.Cancel).Where(x => x != null))}]");
        }

        /// <summary>
        /// The user taps the accept button (true) or the cancel button (false) of the alert.
        /// </summary>
        public static void Answer(bool accept)
        {
            var alert = PendingAlert ?? throw new InvalidOperationException("No alert is shown");
            PendingAlert = null;
            alert.SetResult(accept);
        }

        public static void Choose(string button)
        {
            var sheet = PendingActionSheet ?? throw new InvalidOperationException("No action sheet is shown");
            PendingActionSheet = null;
            sheet.SetResult(button);
        }

        static bool updating, changedMeanwhile;

        /// <summary>
        /// Works out the pages on screen after a change and tells those that came and went.
        /// </summary>
        static void Update()
        {
            if (!IsMainThread)
            {
                Post(Update);
                return;
            }
            // A page may navigate while it is told it appears; that change is worked out next.
            if (updating)
            {
                changedMeanwhile = true;
                return;
            }
            updating = true;
            try
            {
                do
                {
                    changedMeanwhile = false;
                    UpdateOnce();
                }
                while (changedMeanwhile);
            }
            finally
            {
                updating = false;
            }
        }

        static void UpdateOnce()
        {
            var root = modals.ModalStack.LastOrDefault() ?? application.MainPage;
            var now = new List<Page>();
            Collect(root, now);

            foreach (var page in visible.Except(now).Reverse())
            {
                page.SendDisappearing();
                if (page.Parent == null)
                    Detach(page);
            }
            var appeared = now.Except(visible).ToList();
            visible = now;
            appeared.ForEach(Watch);
            foreach (var page in appeared)
            {
                Print($"Page: {page.GetType().Name} {page.Title}".TrimEnd());
                page.SendAppearing();
            }
            Layout(root);
        }

        static void Collect(Page page, List<Page> pages)
        {
            if (page == null)
                return;
            pages.Add(page);
            if (page is FlyoutPage flyout)
            {
                Collect(flyout.Flyout, pages);
                Collect(flyout.Detail, pages);
            }
            else if (page is NavigationPage navigation)
                Collect(navigation.CurrentPage, pages);
            else if (page is TabbedPage tabbed)
                Collect(tabbed.CurrentPage, pages);
        }

        static readonly HashSet<Page> watched = new HashSet<Page>();

        static void Watch(Page page)
        {
            if (!watched.Add(page))
                return;
            if (page is NavigationPage navigation)
            {
                navigation.Pushed += (s, e) => Update();
                navigation.Popped += (s, e) => Update();
                navigation.PoppedToRoot += (s, e) => Update();
            }
            else if (page is FlyoutPage flyout)
                flyout.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(FlyoutPage.Detail) || e.PropertyName == nameof(FlyoutPage.Flyout)) Update(); };
            else if (page is TabbedPage tabbed)
                tabbed.CurrentPageChanged += (s, e) => Update();
        }

        static void Layout(Page root)
        {
            var size = Xamarin.Forms.Device.Info.ScaledScreenSize;
            var bounds = new Rectangle(0, 0, size.Width, size.Height);
            foreach (var flyout in visible.OfType<IFlyoutPageController>())
            {
                flyout.FlyoutBounds = new Rectangle(0, 0, size.Width * 0.8, size.Height);
                flyout.DetailBounds = bounds;
            }
            root.Layout(bounds);
            foreach (var page in visible)
                AttachRenderers(page);
        }

        /// <summary>
        /// Puts each element of a shown page on the platform (which also lets a page's waiting
        /// alerts show) and attaches the renderers registered for them.
        /// </summary>
        static void AttachRenderers(Element element)
        {
            if (element is VisualElement visual)
            {
                if (!visual.IsPlatformEnabled)
                {
                    if (visual is ListView list)
                        list.ScrollToRequested += (s, e) => scrolledTo[list] = ((ITemplatedItemsListScrollToRequestedEventArgs)e).Item;
                    visual.IsPlatformEnabled = true;
                }
                if (!renderers.TryGetValue(visual, out var renderer))
                {
                    var type = Registrar.Registered.GetHandlerType(visual.GetType());
                    if (type != null && typeof(IVisualElementRenderer).IsAssignableFrom(type))
                    {
                        renderer = renderers[visual] = (IVisualElementRenderer)Activator.CreateInstance(type);
                        renderer.SetElement(visual);
                    }
                }
                if (renderer != null)
                {
                    var density = Xamarin.Forms.Device.Info.ScalingFactor;
                    var width = visual.Width > 0 ? visual.Width : Xamarin.Forms.Device.Info.ScaledScreenSize.Width;
                    var height = visual.Height > 0 ? visual.Height : Xamarin.Forms.Device.Info.ScaledScreenSize.Height;
                    renderer.View.Layout(0, 0, (int)(width * density), (int)(height * density));
                }
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
                if (!(child is Page))
                    AttachRenderers(child);
        }

        static void Detach(Element element)
        {
            if (element is VisualElement visual && renderers.Remove(visual, out var renderer))
                renderer.View.Dispose();
            foreach (var child in ((IElementController)element).LogicalChildren)
                Detach(child);
        }

        /// <summary>
        /// The application's own navigation: modal pages cover the main page.
        /// </summary>
        class ModalNavigation : INavigation
        {
            readonly List<Page> stack = new List<Page>();

            public IReadOnlyList<Page> ModalStack => stack.ToList();
            public IReadOnlyList<Page> NavigationStack => new Page[0];

            public Task PushModalAsync(Page page) => PushModalAsync(page, true);

            public Task PushModalAsync(Page page, bool animated)
            {
                page.Parent = application;
                stack.Add(page);
                Update();
                // Complete at once, even when animated, whereas Xamarin.Forms on Android completes
                // it when the push animation ends.
                return Task.CompletedTask;
            }

            public Task<Page> PopModalAsync() => PopModalAsync(true);

            public Task<Page> PopModalAsync(bool animated)
            {
                var page = stack.Last();
                stack.RemoveAt(stack.Count - 1);
                page.Parent = null;
                Update();
                return Task.FromResult(page);
            }

            static Exception Unsupported() => new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
            public void InsertPageBefore(Page page, Page before) => throw Unsupported();
            public Task<Page> PopAsync() => throw Unsupported();
            public Task<Page> PopAsync(bool animated) => throw Unsupported();
            public Task PopToRootAsync() => throw Unsupported();
            public Task PopToRootAsync(bool animated) => throw Unsupported();
            public Task PushAsync(Page page) => throw Unsupported();
            public Task PushAsync(Page page, bool animated) => throw Unsupported();
            public void RemovePage(Page page) => throw Unsupported();
        }
    }
}
