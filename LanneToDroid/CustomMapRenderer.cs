/*
 * Draws the shared CustomMap on Android through a Google Maps MapView. The Forms element raises
 * events for pins, areas, region moves and map type, and each handler redraws or moves the native
 * map. The native map arrives asynchronously in OnMapReady, which wires the camera, info-window
 * and load callbacks. The Forms side is told the map is ready only after it has finished loading,
 * so handlers that use googleMap rely on that order. Vehicle pins become markers indexed by marker
 * id back into CustomPins, which lets info-window rendering and clicks find their pin; areas
 * become translucent polygons with optional text-bitmap labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.Widget;
using LanneTo.Controls;
using LanneTo.Helper;
using LanneTo.Models;
using LanneTo.Resx;
using Java.Net;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(CustomMap), typeof(LanneTo.Droid.CustomMapRenderer))]
namespace LanneTo.Droid
{
    /// <summary>
    /// Also acts as its own map-ready, map-loaded and info-window adapter callback, so one instance
    /// owns all the native map wiring.
    /// </summary>
    public class CustomMapRenderer : ViewRenderer<CustomMap, MapView>, IOnMapReadyCallback, GoogleMap.IOnMapLoadedCallback, GoogleMap.IInfoWindowAdapter
    {
        MapView map;
        GoogleMap googleMap;
        /// <summary>
        /// Polygons and label markers from the last DrawAreas call, kept so the next call can
        /// remove exactly those before redrawing.
        /// </summary>
        private List<Android.Gms.Maps.Model.Polygon> nativeAreas = new List<Android.Gms.Maps.Model.Polygon>();
        private List<Marker> nativeAreaNames = new List<Marker>();

        CustomMap customMap;
        /// <summary>
        /// Maps a native marker id to the pin's position in customMap.CustomPins at the last
        /// DrawPins; it is replaced, not merged, on each draw, so ids from earlier draws stop
        /// resolving.
        /// </summary>
        private Dictionary<string, int> customPinIndex;

        protected override void OnElementChanged(ElementChangedEventArgs<CustomMap> e)
        {
            base.OnElementChanged(e);

            // customMap still holds the previous element here, so its handlers are detached before
            // the field is overwritten; otherwise the old element would keep driving this
            // renderer.
            if (e.OldElement != null)
            {
                customMap.OnDrawPins -= CustomMap_OnDrawPins;
                customMap.OnDrawAreas -= CustomMap_OnDrawAreas;
                customMap.OnMoveToRegion -= CustomMap_OnMoveToRegion;
                customMap.OnMapTypeChanged -= CustomMap_OnMapTypeChanged;
            }

            if (e.NewElement != null)
            {
                customMap = e.NewElement;
                customMap.OnDrawPins += CustomMap_OnDrawPins;
                customMap.OnDrawAreas += CustomMap_OnDrawAreas;
                customMap.OnMoveToRegion += CustomMap_OnMoveToRegion;
                customMap.OnMapTypeChanged += CustomMap_OnMapTypeChanged;

                // The native MapView is built once; a later element swap reuses it and only
                // re-subscribes the events.
                if (Control == null)
                {
                    map = new MapView(Context);

                    Android.OS.Bundle mapBundle = new Android.OS.Bundle();
                    // MapView needs its lifecycle forwarded by hand; OnCreate with an empty bundle
                    // starts it with no saved camera state.
                    map.OnCreate(mapBundle);
                    MapsInitializer.Initialize(Context);
                    map.OnResume();     // needed to get the map to display immediately

                    // Completes later by calling OnMapReady; until then googleMap is null.
                    map.GetMapAsync(this);

                    SetNativeControl(map);
                }
            }
        }

        public void OnMapReady(GoogleMap googleMap)
        {
            try
            {
                this.googleMap = googleMap;
                googleMap.InfoWindowClick += GoogleMap_InfoWindowClick;
                // Registering this as the adapter routes every marker's info window through
                // GetInfoWindow and GetInfoContents below.
                googleMap.SetInfoWindowAdapter(this);
                googleMap.CameraChange += GoogleMap_CameraChange;
                // OnMapLoaded fires once the map has rendered, which is later than OnMapReady.
                googleMap.SetOnMapLoadedCallback(this);
            }
            catch (Exception)
            {
            }
        }

        public void OnMapLoaded()
        {
            // The Forms map hears it is ready only now, after googleMap is set and the map is laid
            // out, so the moves and draws it triggers can use the native map.
            customMap.FireOnMapReady();
        }

        private void CustomMap_OnMapTypeChanged(object sender, EventArgs e)
        {
            // Only Street and Hybrid are mapped; any other MapType leaves the native type as it
            // was.
            if (customMap.MapType == Xamarin.Forms.Maps.MapType.Street)
            {
                googleMap.MapType = GoogleMap.MapTypeNormal;
            }
            else if (customMap.MapType == Xamarin.Forms.Maps.MapType.Hybrid)
            {
                googleMap.MapType = GoogleMap.MapTypeHybrid;
            }
        }

        private void CustomMap_OnMoveToRegion(object sender, MoveToRegionEventArgs e) 
        {
            var region = e.MapSpan;
            // Keeps the span between latitude 85 and -85 before the corners are computed.
            region = region.ClampLatitude(85, -85);

            // Corners are the center plus or minus half the span: center 10,20 with a 4 by 6
            // degree span gives northeast 12,23 and southwest 8,17.
            var northeast = new LatLng(region.Center.Latitude + region.LatitudeDegrees / 2,
                                       region.Center.Longitude + region.LongitudeDegrees / 2);
            var southwest = new LatLng(region.Center.Latitude - region.LatitudeDegrees / 2,
                                       region.Center.Longitude - region.LongitudeDegrees / 2);
            // Padding 0 fits the bounds to the edge of the view; MoveCamera jumps without
            // animation.
            var camera = CameraUpdateFactory.NewLatLngBounds(new LatLngBounds(southwest, northeast), 0);
            googleMap.MoveCamera(camera);
        }

        public void RemoveCustomTileProvider()
        {
        }

        private void CustomMap_OnDrawAreas(object sender, EventArgs e)
        {
            DrawAreas();
        }

        private void CustomMap_OnDrawPins(object sender, EventArgs e)
        {
            DrawPins();
        }

        private void GoogleMap_CameraChange(object sender, GoogleMap.CameraChangeEventArgs e)
        {
            // Mirrors the native camera back into the Forms element after every move, so
            // VisibleRegion reflects what the user panned or zoomed to.
            var latlngbounds = googleMap.Projection.VisibleRegion.LatLngBounds;
            var center = latlngbounds.Center;
            var pos = new Position(center.Latitude, center.Longitude);
            // The span is the absolute corner difference: southwest -2,30 and northeast 4,36 give
            // a 6 by 6 degree span around center 1,33.
            customMap.VisibleRegion = new MapSpan(
                pos,
                Math.Abs(latlngbounds.Southwest.Latitude - latlngbounds.Northeast.Latitude),
                Math.Abs(latlngbounds.Southwest.Longitude - latlngbounds.Northeast.Longitude));
        }

        private void GoogleMap_InfoWindowClick(object sender, GoogleMap.InfoWindowClickEventArgs e)
        {
            // Area label markers have no index entry, so clicking their window does nothing.
            var customPin = GetCustomPin(e.Marker);
            if (customPin != null)
            {
                customMap.FireShowPopupMenu(customPin.Vehicle, customPin.VehiclePosition.DateTime, customPin.VehiclePosition.Latitude, customPin.VehiclePosition.Longitude, customPin.VehiclePosition.Heading);
            }
        }

        void DrawPins()
        {
            // Clear removes every marker and shape on the map, including what DrawAreas added, and
            // the index is rebuilt so only the new markers resolve.
            googleMap?.Clear();

            customPinIndex = new Dictionary<string, int>();
            // With no native map yet or no pins, this leaves an empty index and draws nothing.
            if (googleMap != null && customMap.CustomPins.Count > 0)
            {
                // i counts pins in enumeration order, which must match CustomPins indexing for
                // GetCustomPin to return the right pin.
                int i = 0;
                foreach (var customPin in customMap.CustomPins)
                {
                    var markerOptions = new MarkerOptions();
                    markerOptions.SetPosition(new LatLng(customPin.Pin.Position.Latitude, customPin.Pin.Position.Longitude));
                    markerOptions.SetTitle("placeholder"); //NB - title must be != null to reduce exceptions
                    markerOptions.SetSnippet(customPin.Pin.Address);

                    var imageResId = 0;
                    if (customPin.PinType == CustomPinType.Depot)
                        imageResId = Resource.Drawable.marker_c3;
                    else if (customPin.PinType == CustomPinType.Online)
                        imageResId = Resource.Drawable.marker_c0;
                    else if (customPin.PinType == CustomPinType.Stale)
                        imageResId = Resource.Drawable.marker_c2;
                    else if (customPin.PinType == CustomPinType.Standing)
                        imageResId = Resource.Drawable.marker_c1;

                    using (var image = BitmapFactory.DecodeResource(Context.Resources, imageResId))
                    {
                        using (var bmDescriptor = BitmapDescriptorFactory.FromBitmap(image))
                        {
                            markerOptions.SetIcon(bmDescriptor);
                        }
                    }

                    // Centering the icon on the position keeps a rotated icon pivoting on the
                    // vehicle's location; the info window opens from the same point.
                    markerOptions.Anchor(0.5f, 0.5f);
                    markerOptions.InfoWindowAnchor(0.5f, 0.5f);
                    // Depot and Standing icons stay upright facing the screen, while Online and
                    // Stale icons lie flat on the map so their heading stays tied to the map as it
                    // turns and tilts.
                    markerOptions.Flat((customPin.PinType == CustomPinType.Depot || customPin.PinType == CustomPinType.Standing) ? false : true);
                    var marker = googleMap.AddMarker(markerOptions);
                    marker.Alpha = 0.5f;
                    // Rotation is the vehicle heading in degrees clockwise.
                    marker.Rotation = customPin.VehiclePosition.Heading;
                    // Marker ids are unique on a map, so Add meets no duplicate key within one
                    // draw.
                    customPinIndex.Add(marker.Id, i++);

                    // With exactly one pin, its info window opens at once without a tap.
                    if (customMap.CustomPins.Count == 1)
                    {
                        marker.ShowInfoWindow();
                    }
                }
            }
        }

        void DrawAreas()
        {
            // Only the shapes from the last call are removed, so pins and other markers stay.
            foreach (var p in nativeAreas)
            {
                p.Remove();
            }

            nativeAreas.Clear();

            foreach (var m in nativeAreaNames)
            {
                m.Remove();
            }

            nativeAreaNames.Clear();

            foreach (var area in customMap.Areas)
            {
                var polygonOptions = new PolygonOptions();
                // Fill keeps a fifth of the area colour's alpha and the stroke 90 percent: an
                // opaque colour gives fill alpha 0.2 and stroke alpha 0.9.
                polygonOptions.InvokeFillColor(area.Colour.MultiplyAlpha(0.2).ToAndroid());
                polygonOptions.InvokeStrokeColor(area.Colour.MultiplyAlpha(0.9).ToAndroid());
                polygonOptions.InvokeStrokeWidth(1);

                foreach (var pt in area.Points)
                {
                    // Points store longitude in X and latitude in Y, hence the swap.
                    polygonOptions.Add(new LatLng(pt.Y, pt.X));
                }
                // Requires the native map, so this must run after OnMapReady has set googleMap.
                nativeAreas.Add(googleMap.AddPolygon(polygonOptions));

                // Named areas outside category 10 get a text label; unnamed ones get none.
                if (area.CategoryID != 10 && !string.IsNullOrEmpty(area.Name))
                {
                    //show area name if not the depot
                    var nameOptions = new MarkerOptions();

                    // The label is drawn at text size 20 in black with a white glow; the measured
                    // size outputs are not needed here.
                    BitmapDescriptor txtIcon = BitmapDescriptorFactory.FromBitmap(TextAsBitmap(area.Name, 20, Android.Graphics.Color.Black , out _, out _));
                    nameOptions.SetIcon(txtIcon);
                    nameOptions.SetPosition(GetCentroid(area));
                    nativeAreaNames.Add(googleMap.AddMarker(nameOptions));
                }
            }
        }

        /// <summary>
        /// Returns the center of the points' bounding box, not their area centroid: points x 0,y 0
        /// and x 4,y 2 give latitude 1, longitude 2. The area needs at least one point, since
        /// building empty bounds fails.
        /// </summary>
        private LatLng GetCentroid(Area area)
        {
            var builder = new LatLngBounds.Builder();

            for (int i = 0; i < area.Points.Count; i++)
            {
                Xamarin.Forms.Point pt = area.Points[i];
                builder.Include(new LatLng(pt.Y, pt.X));
            }
            LatLngBounds bounds = builder.Build();
            return bounds.Center;
        }

        /// <summary>
        /// Renders text into a bitmap sized to its font metrics, plus 10 pixels of extra width;
        /// width and height report that size.
        /// </summary>
        public Bitmap TextAsBitmap(string text, float textSize, Android.Graphics.Color textColor, out int width, out int height)
        {
            Paint paint = new Paint();
            paint.TextSize = textSize;
            paint.Color = textColor;
            paint.StrokeWidth = 5;
            paint.SetShadowLayer(5f, 0f, 0f, Android.Graphics.Color.White);  //new text outline
            paint.TextAlign = Paint.Align.Left;
            // Example: text measuring 40.3 px gives (int)40.8 = 40, plus 10 = 50 wide; ascent
            // -18.6 gives baseline 19, and descent 4.9 gives height (int)24.4 = 24.
            width = (int)(paint.MeasureText(text) + 0.5f) + 10;
            float baseline = (int)(-paint.Ascent() + 0.5f);
            height = (int)(baseline + paint.Descent() + 0.5f);
            Bitmap image = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
            Canvas canvas = new Canvas(image);
            // Text starts at x 0 on the baseline, so the descenders fill the rest of the height.
            canvas.DrawText(text, 0, baseline, paint);

            var bitmapDrawable = new Android.Graphics.Drawables.BitmapDrawable(Context.Resources, image);
            bitmapDrawable.SetBounds(0, 0, width + 5, height + 5);
            var bitmap = bitmapDrawable.Bitmap;
            // Returns a mutable ARGB_8888 copy of the drawn bitmap; the drawable bounds set above
            // do not change its pixel size.
            return bitmap.Copy(Bitmap.Config.Argb8888, true);
        }

        /// <summary>
        /// Returns null when the marker was not added by the last DrawPins, or when its stored
        /// index no longer fits CustomPins, for example after pins were removed before a redraw.
        /// </summary>
        private PositionPin GetCustomPin(Marker marker)
        {
            if (!customPinIndex.ContainsKey(marker.Id))
                return null;

            var index = customPinIndex[marker.Id];
            if (index < 0 || index >= customMap.CustomPins.Count)
                return null;

            return customMap.CustomPins[index];
        }

        #region IInfoWindowAdapter implementation

        /// <summary>
        /// Null keeps the default window frame, so the map asks GetInfoContents for the inner view.
        /// </summary>
        public Android.Views.View GetInfoWindow(Marker marker)
        {
            return null;
        }

        /// <summary>
        /// Fills the infoWindowContent layout from the marker's pin; it returns null for markers
        /// without a pin, such as area labels, which then get the default contents.
        /// </summary>
        public Android.Views.View GetInfoContents(Marker marker)
        {
            Android.Views.View view = null;

            var inflater = Android.App.Application.Context.GetSystemService(Android.App.Application.LayoutInflaterService) as Android.Views.LayoutInflater;
            var customPin = GetCustomPin(marker);
            if (inflater != null && customPin != null)
            {
                view = inflater.Inflate(Resource.Layout.infoWindowContent, null);

                var infoTitle = view.FindViewById<TextView>(Resource.Id.txtInfoTitle);
                var infoTitle2 = view.FindViewById<TextView>(Resource.Id.txtInfoTitle2);
                var infoDate = view.FindViewById<TextView>(Resource.Id.txtInfoDate);
                var infoAddr = view.FindViewById<TextView>(Resource.Id.txtInfoAddress);
                var infoSpeedLimit = view.FindViewById<TextView>(Resource.Id.txtInfoSpeedLimit);

                infoTitle.Text = customPin.VehiclePosition.RegistrationFleetNum;
                // The second title line is collapsed when there are no exceptions, so no blank row
                // remains.
                if (string.IsNullOrEmpty(customPin.Exceptions))
                    infoTitle2.Visibility = Android.Views.ViewStates.Gone;
                else
                    infoTitle2.Text = customPin.Exceptions;

                infoDate.Text = customPin.VehiclePosition.DateTimeString;
                infoAddr.Text = customPin.VehiclePosition.Address;
                // Shows the localized label, the max speed and the unit, for example label: 80
                // km/h.
                infoSpeedLimit.Text = AppResources.MaxSpeed + ": " + Convert.ToString(customPin.VehiclePosition.MaxSpeed) + " km/h";
            }

            return view;
        }

        #endregion
    }

    /// <summary>
    /// Generates tile URLs from the specified UrlTemplate (slippy maps style template with {x}, {y} and {z} tokens)
    /// </summary>
    public class CustomTileProvider : UrlTileProvider
    {
        string urlTemplate;

        public CustomTileProvider(int width, int height, string urlTemplate) : base(width, height)
        {
            this.urlTemplate = urlTemplate;
        }

        /// <summary>
        /// Each token is replaced by its number: template {z}/{x}/{y} with x 3, y 5, z 4 gives
        /// 4/3/5; tokens missing from the template are simply skipped.
        /// </summary>
        public override URL GetTileUrl(int x, int y, int z)
        {
            string tileUrl = urlTemplate
                .Replace("{z}", z.ToString())
                .Replace("{x}", x.ToString())
                .Replace("{y}", y.ToString());
            // The filled template must form a complete URL, or the URL constructor throws.
            return new URL(tileUrl);
        }
    }
}
