// Stand-in for the Android host: Google Maps and Street View (Android.Gms.Maps and .Model). A map
// keeps its camera bounds, markers, polygons and info windows as data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Gms.Maps.Model;
using Android.OS;
using Android.StandIn;
using Android.Views;
using Android.Widget;

namespace Android.Gms.Maps;

public interface IOnMapReadyCallback { void OnMapReady(GoogleMap googleMap); }
public interface IOnStreetViewPanoramaReadyCallback { void OnStreetViewPanoramaReady(StreetViewPanorama panorama); }

public static class MapsInitializer
{
    internal static volatile bool Initialized;
    public static int Initialize(Context context)
    {
        Initialized = true;
        // Always reports success here, whereas the real call can return an error code when Google
        // Play services are unavailable.
        return Android.Gms.Common.ConnectionResult.Success;
    }
    internal static void Post(Action a) => Looper.MainLooper?.Post(a);
}

public sealed class CameraUpdate : Java.Lang.Object
{
    internal CameraUpdate(LatLngBounds bounds) => Bounds = bounds;
    internal LatLngBounds Bounds { get; }
}

public static class CameraUpdateFactory
{
    /// <summary>Shows exactly these bounds (padding ignored); the map view must be laid out when it is applied.</summary>
    public static CameraUpdate NewLatLngBounds(LatLngBounds bounds, int padding) => new CameraUpdate(bounds ?? throw new Java.Lang.NullPointerException());
}

public sealed class Projection : Java.Lang.Object
{
    internal Projection(VisibleRegion region) => VisibleRegion = region;
    public VisibleRegion VisibleRegion { get; }
}

/// <summary>A map's state. Every call must come from the main thread, as with the real SDK.</summary>
public sealed class GoogleMap : Java.Lang.Object
{
    public const int MapTypeNormal = 1, MapTypeHybrid = 4;

    public interface IInfoWindowAdapter
    {
        View GetInfoWindow(Marker marker);
        View GetInfoContents(Marker marker);
    }

    public interface IOnMapLoadedCallback { void OnMapLoaded(); }

    public sealed class InfoWindowClickEventArgs : EventArgs
    {
        public InfoWindowClickEventArgs(Marker marker) => Marker = marker;
        public Marker Marker { get; }
    }

    public sealed class CameraChangeEventArgs : EventArgs { }

    readonly MapView view;
    readonly List<Marker> markers = new List<Marker>();
    readonly List<Polygon> polygons = new List<Polygon>();
    int nextMarker;
    IInfoWindowAdapter adapter;
    IOnMapLoadedCallback loaded;
    LatLngBounds visible = new LatLngBounds(new LatLng(-85, -180), new LatLng(85, 179.999999));

    internal GoogleMap(MapView view) => this.view = view;

    internal static void CheckMain()
    {
        if (Looper.MainLooper?.IsCurrentThread == false) throw new Java.Lang.IllegalStateException("Not on the main thread");
    }

    public event EventHandler<InfoWindowClickEventArgs> InfoWindowClick;
    public event EventHandler<CameraChangeEventArgs> CameraChange;

    public int MapType { get; set; } = MapTypeNormal;
    /// <summary>
    /// The visible region is exactly the bounds from the last MoveCamera, whereas on a real map it
    /// is what the view shows after fitting those bounds, usually wider on one axis.
    /// </summary>
    public Projection Projection => new Projection(new VisibleRegion(visible));
    public IReadOnlyList<Marker> Markers => markers.ToList();
    public IReadOnlyList<Polygon> Polygons => polygons.ToList();

    public void SetInfoWindowAdapter(IInfoWindowAdapter adapter) { CheckMain(); this.adapter = adapter; }

    /// <summary>OnMapLoaded is posted once the map view has been laid out with a non-zero size (at once if it has).</summary>
    public void SetOnMapLoadedCallback(IOnMapLoadedCallback callback)
    {
        CheckMain();
        loaded = callback;
        ViewLaidOut();
    }

    internal void ViewLaidOut()
    {
        if (loaded is not { } cb || view.Width <= 0 || view.Height <= 0) return;
        loaded = null;
        MapsInitializer.Post(cb.OnMapLoaded);
    }

    public void MoveCamera(CameraUpdate update)
    {
        CheckMain();
        if (view.Width <= 0 || view.Height <= 0)
            throw new Java.Lang.IllegalStateException("Error using newLatLngBounds(LatLngBounds, int): Map size can't be 0. Most likely, layout has not yet occured for the map view.");
        visible = (update ?? throw new Java.Lang.NullPointerException()).Bounds;
        MapsInitializer.Post(() => CameraChange?.Invoke(this, new CameraChangeEventArgs()));
    }

    public Marker AddMarker(MarkerOptions options)
    {
        CheckMain();
        if (options.position == null) throw new Java.Lang.IllegalArgumentException("latlng cannot be null - a position is required.");
        var m = new Marker(this, "m" + nextMarker++, options);
        markers.Add(m);
        return m;
    }

    public Polygon AddPolygon(PolygonOptions options)
    {
        CheckMain();
        var p = new Polygon(this, options);
        polygons.Add(p);
        return p;
    }

    public void Clear()
    {
        CheckMain();
        foreach (var m in markers.ToList()) Remove(m);
        polygons.Clear();
    }

    internal void Remove(Marker m) { m.HideInfoWindow(); markers.Remove(m); }
    internal void Remove(Polygon p) => polygons.Remove(p);

