// Stand-ins for Plugin.MediaManager (MediaManager) and Xamarin.Forms.Maps, with the members the
// app calls. The media manager holds an empty queue: Play has nothing to play and Stop has
// nothing to end. The map is a plain Xamarin.Forms view that a platform renderer draws.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace MediaManager
{
    public interface IMediaManager
    {
        Task Play();
        Task Stop();
    }

    public static class CrossMediaManager
    {
        public static IMediaManager Current { get; } = new QueueMediaManager();

        class QueueMediaManager : IMediaManager
        {
            /// <summary>
            /// Plays the queue; with nothing queued there is nothing to start.
            /// </summary>
            public Task Play() => Task.CompletedTask;

            public Task Stop() => Task.CompletedTask;
        }
    }
}

namespace Xamarin.Forms.Maps
{
    public enum MapType { Street, Satellite, Hybrid }

    public struct Position
    {
        public double Latitude { get; }
        public double Longitude { get; }
        public Position(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
    }

    /// <summary>
    /// A region given by its centre and its height and width in degrees.
    /// </summary>
    public class MapSpan
    {
        public Position Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }

        public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = Math.Min(Math.Max(latitudeDegrees, 8e-6), 90);
            LongitudeDegrees = Math.Min(Math.Max(longitudeDegrees, 8e-6), 180);
        }

        /// <summary>
        /// Moves the centre inside north..south and shrinks the height so the region stays there.
        /// </summary>
        public MapSpan ClampLatitude(double north, double south)
        {
            var centerLatitude = Math.Max(Math.Min(Center.Latitude, north), south);
            var latitudeDegrees = Math.Min(LatitudeDegrees, 2 * Math.Min(north - centerLatitude, centerLatitude - south));
            return new MapSpan(new Position(centerLatitude, Center.Longitude), latitudeDegrees, LongitudeDegrees);
        }
    }

    public class Pin
    {
        public Position Position { get; set; }
        public string Label { get; set; }
        public string Address { get; set; }
    }

    public class Map : View
    {
        public static readonly BindableProperty MapTypeProperty = BindableProperty.Create(nameof(MapType), typeof(MapType), typeof(Map), MapType.Street);

        public MapType MapType { get => (MapType)GetValue(MapTypeProperty); set => SetValue(MapTypeProperty, value); }
    }
}
