/*
 * Presents one flat list that behaves as a collapsible tree. Root rows for vehicles, alerts and
 * the communicator sit in the view model's MenuItems, and the children of each row (departments,
 * then vehicles, then trips) are inserted straight after it. Each expand step reads the search bar
 * text and fetches rows through ApiHelper.Current. It drops the result if a newer call has
 * recorded a different filter, and it stores the inserted rows as the parent's Children so that a
 * second tap can remove them. Opening one root collapses the others, and RefreshMenu reloads
 * whichever root is open, which is also how a search is applied. Taps and row events become the
 * page's public events, and the hosting code acts on them.
 */
using LanneTo.Helper;
using LanneTo.Models;
using LanneTo.Models.ViewModels;
using LanneTo.Resx;
using Acr.UserDialogs;
using Plugin.DeviceInfo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneTo
{
    public partial class VehiclePage : ContentPage
    {
        /// <summary>
        /// Work the page does not carry out itself is raised through these events. Several handlers
        /// below only forward a row's event with the row view model as sender, while others wrap
        /// the row in an event-args object and pass the page as sender.
        /// </summary>
        public event EventHandler<LocateVehiclesEventArgs> OnLocateVehicles;
        public event EventHandler<EventArgs> OnShowVehiclePage;
        public event EventHandler<TripEventArgs> OnShowTripOnMap;
        public event EventHandler<ShowAlertOnMapEventArgs> OnShowAlertOnMap;
        public event EventHandler<EventArgs> OnShowTripScore;
        public event EventHandler<EventArgs> OnShowVehicleMore;
        public event EventHandler<EventArgs> OnArmVehicle;
        public event EventHandler<EventArgs> OnShowVehicleCameras;
        public event EventHandler<EventArgs> OnShowSettings;
        public event EventHandler<TripEventArgs> OnSetBusinessPrivate;
        public event EventHandler<EventArgs> OnHelp;
        public event EventHandler<ShowAudioEventArgs> OnShowAudio;

        private IDictionary<long, GroupModel> groupList = new Dictionary<long, GroupModel>();

        /// <summary>
        /// Holds MenuItems, the flat list bound to lstVehicles. Every expand or collapse below
        /// inserts into or removes from this one list, so list order alone is what makes a row
        /// appear nested under its parent.
        /// </summary>
        private readonly VehiclePageViewModel vehiclePageViewModel;
        /// <summary>
        /// Each of these four fields holds the search text of the latest call to one fetch method.
        /// After its await, a call compares the field with its own text and returns early on a
        /// mismatch. For example, typing "AB" then "ABC" means the "AB" result arrives while the
        /// field holds "ABC", so it is dropped. Calls with equal text are not told apart.
        /// </summary>
        private string _GetDepartmentsAsyncLastRegFilter = "";
        private string _GetVehiclesAsyncLastRegFilter = "";
        private string _GetAlertsAsyncLastRegFilter = "";
        private string _GetCommsGroupsAsyncLastRegFilter = "";

        /* The root menus are defined in Init() rather than in the constructor; they are kept as references so that
        * their content can be altered asynchronously and so that RefreshMenu() can update their children nodes.
       */
        private RootMenuItem rootVehicles;
        private RootMenuItem rootAlerts;
        private RootMenuItem rootCommunicator;

        /// <summary>
        /// The view model gets four page methods as callbacks, so its multi-select, cancel, refresh
        /// and settings actions run code on this page. Init comes last because it fills the view
        /// model's MenuItems.
        /// </summary>
        public VehiclePage()
        {
            InitializeComponent();
            lstVehicles.ItemTemplate = new VehicleDataTemplateSelector();

            vehiclePageViewModel = new VehiclePageViewModel(MultiSelectMode, CancelMultiSelectMode, RefreshMenu, ShowSettings);

            Init();
        }

        /// <summary>
        /// Creates new root items on every call and clears MenuItems before adding them, so rows
        /// from an earlier build are not kept.
        /// </summary>
        public void Init()
        {
            rootVehicles = new RootMenuItem
            {
                NameResx = "Vehicles",
                RootImage = ImageSource.FromResource("LanneTo.Images.Icons.vehicle.png"),
                Action = "Vehicles"
            };
            rootAlerts = new RootMenuItem
            {
                NameResx = "Alerts",
                RootImage = ImageSource.FromResource("LanneTo.Images.Icons.exclamation.png"),
                Action = "Alerts"
            };
            rootCommunicator = new RootMenuItem
            {
                NameResx = "Communicator",
                RootImage = ImageSource.FromResource("LanneTo.Images.Icons.speechicon.png"),
                Action = "Communicator"
            };


            vehiclePageViewModel.MenuItems.Clear();
            // Only the vehicles and alerts roots are listed at first; ExpandCommsGroupsAsync
            // appends the communicator root once it gets at least one group back.
            vehiclePageViewModel.MenuItems.AddRange(new List<RootMenuItem> { rootVehicles, rootAlerts});

            // Setting the context to null first makes the next assignment a real change even when
            // this view model is already bound, so the bindings are applied again.
            BindingContext = null;
            BindingContext = vehiclePageViewModel;
            vehiclePageViewModel.MenuItems.Refresh();

            // Neither expand is awaited, so both requests are in flight together; each runs up to
            // its first await before the next line starts. With showLocation true, a lone
            // department holding a lone vehicle is located at once; otherwise OnShowVehiclePage is
            // raised.
            ExpandDepartmentsAsync(rootVehicles, true);
            ExpandCommsGroupsAsync(rootCommunicator);

            // The welcome prompt runs on a pool thread after a 7 second delay, so Init returns at
            // once. A Yes answer raises OnHelp, and the flag is cleared right after Confirm
            // returns, without waiting for the answer.
            if (Models.User.InitialLoad)
            {
                Task.Run(async () =>
                {
                    await Task.Delay(7000);

                    var c = new ConfirmConfig
                    {
                        Title = AppResources.Welcome,
                        Message = AppResources.ViewQuickStart,
                        OkText = AppResources.Yes,
                        CancelText = AppResources.No,
                        OnAction = (confirm) => { if (confirm) OnHelp?.Invoke(this, EventArgs.Empty); }
                    };
                    UserDialogs.Instance.Confirm(c);

                    Models.User.InitialLoad = false;
                });

            }
            // Runs as soon as the fetches above have started, because they are not awaited.
            MainController.HideLoading();
        }

        /// <summary>
        /// These two flags let at most one refresh run while one more waits; see RefreshMenu.
        /// </summary>
        bool _RefreshMenuBusy = false;
        bool _RefreshMenuWaiting = false;

        /// <summary>
        /// Reloads the open root using the current search text. A call made while a refresh is
        /// running waits by polling every 10 ms, and a further call made while one is already
        /// waiting returns at once. So a burst of calls reduces to the running refresh plus one
        /// more. Being async void, it cannot be awaited by callers.
        /// </summary>
        public async void RefreshMenu()
        {
            if (_RefreshMenuBusy)
                if (_RefreshMenuWaiting)
                {
                    Console.WriteLine("RefreshMenu already waiting.");
                    return;
                }
                else
                {
                    _RefreshMenuWaiting = true;
                    while (_RefreshMenuBusy)
                    {
                        Console.WriteLine("RefreshMenu already busy.");
                        await Task.Delay(10);
                    }
                    _RefreshMenuWaiting = false;
                }

            _RefreshMenuBusy = true;

            // Expanding a root collapses the others, so the checks run in the order vehicles,
            // alerts, communicator; when no root is open, nothing is fetched. Vehicles reload with
            // showLocation false, so a refresh never locates a vehicle.
            if (rootVehicles.Expanded)
                await ExpandDepartmentsAsync(rootVehicles, false);

            else if (rootAlerts.Expanded)
                await ExpandAlertsAsync(rootAlerts);

            else if (rootCommunicator.Expanded)
                await ExpandCommsGroupsAsync(rootCommunicator);

            _RefreshMenuBusy = false;
        }

        /// <summary>
        /// Not awaited: returns as soon as the alerts request starts.
        /// </summary>
        public void ShowAlerts()
        {
            ExpandAlertsAsync(rootAlerts);
        }

        /// <summary>
        /// Works as a two-step command: the first call only turns multi-select on, and a call made
        /// while it is on locates the selected vehicles and leaves the mode on.
        /// </summary>
        private void MultiSelectMode()
        {
            if (!vehiclePageViewModel.MultiSelectMode)
            {
                vehiclePageViewModel.MultiSelectMode = true;
                UpdateVehicleTripMenuSizes();
                return;
            }

            LocateVehicles();
        }

        private void CancelMultiSelectMode()
        {
            vehiclePageViewModel.MultiSelectMode = false;
            UpdateVehicleTripMenuSizes();
        }

        /// <summary>
        /// Only iOS refreshes the list after the mode changes; on other platforms this does
        /// nothing.
        /// </summary>
        private void UpdateVehicleTripMenuSizes()
        {
            if (Device.RuntimePlatform == Device.iOS)
            {
                vehiclePageViewModel.MenuItems.Refresh();
            }
        }

        /// <summary>
        /// Does nothing when no handler is attached. Otherwise it gathers the Vehicle of every
        /// selected vehicle row, in list order, and shows an error alert instead of raising the
        /// event when none is selected.
        /// </summary>
        private void LocateVehicles()
        {
            if (OnLocateVehicles != null)
            {
                List<VehicleViewModel> selectedVehicles = vehiclePageViewModel.MenuItems.Where(x => x is VehicleMenuViewModel && x.Selected).Select(x => ((VehicleMenuViewModel)x).Vehicle).ToList();

                if (selectedVehicles.Count > 0)
                    OnLocateVehicles(this, new LocateVehiclesEventArgs(selectedVehicles));
                else
                    DisplayAlert(AppResources.Error, AppResources.SelectOneOrMoreVehicles, AppResources.OK);
            }
        }

        private void ShowSettings()
        {
            OnShowSettings?.Invoke(this, new EventArgs());
        }

        private void TripTapped(TripMenuViewModel tripViewModel)
        {
            OnShowTripOnMap?.Invoke(this, new TripEventArgs(tripViewModel));
        }

        private void AlertTapped(AlertViewModel alert)
        {
            OnShowAlertOnMap?.Invoke(this, new ShowAlertOnMapEventArgs(alert));
        }

        private void CommsGroupTapped(GroupModel group)
        {
            OnShowAudio?.Invoke(this, new ShowAudioEventArgs(group));
        }

        /// <summary>
        /// Dispatches a tap by the row's type. The selection is reset to null so the row does not
        /// stay highlighted and can be tapped again; that reset fires this handler again with a
        /// null item, which the first check ignores.
        /// </summary>
        private void LstVehicles_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            searchBar.Unfocus();

            if (e.SelectedItem != null)
            {
                MenuViewModel menuViewModel = e.SelectedItem as MenuViewModel;

                lstVehicles.SelectedItem = null;

                // A row that is still fetching its children ignores taps, so a second tap cannot
                // start a parallel fetch or collapse half-loaded rows.
                if (menuViewModel.Loading)
                    return;

                lstVehicles.SelectedItem = null;

                if (menuViewModel is RootMenuItem)
                {
                    RootMenuItem rootMenuItem = menuViewModel as RootMenuItem;

                    // Each root toggles: an expanded root collapses, otherwise its children are
                    // fetched, which also closes the other roots.
                    if (rootMenuItem.Action == "Communicator")
                    {
                        Console.WriteLine("Tapped Communicator");
                        // The major version is the text before the first dot: "5.1" gives 5 and is
                        // refused, while "9" gives 9 and passes. Other platforms skip this check.
                        if (CrossDeviceInfo.Current.Platform.ToString() == "Android")
                        {
                            var OSVersion = CrossDeviceInfo.Current.Version;
                            var OSVersionArray = OSVersion.Split('.');

                            if (Convert.ToInt32(OSVersionArray[0]) < 6)
                            {
                                DisplayAlert(AppResources.Error, "Communicator functionality not avaliable for your device version. Please upgrade to Android 6 or higher.", AppResources.OK);
                                return;
                            }
                        }


                        if (rootMenuItem.Expanded)
                            rootMenuItem.Collapse(vehiclePageViewModel.MenuItems);
                        else
                            ExpandCommsGroupsAsync(rootMenuItem);
                    }
                    else if (rootMenuItem.Action == "Vehicles")
                    {
                        Console.WriteLine("Tapped Vehicles");

                        if (rootMenuItem.Expanded)
                            rootMenuItem.Collapse(vehiclePageViewModel.MenuItems);
                        else
                            ExpandDepartmentsAsync(rootMenuItem);
                    }
                    else if (rootMenuItem.Action == "Alerts")
                    {
                        Console.WriteLine("Tapped Alerts");
                        if (rootMenuItem.Expanded)
                            rootMenuItem.Collapse(vehiclePageViewModel.MenuItems);
                        else
                            ExpandAlertsAsync(rootMenuItem);
                    }


                }
                else if (menuViewModel.GetType() == typeof(DepartmentMenuViewModel))
                {
                    // The type tests here use exact GetType matches, so a subclass of any of these
                    // row types falls through with no action. A department tap toggles its
                    // vehicles, since GetVehiclesAsync both loads and clears.
                    GetVehiclesAsync((DepartmentMenuViewModel)menuViewModel);
                }
                else if (menuViewModel.GetType() == typeof(VehicleMenuViewModel))
                {
                    // In multi-select mode a vehicle tap only flips its selection for
                    // LocateVehicles; otherwise it toggles the vehicle's trip rows.
                    if (vehiclePageViewModel.MultiSelectMode)
                        menuViewModel.Selected = !menuViewModel.Selected;
                    else
                    {
                        GetTripsAsync((VehicleMenuViewModel)menuViewModel);
                    }
                }
                else if (menuViewModel.GetType() == typeof(TripMenuViewModel))
                {
                    TripTapped((TripMenuViewModel)menuViewModel);
                }
                else if (menuViewModel.GetType() == typeof(AlertViewModel))
                {
                    AlertTapped((AlertViewModel)menuViewModel);
                }
                else if (menuViewModel.GetType() == typeof(GroupModel))
                {
                    CommsGroupTapped((GroupModel)menuViewModel);
                }



            }
        }

        /// <summary>
        /// Forwards the trip row as sender, not the page.
        /// </summary>
        private void Trip_ShowTripScore(object sender, EventArgs e)
        {
            OnShowTripScore?.Invoke(sender, e);
        }

        /// <summary>
        /// Keeps one root open at a time: every root row except the given one is collapsed, matched
        /// by exact type.
        /// </summary>
        private void CloseOtherRootMenuItems(RootMenuItem except)
        {
            List<RootMenuItem> rootMenuItemsToClose = new List<RootMenuItem>();

            //Find children that are not the 'except' in a set for closure. Do this so we dont modify the original list whilst iterating
            foreach (MenuViewModel childNode in vehiclePageViewModel.MenuItems)
            {
                if (childNode.GetType() == typeof(RootMenuItem) && childNode != except)
                    rootMenuItemsToClose.Add(childNode as RootMenuItem);
            }

            //close those children
            foreach (RootMenuItem rootMenuitem in rootMenuItemsToClose)
                rootMenuitem.Collapse(vehiclePageViewModel.MenuItems);
        }

        /// <summary>
        /// Rebuilds the department rows under the root: old descendants are removed first, other
        /// roots are collapsed, and the new rows go directly after the root's index. When exactly
        /// one department comes back, its vehicles are fetched too, with showLocation passed on.
        /// </summary>
        private async Task ExpandDepartmentsAsync(RootMenuItem rootMenuItem, bool showLocation = false)
        {
            try
            {

                rootMenuItem.ClearAllChildrenRecursive(vehiclePageViewModel.MenuItems);

                CloseOtherRootMenuItems(rootMenuItem);
                rootMenuItem.Loading = true;

                var regfilter = searchBar.Text;
                _GetDepartmentsAsyncLastRegFilter = regfilter;
                List<Department> departments = await ApiHelper.Current.GetDepartmentsAsync(regfilter);
                // Returns without touching the rows when a later call set a different filter
                // during the fetch.
                if (_GetDepartmentsAsyncLastRegFilter != regfilter)
                    return;
                List<DepartmentMenuViewModel> departmentsViewModels = departments.ConvertAll(x => new DepartmentMenuViewModel(x));
                // The index is read after the await, so rows added or removed during the fetch are
                // taken into account.
                int insertLocation = vehiclePageViewModel.MenuItems.IndexOf(rootMenuItem) + 1;

                vehiclePageViewModel.MenuItems.AddRange(insertLocation, departmentsViewModels);
                List<MenuViewModel> children = new List<MenuViewModel>(departmentsViewModels);
                rootMenuItem.Children?.Clear();
                rootMenuItem.Children = children;
                rootMenuItem.Expanded = true;
                rootMenuItem.Loading = false;

                //Expand the first child automatically
                if (rootMenuItem.Children?.Count == 1)
                    await GetVehiclesAsync(rootMenuItem.Children[0] as DepartmentMenuViewModel, showLocation);
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                // A failed fetch leaves the root ready for another tap.
                rootMenuItem.Loading = false;
            }
        }

        /// <summary>
        /// Toggles a department. If it has children, they are cleared recursively from MenuItems.
        /// Otherwise its vehicles are fetched with the search filter and the token, and their rows
        /// go right after the department. An empty or failed fetch inserts nothing and leaves
        /// Children unchanged.
        /// </summary>
        private async Task GetVehiclesAsync(DepartmentMenuViewModel departmentViewModel, bool showLocation = false, CancellationToken cxToken = default(CancellationToken))
        {
            if (departmentViewModel.Children?.Count > 0)
                departmentViewModel.ClearAllChildrenRecursive(vehiclePageViewModel.MenuItems);
            else
            {
                departmentViewModel.Loading = true;
                List<VehicleMenuViewModel> vehicleMenuViewModels = null;
                var regfilter = searchBar.Text;
                _GetVehiclesAsyncLastRegFilter = regfilter;
                List<VehicleViewModel> vehicles = null;
                try
                {
                    vehicles = await ApiHelper.Current.GetVehiclesAsync(departmentViewModel.DepartmentID, null, regfilter, cxToken);
                }
                catch (Exception ex)
                {
                    // A failed fetch counts as no vehicles, so the department stops loading.
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                }
                if (_GetVehiclesAsyncLastRegFilter != regfilter)
                    return;
                if (vehicles?.Count > 0)
                {
                    // Arm permission is read once and passed to every row built from this fetch.
                    bool armAllowed = User.Current.CanArm;
                    vehicleMenuViewModels = vehicles.Select(vvm => new VehicleMenuViewModel(vehiclePageViewModel, vvm, armAllowed)).ToList();
                    int insertLocation = vehiclePageViewModel.MenuItems.IndexOf(departmentViewModel) + 1;

                    foreach (VehicleMenuViewModel vehicleViewModel in vehicleMenuViewModels)
                    {
                        // Each new row's events are routed to this page's forwarding handlers
                        // below.
                        vehicleViewModel.LocateVehicle += VehicleViewModel_LocateVehicle;
                        vehicleViewModel.ArmVehicle += Vehicle_ArmVehicle;
                        vehicleViewModel.ShowVehicleMenu += VehicleViewModel_ShowVehicleMenu;
                        vehicleViewModel.ShowVehicleCameras += VehicleViewModel_ShowVehicleCameras;
                    }

                    vehiclePageViewModel.MenuItems.AddRange(insertLocation, vehicleMenuViewModels);
                    departmentViewModel.Children = new List<MenuViewModel>(vehicleMenuViewModels);
                }


                // With showLocation, exactly one vehicle is located at once; zero or several
                // vehicles raise OnShowVehiclePage instead.
                if (showLocation)
                {
                    if (vehicleMenuViewModels?.Count == 1)
                    {
                        OnLocateVehicles(this, new LocateVehiclesEventArgs(new List<VehicleViewModel>() { vehicleMenuViewModels[0].Vehicle }));
                    }
                    else
                        OnShowVehiclePage?.Invoke(this, new EventArgs());
                }

                departmentViewModel.Loading = false;
            }

        }

        private void VehicleViewModel_ShowVehicleCameras(object sender, EventArgs e)
        {
            OnShowVehicleCameras?.Invoke(sender, e);
        }

        private void VehicleViewModel_ShowVehicleMenu(object sender, EventArgs e)
        {
            searchBar.Unfocus();
            OnShowVehicleMore?.Invoke(sender, e);
        }

        /// <summary>
        /// Locates only the row that raised the event; the sender must be a VehicleMenuViewModel,
        /// and the event goes out with the page as sender.
        /// </summary>
        private void VehicleViewModel_LocateVehicle(object sender, EventArgs e)
        {
            searchBar.Unfocus();
            List<VehicleViewModel> vehicles = new List<VehicleViewModel> { ((VehicleMenuViewModel)sender).Vehicle };
            OnLocateVehicles(this, new LocateVehiclesEventArgs(vehicles));
        }

        private void Vehicle_ArmVehicle(object sender, EventArgs e)
        {
            OnArmVehicle?.Invoke(sender, e);
        }

        /// <summary>
        /// Toggles a vehicle's trip rows, and does nothing at all for users without trip history
        /// permission. Collapsing removes the trip rows from MenuItems and sets Children to null,
        /// so the next tap fetches again.
        /// </summary>
        private async void GetTripsAsync(VehicleMenuViewModel vehicleViewModel)
        {
            if (User.Current.CanShowTripHistory == false)
                return;

            if (vehicleViewModel.Children?.Count > 0) //collapse, remove trips
            {
                vehiclePageViewModel.MenuItems.RemoveRange(vehicleViewModel.Children);
                vehicleViewModel.Children = null;
            }
            else
            {
                vehicleViewModel.Loading = true;
                List<TripViewModel> trips = null;
                try
                {
                    trips = await ApiHelper.Current.GetTripsAsync(vehicleViewModel.Vehicle.VehicleID, vehicleViewModel.Vehicle.Registration);
                }
                catch (Exception ex)
                {
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                }

                // Trip score permission is read once per fetch and applied to every trip row.
                bool showTripScore = User.Current.CanShowTripScore;

                // A failed or null result from the trips call gives no trip rows, so the vehicle
                // stops loading and a later tap asks again.
                List<TripMenuViewModel> tripMenuViewModels = (trips ?? new List<TripViewModel>()).Select(trip => new TripMenuViewModel(vehiclePageViewModel, vehicleViewModel.Vehicle, trip, showTripScore, true)).ToList();
                int insertLocation = vehiclePageViewModel.MenuItems.IndexOf(vehicleViewModel) + 1;

                foreach (TripMenuViewModel tripViewModel in tripMenuViewModels)
                {
                    // Trip rows send score and business or private requests through the handlers
                    // on this page.
                    tripViewModel.OnShowTripScore += Trip_ShowTripScore;
                    tripViewModel.OnSetBusinessPrivate += Trip_OnSetBusinessPrivate;
                }
                vehicleViewModel.Loading = false;

                vehiclePageViewModel.MenuItems.AddRange(insertLocation, tripMenuViewModels);
                vehicleViewModel.Children = new List<MenuViewModel>(tripMenuViewModels);

                vehicleViewModel.Loading = false;
            }
        }

        /// <summary>
        /// Wraps the sending trip row in TripEventArgs with the page as sender; a sender that is
        /// not a TripMenuViewModel becomes null through the as cast.
        /// </summary>
        private void Trip_OnSetBusinessPrivate(object sender, EventArgs e)
        {
            OnSetBusinessPrivate?.Invoke(this, new TripEventArgs(sender as TripMenuViewModel));
        }

        /// <summary>
        /// A search is applied by refreshing whichever root is open; each expand method reads the
        /// search text itself, so nothing is passed from here.
        /// </summary>
        private async void OnSearch(object sender, EventArgs e)
        {
            RefreshMenu();
        }

        /// <summary>
        /// Public wrapper that removes focus from the search bar, the same step the row handlers
        /// take before raising events.
        /// </summary>
        public void SearchBar_Unfocus()
        {
            searchBar.Unfocus();
        }

        /// <summary>
        /// Follows the same steps as ExpandDepartmentsAsync, but fetches alerts for the current
        /// user name and inserts the alert rows as they come, with no wrapping view model and no
        /// automatic expansion of a child. On an exception the error is tracked and the rows stay
        /// as they were.
        /// </summary>
        private async Task ExpandAlertsAsync(RootMenuItem rootMenuItem)
        {
            try
            {

                rootMenuItem.ClearAllChildrenRecursive(vehiclePageViewModel.MenuItems);

                CloseOtherRootMenuItems(rootMenuItem);
                rootMenuItem.Loading = true;

                var regfilter = searchBar.Text;
                _GetAlertsAsyncLastRegFilter = regfilter;
                List<AlertViewModel> alerts = await ApiHelper.Current.GetAlertsAsync(User.Current.UserName, regfilter);
                if (_GetAlertsAsyncLastRegFilter != regfilter)
                    return;

                int insertLocation = vehiclePageViewModel.MenuItems.IndexOf(rootMenuItem) + 1;

                vehiclePageViewModel.MenuItems.AddRange(insertLocation, alerts);
                rootMenuItem.Children = new List<MenuViewModel>(alerts);
                rootMenuItem.Expanded = true;
                rootMenuItem.Loading = false;

            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Fetches the current user's groups with the search filter. Init calls this before the
        /// communicator root is in MenuItems, and that first call is what adds the root.
        /// </summary>
        private async Task ExpandCommsGroupsAsync(RootMenuItem rootMenuItem)
        {
            try
            {

                rootMenuItem.ClearAllChildrenRecursive(vehiclePageViewModel.MenuItems);

                CloseOtherRootMenuItems(rootMenuItem);
                rootMenuItem.Loading = true;

                var regfilter = searchBar.Text;
                _GetCommsGroupsAsyncLastRegFilter = regfilter;
                List<GroupModel> groups = await ApiHelper.Current.GetCommsGroupsAsync(User.Current.UserName, regfilter);
                if (_GetCommsGroupsAsyncLastRegFilter != regfilter)
                    return;
                // The root entry is appended only the first time groups come back for it, and in
                // that case the groups are not inserted, so the Communicator root stays collapsed
                // until it is tapped again. When the root is already present the groups go in
                // under it, even if the list is empty; an absent root with no groups stays as it is.
                if (groups.Count > 0 && !vehiclePageViewModel.MenuItems.Where(x => x is RootMenuItem).Any(x => ((RootMenuItem)x).NameResx.ToLower() == "Communicator".ToLower()))
                {
                    vehiclePageViewModel.MenuItems.AddRange(new List<RootMenuItem> { rootCommunicator });
                }
                else if (vehiclePageViewModel.MenuItems.Contains(rootMenuItem))
                {
                    int insertLocation = vehiclePageViewModel.MenuItems.IndexOf(rootMenuItem) + 1;

                    vehiclePageViewModel.MenuItems.AddRange(insertLocation, groups);
                    rootMenuItem.Children = new List<MenuViewModel>(groups);
                    rootMenuItem.Expanded = true;
                }

                // Reached on every branch unless the result is stale, so the loading mark clears
                // even when nothing is inserted.
                rootMenuItem.Loading = false;
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await Task.Delay(50);
        }
    }
}
