/*
 * Shows a Google Maps Street View panorama for a StreetViewPage. When attached, the renderer reads
 * the page's latitude, longitude and heading, inflates a layout that holds a panorama view, and
 * requests the panorama asynchronously. Once the panorama is ready, gestures are enabled and it
 * moves to the position. The change callback tells the page when no panorama exists there, and on
 * the first location found it turns the camera to the page's heading. OnLayout sizes the inflated
 * view to the renderer's bounds.
 */
using Xamarin.Forms.Platform.Android;
using Android.Content;
using Android.Gms.Maps;
using LanneTo.Droid;
using Xamarin.Forms;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android;
using Android.OS;
using LanneTo;
using Android.Views;
[assembly: ExportRenderer(typeof(StreetViewPage), typeof(StreetViewPageRenderer))]
namespace LanneTo.Droid
{
    public class StreetViewPageRenderer : PageRenderer, IOnStreetViewPanoramaReadyCallback, StreetViewPanorama.IOnStreetViewPanoramaChangeListener
    {
        Android.Views.View view;
        StreetViewPanoramaView streetViewPanoramaView;
        StreetViewPanorama streetPanorama;
        LatLng latlng;
        int heading;
        StreetViewPage formsPage;
        /// <summary>
        /// Makes the heading animation happen only once, so later moves by the user leave the
        /// camera alone.
        /// </summary>
        bool initial = true;
        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);
            // Setup runs only on the first attach to a page; a change of page or a detach returns
            // at once.
            if (e.OldElement != null || Element == null)
            {
                return;
            }
            formsPage = Element as StreetViewPage;
            heading = formsPage.Heading;
            latlng = new LatLng(formsPage.Latitude, formsPage.Longitude);
            var activity = Context as Android.App.Activity;
            view = activity.LayoutInflater.Inflate(Resource.Layout.StreetViewLayout, this, false);
            streetViewPanoramaView = view.FindViewById<StreetViewPanoramaView>(Resource.Id.street_view_panorama);
            // The panorama view must receive OnCreate before it is used; an empty bundle means
            // there is no saved state to restore.
            streetViewPanoramaView.OnCreate(new Bundle());
            streetViewPanoramaView.GetStreetViewPanoramaAsync(this);
            AddView(view);
        }

        public void OnStreetViewPanoramaReady(StreetViewPanorama panorama)
        {
            // The listener is registered before SetPosition so that the change caused by the
            // position reaches this renderer.
            panorama.SetOnStreetViewPanoramaChangeListener(this);
            streetPanorama = panorama;
            streetPanorama.UserNavigationEnabled = true;
            streetPanorama.StreetNamesEnabled = true;
            streetPanorama.PanningGesturesEnabled = true;
            streetPanorama.ZoomGesturesEnabled = true;
            streetPanorama.SetPosition(latlng);

        }

        public override void OnWindowFocusChanged(bool hasFocus)
        {
        }

        public void OnStreetViewPanoramaChange(StreetViewPanoramaLocation location)
        {
            // A null location means no panorama was found near the requested point.
            if (location == null)
            {
                formsPage.FireOnStreetViewNotAvailable();
            }
            else
            {
                if (initial)
                {
                    long duration = 500;

                    // Keeps the current zoom and tilt and changes only the bearing, over a 500 ms
                    // animation.
                    StreetViewPanoramaCamera camera = new StreetViewPanoramaCamera.Builder()
                         .Zoom(streetPanorama.PanoramaCamera.Zoom)
                         .Bearing(heading)
                         .Tilt(streetPanorama.PanoramaCamera.Tilt)
                         .Build();

                    streetPanorama.AnimateTo(camera, duration);
                    initial = false;
                }
            }

        }





        /// <summary>
        /// When the page goes, the panorama stops telling this renderer of changes and its view is
        /// destroyed, so neither keeps the other alive.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                streetPanorama?.SetOnStreetViewPanoramaChangeListener(null);
                streetViewPanoramaView?.OnDestroy();
            }
            base.Dispose(disposing);
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);

            // Child coordinates are relative to this renderer, so the view fills it from 0,0; for
            // example, bounds of 0,100,1080,2000 give a view 1080 wide and 1900 high.
            var widthSpec = MeasureSpec.MakeMeasureSpec(r - l, MeasureSpecMode.Exactly);
            var heightSpec = MeasureSpec.MakeMeasureSpec(b - t, MeasureSpecMode.Exactly);

            view.Measure(widthSpec, heightSpec);
            view.Layout(0, 0, r - l, b - t);
        }
    }
}
