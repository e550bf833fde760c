/*
 * Backs the map screen: it holds the waypoint-creation inputs and an auto-refresh countdown, and
 * turns each bound button tap into a plain event that the page subscribes to. The countdown lives
 * here, but something outside must call UpdateAutoRefreshTimerCounter on each tick and
 * ResetAutoRefreshTimerCounter when it wants to start over. Turning AutoRefresh on also resets it.
 * Display texts come from AppResources each time they are read.
 */
using System;
using Xamarin.Forms;
using System.ComponentModel;
using System.Windows.Input;
using LanneTo.Resx;

namespace LanneTo.Models.ViewModels
{
    public class MapViewModel : INotifyPropertyChanged 
    {
        #region Properties

        bool showCreateWaypoint = true;
        public bool ShowCreateWaypoint { get { return showCreateWaypoint; } set { showCreateWaypoint = value; OnPropertyChanged("ShowCreateWaypoint"); } }

        double waypointWidth = 500;
        public double WaypointWidth { get { return waypointWidth; } set { waypointWidth = value; OnPropertyChanged("WaypointWidth"); } }

        string waypointName;
        public string WaypointName { get { return waypointName; } set { waypointName = value; OnPropertyChanged("WaypointName");  } }

        int autoRefreshTimerCounter = 30;
        /// <summary>
        /// The setter is private, so the counter only changes through the reset and update methods,
        /// and each change notifies bound views.
        /// </summary>
        public int AutoRefreshTimerCounter { get { return autoRefreshTimerCounter; } private set { autoRefreshTimerCounter = value; OnPropertyChanged("AutoRefreshTimerCounter"); } }

        bool autoRefresh;
        public bool AutoRefresh
        {
            get { return autoRefresh; }
            // Enabling restarts the countdown at 30. Either change raises AutoRefreshText, so the
            // toggle label switches between the enable and disable texts.
            set { autoRefresh = value; if (autoRefresh) { ResetAutoRefreshTimerCounter(); } OnPropertyChanged("AutoRefreshText"); OnPropertyChanged("AutoRefresh"); }
        }
        #endregion

        #region Display Properties
        
        /// <summary>
        /// Read from AppResources on every get. Of the display texts, only AutoRefreshText is ever
        /// raised again, so bindings read the others just once.
        /// </summary>
        public string RefreshText
        {
            get
            {
                return AppResources.Refresh;
            }
        }

        public string AutoRefreshText
        {
            get
            {
                return AutoRefresh ? AppResources.DisableAutoRefresh : AppResources.EnableAutoRefresh;
            }
        }

        public string MenuText
        {
            get
            {
                return AppResources.Menu;
            }
        }

        public string CreateWaypointText
        {
            get
            {
                return AppResources.CreateWaypoint;
            }
        }
        public string WaypointNameText
        {
            get
            {
                return AppResources.WaypointName;
            }
        }
        public string WaypointWidthText
        {
            get
            {
                return AppResources.WaypointWidth;
            }
        }
        public string CancelText
        {
            get
            {
                return AppResources.Cancel;
            }
        }
        public string SaveText
        {
            get
            {
                return AppResources.Save;
            }
        }
        #endregion

        #region Commands

        public ICommand RefreshCommand { get; set; }
        public ICommand MenuCommand { get; set; }
        public ICommand CancelWaypointCommand { get; set; }
        public ICommand SaveWaypointCommand { get; set; }

        #endregion

        #region Events
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<EventArgs> OnRefresh;
        public event EventHandler<EventArgs> OnMenu;
        public event EventHandler<EventArgs> OnCancelWaypoint;
        public event EventHandler<EventArgs> OnSaveWaypoint;
        #endregion
        public MapViewModel()
        {
            // Each command only raises its event. With no subscriber a tap does nothing, and the
            // always-true check keeps every button enabled.
            RefreshCommand = new Command(() => OnRefresh?.Invoke(this, new EventArgs()), () => true);
            MenuCommand = new Command(() => OnMenu?.Invoke(this, new EventArgs()), () => true);
            CancelWaypointCommand = new Command(() => OnCancelWaypoint?.Invoke(this, new EventArgs()), () => true);
            SaveWaypointCommand = new Command(() => OnSaveWaypoint?.Invoke(this, new EventArgs()), () => true); 
        }

        /// <summary>
        /// This is the shared raiser for all notifying setters here. The names are literal strings
        /// and must match the property names exactly.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public void ResetAutoRefreshTimerCounter()
        {
            // Uses the same starting value as the field initialiser, 30.
            AutoRefreshTimerCounter = 30;
        }

        public void UpdateAutoRefreshTimerCounter()
        {
            // Decrements by one per call with no lower bound here: from 30, thirty calls reach 0
            // and a thirty-first gives -1, so the caller decides when to reset or refresh.
            AutoRefreshTimerCounter--;
        }
    }
}
