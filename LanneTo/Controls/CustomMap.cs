using System;
using System.Collections.Generic;
using LanneTo.Models;
using LanneTo.Models.ViewModels;
using Xamarin.Forms.Maps;

namespace LanneTo.Controls
{
    public enum CustomPinType
    {
        Depot, Online, Stale, Standing
    }

    /// <summary>
    /// A map pin for one reported vehicle position.
    /// </summary>
    public class PositionPin
    {
        public Pin Pin { get; set; }
        public CustomPinType PinType { get; set; }
        public VehiclePositionViewModel VehiclePosition { get; set; }
        public VehicleViewModel Vehicle { get; set; }
        /// <summary>
        /// Names of the exceptions at this position, empty when there are none.
        /// </summary>
        public string Exceptions { get; set; }
    }

    public class MoveToRegionEventArgs : EventArgs
    {
        public MapSpan MapSpan { get; }
        public MoveToRegionEventArgs(MapSpan mapSpan) { MapSpan = mapSpan; }
    }

    /// <summary>
    /// A map that holds vehicle position pins and areas; the platform renderer draws them when
    /// the Draw methods raise their events, and reports the visible region and popup taps back.
    /// </summary>
    public class CustomMap : Map
    {
        public List<PositionPin> CustomPins { get; set; } = new List<PositionPin>();
        public List<Area> Areas { get; set; } = new List<Area>();

        /// <summary>
        /// Set by the renderer after each camera move.
        /// </summary>
        public MapSpan VisibleRegion { get; set; }

        /// <summary>
        /// True once the platform map has loaded and can draw.
        /// </summary>
        public bool IsReady { get; private set; }

        public event EventHandler<EventArgs> OnDrawPins;
        public event EventHandler<EventArgs> OnDrawAreas;
        public event EventHandler<MoveToRegionEventArgs> OnMoveToRegion;
        public event EventHandler<EventArgs> OnMapTypeChanged;
        public event EventHandler<EventArgs> OnMapReady;
        public event EventHandler<ShowPopupMenuArgs> OnShowPopupMenu;

        public void DrawPins() => OnDrawPins?.Invoke(this, EventArgs.Empty);

        public void DrawAreas() => OnDrawAreas?.Invoke(this, EventArgs.Empty);

        public void MoveToRegion(MapSpan mapSpan) => OnMoveToRegion?.Invoke(this, new MoveToRegionEventArgs(mapSpan));

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == MapTypeProperty.PropertyName)
                OnMapTypeChanged?.Invoke(this, EventArgs.Empty);
        }

        public void FireOnMapReady()
        {
            IsReady = true;
            OnMapReady?.Invoke(this, EventArgs.Empty);
        }

        public void FireShowPopupMenu(VehicleViewModel vehicle, DateTime dateTime, double latitude, double longitude, int heading)
        {
            OnShowPopupMenu?.Invoke(this, new ShowPopupMenuArgs(vehicle, dateTime, latitude, longitude, heading));
        }
    }
}
