// Stand-in for the Android host: the Google Maps model types (Android.Gms.Maps.Model): positions,
// bounds, markers, polygons, Street View cameras.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.Graphics;
using Android.StandIn;
using Android.Views;

namespace Android.Gms.Maps.Model;

public sealed class LatLng : Java.Lang.Object
{
    public LatLng(double latitude, double longitude)
    {
        Latitude = Math.Clamp(latitude, -90, 90);
        Longitude = longitude >= -180 && longitude < 180 ? longitude : ((longitude - 180) % 360 + 360) % 360 - 180;
    }
    public double Latitude { get; }
    public double Longitude { get; }
    public override bool Equals(object obj) => obj is LatLng o && o.Latitude == Latitude && o.Longitude == Longitude;
    public override int GetHashCode() => HashCode.Combine(Latitude, Longitude);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "lat/lng: ({0},{1})", Latitude, Longitude);
}

public sealed class LatLngBounds : Java.Lang.Object
{
    public LatLngBounds(LatLng southwest, LatLng northeast)
    {
        if (southwest.Latitude > northeast.Latitude)
            throw new Java.Lang.IllegalArgumentException(FormattableString.Invariant($"southern latitude exceeds northern latitude ({southwest.Latitude} > {northeast.Latitude})"));
        Southwest = southwest; Northeast = northeast;
    }
    public LatLng Southwest { get; }
    public LatLng Northeast { get; }
    public LatLng Center => new LatLng((Southwest.Latitude + Northeast.Latitude) / 2,
        (Southwest.Longitude + Northeast.Longitude + (Southwest.Longitude <= Northeast.Longitude ? 0 : 360)) / 2);

    public sealed class Builder : Java.Lang.Object
    {
        readonly List<LatLng> points = new List<LatLng>();
        public Builder Include(LatLng point) { points.Add(point); return this; }
        /// <summary>
        /// The longitude span here is a plain min to max, so points on both sides of the
        /// antimeridian give a span across the whole globe; the real builder picks the narrower
        /// span that wraps across 180°.
        /// </summary>
        public LatLngBounds Build() => points.Count == 0 ? throw new Java.Lang.IllegalStateException("no included points")
            : new LatLngBounds(new LatLng(points.Min(p => p.Latitude), points.Min(p => p.Longitude)), new LatLng(points.Max(p => p.Latitude), points.Max(p => p.Longitude)));
    }
}

public sealed class VisibleRegion : Java.Lang.Object
{
    internal VisibleRegion(LatLngBounds bounds) => LatLngBounds = bounds;
    public LatLngBounds LatLngBounds { get; }
}

public sealed class BitmapDescriptor : Java.Lang.Object
{
    internal BitmapDescriptor(Bitmap bitmap) => Bitmap = bitmap;
    public Bitmap Bitmap { get; }
}

public static class BitmapDescriptorFactory
{
    /// <summary>Needs the maps SDK initialised (MapsInitializer or a MapView's OnCreate); null throws, as on Android.</summary>
    public static BitmapDescriptor FromBitmap(Bitmap image) =>
        !MapsInitializer.Initialized ? throw new Java.Lang.NullPointerException("IBitmapDescriptorFactory is not initialized")
        : new BitmapDescriptor(image ?? throw new Java.Lang.NullPointerException("image must not be null"));
}

public sealed class MarkerOptions : Java.Lang.Object
{
    internal LatLng position;
    internal string title, snippet;
    internal BitmapDescriptor icon;
    internal bool flat;
    public MarkerOptions SetPosition(LatLng position) { this.position = position; return this; }
    public MarkerOptions SetTitle(string title) { this.title = title; return this; }
    public MarkerOptions SetSnippet(string snippet) { this.snippet = snippet; return this; }
    public MarkerOptions SetIcon(BitmapDescriptor icon) { this.icon = icon; return this; }
    /// <summary>
    /// Anchor and InfoWindowAnchor discard their values here, whereas the real options keep them to
    /// position the icon and the info window.
    /// </summary>
    public MarkerOptions Anchor(float u, float v) => this;
    public MarkerOptions InfoWindowAnchor(float u, float v) => this;
    public MarkerOptions Flat(bool flat) { this.flat = flat; return this; }
}

public sealed class Marker : Java.Lang.Object
{
    readonly GoogleMap map;
    internal Marker(GoogleMap map, string id, MarkerOptions o)
    {
        this.map = map; Id = id;
        Position = o.position; Title = o.title; Snippet = o.snippet; Icon = o.icon; Flat = o.flat;
    }

    public string Id { get; }
    public LatLng Position { get; set; }
    public string Title { get; set; }
    public string Snippet { get; set; }
    public float Alpha { get; set; } = 1f;
    public float Rotation { get; set; }
    public bool Flat { get; set; }
    public BitmapDescriptor Icon { get; private set; }
    public void SetIcon(BitmapDescriptor icon) => Icon = icon;
    public bool IsInfoWindowShown { get; internal set; }
    /// <summary>Stand-in: the view in the open info window (the adapter's, else title and snippet).</summary>
    public View InfoWindowView { get; internal set; }

    /// <summary>Opens this marker's info window, closing any other; a marker without a title has none.</summary>
    public void ShowInfoWindow()
    {
        GoogleMap.CheckMain();
        if (Title != null && map.Markers.Contains(this)) map.ShowInfoWindow(this);
    }

    public void HideInfoWindow() { IsInfoWindowShown = false; InfoWindowView = null; }
    public void Remove() { GoogleMap.CheckMain(); map.Remove(this); }
}

public sealed class PolygonOptions : Java.Lang.Object
{
    internal readonly List<LatLng> points = new List<LatLng>();
    public PolygonOptions Add(LatLng point) { points.Add(point ?? throw new Java.Lang.NullPointerException()); return this; }
    /// <summary>
    /// Fill colour, stroke colour and stroke width are discarded here, whereas the real options
    /// keep them for drawing.
    /// </summary>
    public PolygonOptions InvokeFillColor(int color) => this;
    public PolygonOptions InvokeStrokeColor(int color) => this;
    public PolygonOptions InvokeStrokeWidth(float width) => this;
}

public sealed class Polygon : Java.Lang.Object
{
    readonly GoogleMap map;
    internal Polygon(GoogleMap map, PolygonOptions o) { this.map = map; Points = o.points.ToList(); }
    public IList<LatLng> Points { get; set; }
    public void Remove() { GoogleMap.CheckMain(); map.Remove(this); }
}

public abstract class UrlTileProvider : Java.Lang.Object
{
    protected UrlTileProvider(int width, int height) { }
    public abstract Java.Net.URL GetTileUrl(int x, int y, int zoom);
}

public sealed class StreetViewPanoramaLocation : Java.Lang.Object
{
    internal StreetViewPanoramaLocation(LatLng position) => Position = position;
    public LatLng Position { get; }
}

public sealed class StreetViewPanoramaCamera : Java.Lang.Object
{
    public StreetViewPanoramaCamera(float zoom, float tilt, float bearing) { Zoom = zoom; Tilt = tilt; Bearing = (bearing % 360 + 360) % 360; }
    public float Zoom { get; }
    public float Tilt { get; }
    public float Bearing { get; }

    public sealed class Builder : Java.Lang.Object
    {
        float zoom, tilt, bearing;
        public Builder Zoom(float value) { zoom = value; return this; }
        public Builder Tilt(float value) { tilt = value; return this; }
        public Builder Bearing(float value) { bearing = value; return this; }
        public StreetViewPanoramaCamera Build() => new StreetViewPanoramaCamera(zoom, tilt, bearing);
    }
}
