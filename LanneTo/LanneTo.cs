/*
 * Supplies XAML translation lookups and a controller that turns events from the vehicle page, the
 * map page and the pages it creates into moves on one navigation stack. TranslateExtension turns a
 * resource key into localized text and falls back to the key itself. MainController takes its
 * stack from the map page's Navigation, pushes detail pages without animation and closes the
 * master menu. When the stack pops back to its root, the menu reopens unless showMenuAfterPopped
 * was cleared first. Notifications, whether passed in or saved in Settings, are routed by their
 * type codes to trip scores, weekly scores, group communicators or the map.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;
using System.Reflection;
using System.Resources;
using System.Globalization;
using System.Diagnostics;
using Acr.UserDialogs;
using System.Windows.Input;
using System.Linq;
using LanneTo.Models;
using LanneTo.Resx;
using LanneTo.Pages;
using LanneTo.Models.ViewModels;
using LanneTo.Helper;
using LanneTo.Helpers;
using Microsoft.AppCenter.Crashes;
using MediaManager;

namespace LanneTo
{
    /// <summary>
    /// Preserve Attribute used by the Linker on iOS to keep Properties from being removed in the ipa file
    /// Add this Attribute to any class that needs to be preserved
    /// </summary>
    public class PreserveAttribute : System.Attribute
    {
        /// <summary>
        /// Public fields can be set as named arguments where the attribute is applied, for example
        /// [Preserve(AllMembers = true)].
        /// </summary>
        public Boolean AllMembers;
        public Boolean Conditional;
    }

    /// <summary>
    /// Text is the content property, so a key written as the element's content in XAML is assigned
    /// to Text just as the attribute form would be.
    /// </summary>
    [ContentProperty("Text")]
    public class TranslateExtension : IMarkupExtension
    {
        /// <summary>
        /// Read once in the constructor, so each instance keeps the culture that was current when
        /// XAML created it. A null culture makes ResourceManager fall back to the thread's current
        /// UI culture.
        /// </summary>
        readonly CultureInfo ci;
        const string ResourceId = "LanneTo.Resx.AppResources";

        /// <summary>
        /// Created only on iOS and Android; on any other platform it stays null and ProvideValue
        /// returns the key unchanged.
        /// </summary>
        readonly System.Resources.ResourceManager resmgr;

        public TranslateExtension()
        {
            // Both fields stay unassigned outside these two platforms, and ProvideValue relies on
            // the null-conditional call to cope with that.
            if (Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.Android)
            {
                ci = AppResources.Culture;
                resmgr = new ResourceManager(ResourceId, typeof(TranslateExtension).GetTypeInfo().Assembly);
            }
        }

        public string Text { get; set; }


        /// <summary>
        /// Returns "" for a null key. Otherwise it returns the translation, or the key itself when
        /// the lookup yields null, empty or throws. For example, a key with no matching resource
        /// comes back unchanged and shows as visible text rather than a blank.
        /// </summary>
        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Text == null)
                return "";

            string translation = null;

            try
            {
                // The ?? covers both a null resource manager and a missing resource; the empty
                // check below covers a resource whose value is empty.
                translation = resmgr?.GetString(Text, ci) ?? Text;

                if (string.IsNullOrEmpty(translation))
                {
                    translation = Text;
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine("ERROR:" + e.Message);
            }

            // translation is still null only when GetString threw, so a failed lookup also shows
            // the key.
            return translation ?? Text;
        }
    }

    /// <summary>
    /// Connects the vehicle and map pages to the navigation stack and the master menu. It keeps one
    /// flag that decides whether the menu slides back in after a pop to the root page.
    /// </summary>
    public class MainController
    {
        VehiclePage vehiclePage;
        MapPage mapPage;
        CommunicatorPage communicatorPage;

        public VehiclePage VehiclePage { get { return vehiclePage; } }
        public MapPage MapPage { get { return mapPage; } }

        public CommunicatorPage CommunicatorPage { get { return communicatorPage; } }

        public MasterPage MasterPage { get; set; }

        INavigation Navigation;
        private NavigationPage navigationPage;
        ICommand languageChangeCommand;
        /// <summary>
        /// Cleared just before a page is opened over the map, so that returning to the root leaves
        /// the map visible. ShowMenuAfterPagePopped sets it back to true on the next pop.
        /// </summary>
        bool showMenuAfterPopped = true;

        /// <summary>
        /// All wiring happens in SetupController, so the master page's Detail and both pages must
        /// be ready before construction.
        /// </summary>
        public MainController(MasterPage masterPage, VehiclePage vehiclePage, MapPage mapPage)
        {
            this.MasterPage = masterPage;

            this.vehiclePage = vehiclePage;
            this.mapPage = mapPage;

            languageChangeCommand = new Command(() =>
            {
                this.vehiclePage.Init();
                this.mapPage.ResetBinding();
            });

            SetupController();
        }

        void SetupController()
        {
            // Every push and pop in this class uses the map page's Navigation, so the map page is
            // taken to be the root of the stack.
            Navigation = mapPage.Navigation;

            // Expects MasterPage.Detail to be a NavigationPage. Its pop events drive the decision
            // to reopen the menu.
            navigationPage = MasterPage.Detail as NavigationPage;
            navigationPage.PoppedToRoot += NavigationPage_PoppedToRoot;
            navigationPage.Popped += NavigationPage_Popped;
            MasterPage.IsPresentedChanged += MasterPage_IsPresentedChanged;

            if (Device.RuntimePlatform == Device.iOS)
                MasterPage.IsGestureEnabled = false;

            // Notifications are enabled for the current user's name, so User.Current must already
            // be set when the controller is built.
            DependencyService.Get<ISellaliaNotify>()?.EnableNotification(User.Current.UserName);

            this.vehiclePage.OnLocateVehicles += VehiclePage_OnLocateVehicles;
            this.vehiclePage.OnShowTripOnMap += VehiclePage_OnShowTripOnMap;
            this.vehiclePage.OnShowAlertOnMap += OnShowAlertOnMap;
            this.vehiclePage.OnShowTripScore += VehiclePage_OnShowTripScore;
            this.vehiclePage.OnShowVehicleMore += VehiclePage_OnShowVehicleMore;
            this.vehiclePage.OnArmVehicle += VehiclePage_OnArmVehicle;
            this.vehiclePage.OnShowSettings += VehiclePage_OnShowSettings;
            this.vehiclePage.OnShowVehicleCameras += VehiclePage_OnShowVehicleCameras;
            this.vehiclePage.OnSetBusinessPrivate += VehiclePage_OnSetBusinessPrivate;
            this.vehiclePage.OnHelp += OnHelp;
            this.vehiclePage.OnShowAudio += OnShowAudio;

            this.mapPage.OnShowPopupMenu += MapPage_OnShowPopupMenu;

        }

        private void VehiclePage_OnShowVehicleCameras(object sender, EventArgs e)
        {
            // The sender must be a VehicleMenuViewModel; the event arguments carry nothing here.
            var vehicle = (sender as VehicleMenuViewModel).Vehicle;
            var page = new CameraPage(vehicle);
            NavigatePushAsync(page);
        }

        void VehiclePage_OnShowVehicleMore(object sender, EventArgs e)
        {
            var vehicle = (sender as VehicleMenuViewModel).Vehicle;
            var page = new VehicleMorePage(vehicle);
            // The more page raises its own events with a VehicleViewModel as sender, and these
            // handlers turn them into further pushes.
            page.OnShowVehicleAlerts += VehicleMorePage_OnShowVehicleAlerts;
            page.OnShowVehicleInfo += VehicleMorePage_OnShowVehicleInfo;
            page.OnShowVehicleSettings += VehicleMorePage_OnShowVehicleSettings;
            NavigatePushAsync(page);
        }

        void VehicleMorePage_OnShowVehicleInfo(object sender, EventArgs e)
        {
            var vehicle = sender as VehicleViewModel;
            var page = new VehicleInfoPage(vehicle);
            NavigatePushAsync(page);
        }

        void VehicleMorePage_OnShowVehicleSettings(object sender, EventArgs e)
        {
            var vehicle = sender as VehicleViewModel;
            var page = new VehicleSettingsPage(vehicle);
            // Closing the settings page returns to the root, so the more page beneath it is closed
            // as well.
            page.OnClose += async (object sender2, EventArgs e2) =>
            {
                await NavigationPopToRootAsync().ConfigureAwait(true);
            };
            NavigatePushAsync(page);
        }

        void VehicleMorePage_OnShowVehicleAlerts(object sender, EventArgs e)
        {
            var vehicle = sender as VehicleViewModel;
            var page = new VehicleAlertsPage(vehicle);
            page.OnShowAlertOnMap += OnShowAlertOnMap;
            NavigatePushAsync(page);
        }

        /// <summary>
        /// While any page sits above the root, an attempt to open the menu is undone straight away.
        /// The menu shows only over the root page.
        /// </summary>
        void MasterPage_IsPresentedChanged(object sender, EventArgs e)
        {
            if (MasterPage.IsPresented)
            {
                if (Navigation.NavigationStack.Count > 1)
                    SetIsPresented(false);
            }
        }

        void NavigationPage_Popped(object sender, NavigationEventArgs e)
        {
            ShowMenuAfterPagePopped();
        }

        void NavigationPage_PoppedToRoot(object sender, NavigationEventArgs e)
        {
            ShowMenuAfterPagePopped();
        }

        /// <summary>
        /// At the root with the flag set, the menu opens. When the flag is clear it is reset and
        /// the menu stays shut, so a suppression lasts for exactly one pop. When the stack is still
        /// deeper than the root and the flag is set, nothing changes.
        /// </summary>
        void ShowMenuAfterPagePopped()
        {
            if (Navigation.NavigationStack.Count <= 1 && showMenuAfterPopped)
            {
                SetIsPresented(true);
            }
            else
            {
                if (!showMenuAfterPopped)
                    showMenuAfterPopped = true;
            }
        }

        void VehiclePage_OnSetBusinessPrivate(object sender, TripEventArgs e)
        {
            var businessPrivatePage = new BusinessPrivatePage(e.TripViewModel);
            businessPrivatePage.OnClose += async (object s2, EventArgs e2) =>
            {
                await NavigationPopToRootAsync().ConfigureAwait(true);
            };
            NavigatePushAsync(businessPrivatePage);
        }

        /// <summary>
        /// Street View is always offered; Cameras and Create Waypoint are added only when the
        /// vehicle has cameras or the user may create waypoints. Cancel is held apart from Options,
        /// so a count of one means Street View alone, which then opens at once with no sheet.
        /// </summary>
        void MapPage_OnShowPopupMenu(object sender, ShowPopupMenuArgs e)
        {
            ActionSheetConfig config = new ActionSheetConfig();
            config.SetCancel("Cancel", null, null);
            config.Add(AppResources.StreetView, () => ShowStreetView(e.Latitude, e.Longitude, e.Heading), null);
            if (e.Vehicle?.HasCameras ?? false)
            {
                config.Add(AppResources.Cameras, () => ShowPositionCameras(e.Vehicle, e.DateTime), null);
            }

            if (User.Current.CanCreateWaypoint)
            {
                config.Add(AppResources.CreateWaypoint, mapPage.ShowCreateWaypoint, null);
            }

            if (config.Options.Count == 1)
            {
                config.Options.First().Action.Invoke();
            }
            else
            {
                UserDialogs.Instance.ActionSheet(config);
            }
        }

        void ShowStreetView(double latitude, double longitude, int heading)
        {
            var page = new StreetViewPage(latitude, longitude, heading);
            page.OnStreetViewNotAvailable += StreetViewPage_OnStreetViewNotAvailable;
            // Cleared before the push so that closing Street View returns to the map and not to
            // the menu.
            showMenuAfterPopped = false;
            NavigatePushAsync(page);
        }

        void ShowPositionCameras(VehicleViewModel vehicle, DateTime dateTime)
        {
            CameraPage page = new CameraPage(vehicle, dateTime);
            showMenuAfterPopped = false;
            NavigatePushAsync(page);
        }

        /// <summary>
        /// When the position has no Street View imagery, the user is told and the stack goes back
        /// to the root.
        /// </summary>
        async void StreetViewPage_OnStreetViewNotAvailable(object sender, EventArgs e)
        {
            await MasterPage.DisplayAlert("Error", "Street View is not available here", AppResources.OK);
            await NavigationPopToRootAsync();
        }

        /// <summary>
        /// Codes 0 and 2 open the score for the previous week. Any combination other than 0 and 1
        /// puts the alert on the map and returns to it with the menu closed. Codes 0 and 1 do
        /// nothing.
        /// </summary>
        private async void OnShowAlertOnMap(object sender, ShowAlertOnMapEventArgs e)
        {
            if (e.Alert.ExceptionType == 0 && e.Alert.NotifType == 2)
            {
                ShowWeeklyBehaviour(e.Alert.ProductID, e.Alert.VehicleID, (DateTime)e.Alert.DateTime);
            }
            else if (e.Alert.ExceptionType != 0 || e.Alert.NotifType != 1)
            {
                await mapPage.ShowAlertOnMap(e.Alert).ConfigureAwait(true);
                // Set only after the map has drawn the alert and before the pop, so the pop to the
                // root does not reopen the menu over it.
                showMenuAfterPopped = false;
                await NavigationPopToRootAsync();
                ShowMap();
            }
        }

        private async void OnShowAudio(object sender, ShowAudioEventArgs e)
        {
            // Opens the communicator for the given comms with 0L as its second argument.
            var page = new CommunicatorPage(e.Comms, 0L);
            NavigatePushAsync(page);
        }

        void VehiclePage_OnShowSettings(object sender, EventArgs e)
        {
            // Saves the product list in use (0 when there is none), so the vehicle menu is rebuilt
            // only if the user changed it while on the settings page.
            var currentProdLstID = User.Current?.Product?.ProdLstID ?? 0;

            var settingsPage = new SettingsPage();

            // Does nothing if the top page is already a SettingsPage, so repeated taps do not
            // stack a second copy.
            if (Navigation.NavigationStack[Navigation.NavigationStack.Count - 1].GetType() != settingsPage.GetType())
            {
                // Runs each time the settings page disappears and compares the product list with
                // the saved value.
                settingsPage.Disappearing += (object sender2, EventArgs e2) =>
                {
                    if (currentProdLstID != (User.Current?.Product?.ProdLstID ?? 0))
                    {
                        vehiclePage.RefreshMenu();
                    }
                };
                NavigatePushAsync(settingsPage);
            }
        }

        void OnHelp(object sender, EventArgs e)
        {
            var helpPage = new HelpPage();
            NavigatePushAsync(helpPage);
        }

        async void VehiclePage_OnArmVehicle(object sender, EventArgs e)
        {
            VehicleMenuViewModel vehicleViewModel = sender as VehicleMenuViewModel;
            // The action chosen is the reverse of the current state: an armed vehicle is offered
            // Disarm, and an unarmed one is offered Arm.
            bool arm = !vehicleViewModel.Armed;
            string action = arm ? AppResources.Arm : AppResources.Disarm;
            bool ok = await MasterPage.DisplayAlert(AppResources.Confirm, action + " " + AppResources.Vehicle + "?", action, AppResources.Cancel);
            if (ok)
            {
                // The loading text is the localized action word with "ing Vehicle" added.
                ShowLoading(action + "ing Vehicle");
                await ApiHelper.Current.ArmVehicleAsync(vehicleViewModel.Vehicle.VehicleID, arm);
                // The local state changes only after the API call has finished.
                vehicleViewModel.Armed = arm;
                HideLoading();
            }
        }

        void VehiclePage_OnShowTripOnMap(object sender, TripEventArgs e)
        {
            ShowTripOnMap(e.TripViewModel.Vehicle, e.TripViewModel.TripID);
        }

        void ShowTripOnMap(VehicleViewModel vehicle, double tripID)
        {
            // Uses the signed-in user's product; notification handling passes its own product
            // through the three-argument overload.
            ShowTripOnMap(User.Current.Product.ProductID, vehicle, tripID);
        }

        async void ShowTripOnMap(string productID, VehicleViewModel vehicle, double tripID)
        {
            // The trip is loaded into the map first, and only then is the menu closed to show it.
            await mapPage.ShowTrip(productID, vehicle, tripID, false);
            ShowMap();
        }

        void VehiclePage_OnLocateVehicles(object sender, LocateVehiclesEventArgs e)
        {
            // An empty selection leaves the view as it is and only shows a hint.
            if (e.Vehicles.Count > 0)
            {
                ShowMap();
                mapPage.LocateVehicles(e.Vehicles);
            }
            else
            {
                MasterPage.DisplayAlert("Info", "Please select one or more vehicles before trying to locate", AppResources.OK);
            }
        }

        void VehiclePage_OnShowTripScore(object sender, EventArgs e)
        {
            // The sender must be a TripMenuViewModel that carries the vehicle and trip ID.
            var menuModel = sender as TripMenuViewModel;
            ShowTripScore(menuModel.Vehicle, menuModel.TripID);
        }

        public void ShowTripScore(VehicleViewModel vehicle, double tripID)
        {
            ShowTripScore(User.Current.Product.ProductID, vehicle, tripID, false);
        }

        /// <summary>
        /// A loading dialog opens before the score page is pushed. Closing the page goes back to
        /// the root. Viewing the trip on the map clears the flag, pops to the root and then draws
        /// the trip, so the map is left showing and the menu stays shut.
        /// </summary>
        public void ShowTripScore(string productID, VehicleViewModel vehicle, double tripID, bool showBusinessPrivate = false)
        {
            ShowLoading();

            var page = new BehaviourScorePage(productID, vehicle.VehicleID, tripID, null, showBusinessPrivate);

            page.OnClose += async (object sender2, EventArgs e2) =>
            {
                await NavigationPopToRootAsync();
            };

            page.OnViewTripOnMap += async (object sender2, EventArgs e2) =>
            {
                showMenuAfterPopped = false;
                await NavigationPopToRootAsync().ConfigureAwait(true);
                ShowTripOnMap(productID, vehicle, tripID);
            };

            NavigatePushAsync(page);
        }

        /// <summary>
        /// Scores a period, given as an OLE Automation start value and a DateTime end. Both close
        /// and view-on-map simply go back to the root.
        /// </summary>
        public void ShowRangeScore(string productID, int vehicleID, double start, DateTime end)
        {
            var page = new BehaviourScorePage(productID, vehicleID, start, end);

            page.OnClose += async (object sender2, EventArgs e2) =>
            {
                await NavigationPopToRootAsync();
            };

            page.OnViewTripOnMap += async (object sender2, EventArgs e2) =>
            {
                await NavigationPopToRootAsync();
            };

            NavigatePushAsync(page);
        }

        /// <summary>
        /// A null argument means the saved payload from Settings is used. Nothing is routed unless
        /// VehicleID is positive. ExcType 21 opens the trip score with the business or private
        /// choice; 0 with NotifType 2 opens the previous week; 0 with 10 opens a group
        /// communicator; anything else shows the alert on the map. Errors go to App Center, and the
        /// saved payload is cleared afterwards in every case.
        /// </summary>
        public async void HandleNotification(NotificationPayload message = null)
        {
            try
            {
                // Check if the notification payload is null then the app has been opened through tapping on a notification
                // so get the payload from settings
                if (message == null)
                {
                    message = Settings.NotificationPayload;
                }

                if (message != null && message.VehicleID > 0)
                {
                    // Show the trip score
                    if (message?.ExcType == 21)
                    {
                        VehicleViewModel vehicle = new VehicleViewModel
                        {
                            VehicleID = message.VehicleID
                        };
                        ShowTripScore(message.ProductID, vehicle, message.TripID, true);
                    }

                    // Show the full weeks behaviour
                    else if (message.ExcType == 0 && message.NotifType == 2)
                    {
                        // The payload carries its date as an OLE Automation value, which
                        // Tools.OAtoDateTime converts first.
                        ShowWeeklyBehaviour(message.ProductID, message.VehicleID, Tools.OAtoDateTime(message.DateTime));
                    }

                    // Show the communicator with the group
                    else if (message.ExcType == 0 && message.NotifType == 10)
                    {
                        GroupModel group = new GroupModel();

                        // The group is looked up by recipient ID. When nothing is returned, no
                        // page is opened.
                        var groupModel = await ApiHelper.Current.GetGroupDetailsFromReceipientID(message.CommsrecipientID);

                        if (groupModel != null)
                        {
                            group.ID = groupModel.CommsGroup_ID;
                            group.MemberID = groupModel.CommsGroupMember_ID;
                            group.Name = groupModel.Name;

                            var communicator = new CommunicatorPage(group, groupModel.CommsData_ID);

                            // If we are on iOS remove any communicator page that might be in the navigation stack
                            // So we do not get two back buttons
                            if (Device.RuntimePlatform == Device.iOS)
                            {
                                // The stack is copied because pages are removed while it is looped
                                // over.
                                var stack = Navigation.NavigationStack.ToList();
                                foreach (var x in stack)
                                {
                                    // Matches pages on their ToString text, which is the type's
                                    // full name unless the page overrides it.
                                    if (x.ToString() == "LanneTo.Pages.CommunicatorPage")
                                    {
                                        try
                                        {
                                            // The page on top is popped; one beneath it is
                                            // removed, so no other page goes with it.
                                            if (x == Navigation.NavigationStack.Last())
                                                await Navigation.PopAsync();
                                            else
                                                Navigation.RemovePage(x);
                                        }
                                        catch (Exception e)
                                        {
                                            Debug.WriteLine(e.Message);
                                        }
                                    }
                                }
                            }

                            // Pushed after any old communicator pages have been taken out, so only
                            // this one stays on the stack.
                            NavigatePushAsync(communicator);
                        }
                    }


                    // Show the notification on the map
                    else
                    {
                        // The menu is closed before the alert is placed, so the map shows behind
                        // it.
                        ShowMap();

                        // Get the alert that was tapped on from the message details
                        AlertViewModel alert = new AlertViewModel(message.VehicleID,
                                                    message.Message,
                                                    message.ExcType,
                                                    message.Title,
                                                    message.Start,
                                                    "",
                                                    "",
                                                    message.TripID,
                                                    null,
                                                    "",
                                                    "",
                                                    message.NotifType,
                                                    message.ProductID);

                        await mapPage.ShowAlertOnMap(alert).ConfigureAwait(true);
                        // Pages pushed over the map are closed without reopening the menu.
                        showMenuAfterPopped = false;
                        await NavigationPopToRootAsync();
                        // After the return to the map, the vehicle page is asked to show its
                        // alerts.
                        vehiclePage.ShowAlerts();

                    }
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }

            // Empty out the notification payload
            Settings.NotificationPayload = null;

        }

        /// <summary>
        /// The period runs from Monday 00:00 to Sunday 23:59:59 of the week before the given date.
        /// For example, a Wednesday at 14:30 becomes midnight on the Wednesday before, the loop
        /// steps back two days to Monday 00:00, and the end is the next Sunday 23:59:59. A date
        /// that falls on a Monday does not move.
        /// </summary>
        void ShowWeeklyBehaviour(string productID, int vehicleID, DateTime dateTime)
        {
            // Go back one week from the given day
            dateTime = dateTime.Date.AddDays(-7);

            // Get the Monday
            var start = dateTime;
            while (start.DayOfWeek != DayOfWeek.Monday)
            {
                start = start.AddDays(-1);
            }

            // One second is taken off seven days so that the end stays inside Sunday and does not
            // reach the next Monday.
            var end = start.AddDays(7).Subtract(new TimeSpan(0, 0, 1));

            ShowRangeScore(productID, vehicleID, start.ToOADate(), end);
        }


        /// <summary>
        /// The map is the root page, so closing the menu is all it takes to show the map.
        /// </summary>
        void ShowMap()
        {
            SetIsPresented(false);
        }

        /// <summary>
        /// Pushes without animation, then closes the menu. Callers do not wait for it, so code
        /// after the call runs before the push has finished.
        /// </summary>
        async void NavigatePushAsync(Page page)
        {
            await Navigation.PushAsync(page, false).ConfigureAwait(true);
            SetIsPresented(false);
        }


        async System.Threading.Tasks.Task NavigationPopToRootAsync()
        {
            await Navigation.PopToRootAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Any loading dialog already open is hidden first, so only one shows at a time. Dialog
        /// errors are reported to App Center and not thrown.
        /// </summary>
        public static void ShowLoading(string title = null)
        {
            try
            {
                UserDialogs.Instance?.HideLoading();
                UserDialogs.Instance?.ShowLoading(title);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }

        public static void HideLoading()
        {
            try
            {
                UserDialogs.Instance?.HideLoading();
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }
        }

        /// <summary>
        /// Acts only when the main page is not wider than it is tall; in landscape the menu state
        /// is left unchanged. With no main page, the screen counts as portrait.
        /// </summary>
        public void SetIsPresented(bool isPresented)
        {
 
            var isLandscape = false;
            
            if (Application.Current.MainPage != null)
            {
                var width = Application.Current.MainPage.Width;
                var height = Application.Current.MainPage.Height;

                isLandscape = width > height;
            }

            if (!isLandscape)
                MasterPage.IsPresented = isPresented;
        }
    }
}