    internal void ShowInfoWindow(Marker marker)
    {
        foreach (var m in markers) m.HideInfoWindow();
        // A view from GetInfoContents is used as the whole window here, whereas Android places it
        // inside the default info-window frame.
        var v = adapter?.GetInfoWindow(marker) ?? adapter?.GetInfoContents(marker);
        if (v == null)
        {
            var box = new LinearLayout(view.Context);
            box.AddView(new TextView(view.Context) { Text = marker.Title });
            box.AddView(new TextView(view.Context) { Text = marker.Snippet });
            v = box;
        }
        marker.InfoWindowView = v;
        marker.IsInfoWindowShown = true;
    }

    /// <summary>Stand-in: the user taps the marker's info window (opening it first if needed), on the main thread.</summary>
    public void ClickInfoWindow(Marker marker)
    {
        if (Looper.MainLooper?.IsCurrentThread == false) { Device.RunOnMain(() => ClickInfoWindow(marker)); return; }
        if (!marker.IsInfoWindowShown) marker.ShowInfoWindow();
        if (!marker.IsInfoWindowShown) throw new InvalidOperationException($"Marker {marker.Id} has no info window to tap.");
        InfoWindowClick?.Invoke(this, new InfoWindowClickEventArgs(marker));
    }
}

/// <summary>The map view; its lifecycle calls are forwarded by hand. The map exists from OnCreate on.</summary>
public class MapView : FrameLayout
{
    readonly List<IOnMapReadyCallback> waiting = new List<IOnMapReadyCallback>();
    GoogleMap map;

    public MapView(Context context) : base(context) { }

    /// <summary>Stand-in extra: the map this view shows, for tests.</summary>
    public GoogleMap Map => map;

    public void OnCreate(Bundle savedInstanceState)
    {
        GoogleMap.CheckMain();
        if (map != null) return;
        MapsInitializer.Initialize(Context);
        map = new GoogleMap(this);
        waiting.ForEach(Deliver);
        waiting.Clear();
    }

    /// <summary>
    /// Does nothing here, whereas the real MapView needs OnResume forwarded to resume the map.
    /// </summary>
    public void OnResume() { }

    public void GetMapAsync(IOnMapReadyCallback callback)
    {
        if (Looper.MainLooper?.IsCurrentThread == false) throw new Java.Lang.IllegalStateException("getMapAsync() must be called on the main thread");
        if (map == null) waiting.Add(callback); else Deliver(callback);
    }

    void Deliver(IOnMapReadyCallback cb)
    {
        var m = map;
        MapsInitializer.Post(() => cb.OnMapReady(m));
    }

    internal override void OnSizeChanged() => map?.ViewLaidOut();
}

public class StreetViewPanoramaView : FrameLayout
{
    readonly List<IOnStreetViewPanoramaReadyCallback> waiting = new List<IOnStreetViewPanoramaReadyCallback>();
    StreetViewPanorama panorama;

    public StreetViewPanoramaView(Context context) : base(context) { }

    /// <summary>Stand-in extra: the panorama this view shows, for tests.</summary>
    public StreetViewPanorama Panorama => panorama;

    public void OnCreate(Bundle savedInstanceState)
    {
        if (panorama != null) return;
        panorama = new StreetViewPanorama();
        waiting.ForEach(Deliver);
        waiting.Clear();
    }

    public void OnDestroy() => panorama = null;

    public void GetStreetViewPanoramaAsync(IOnStreetViewPanoramaReadyCallback callback)
    {
        if (panorama == null) waiting.Add(callback); else Deliver(callback);
    }

    void Deliver(IOnStreetViewPanoramaReadyCallback cb)
    {
        var p = panorama;
        MapsInitializer.Post(() => cb.OnStreetViewPanoramaReady(p));
    }
}

public sealed class StreetViewPanorama : Java.Lang.Object
{
    public interface IOnStreetViewPanoramaChangeListener { void OnStreetViewPanoramaChange(StreetViewPanoramaLocation location); }

    IOnStreetViewPanoramaChangeListener listener;
    internal StreetViewPanorama() { }

    public bool UserNavigationEnabled { get; set; } = true;
    public bool StreetNamesEnabled { get; set; } = true;
    public bool PanningGesturesEnabled { get; set; } = true;
    public bool ZoomGesturesEnabled { get; set; } = true;
    public StreetViewPanoramaLocation Location { get; private set; }
    public StreetViewPanoramaCamera PanoramaCamera { get; private set; } = new StreetViewPanoramaCamera(0, 0, 0);

    public void SetOnStreetViewPanoramaChangeListener(IOnStreetViewPanoramaChangeListener listener) => this.listener = listener;

    /// <summary>Goes to the nearest Device.StreetViewPanoramas entry within 50 m and posts the change
    /// (a null location when there is none).</summary>
    public void SetPosition(LatLng position)
    {
        static double Metres(LatLng a, LatLng b)
        {
            double r = Math.PI / 180, dLat = (b.Latitude - a.Latitude) * r, dLng = (b.Longitude - a.Longitude) * r;
            double h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(a.Latitude * r) * Math.Cos(b.Latitude * r) * Math.Pow(Math.Sin(dLng / 2), 2);
            return 12742017.6 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }
        LatLng nearest;
        lock (Device.StreetViewPanoramas)
            nearest = Device.StreetViewPanoramas.Where(p => Metres(p, position) <= 50).OrderBy(p => Metres(p, position)).FirstOrDefault();
        var location = Location = nearest == null ? null : new StreetViewPanoramaLocation(nearest);
        if (listener is { } l) MapsInitializer.Post(() => l.OnStreetViewPanoramaChange(location));
    }

    /// <summary>
    /// The camera changes at once and duration is ignored, whereas the real panorama animates over
    /// that many milliseconds.
    /// </summary>
    public void AnimateTo(StreetViewPanoramaCamera camera, long duration) => PanoramaCamera = camera ?? throw new Java.Lang.NullPointerException();
}
