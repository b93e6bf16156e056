/*
 * Shows the user's devices as a paged list or card grid, twelve per page, with a debounced text
 * search and links to other pages. LoadDevices fetches the devices off the UI thread into
 * _org_list_devices, the full list that paging and search read from. ListDevicesSource holds only
 * the slice being shown. The Next and Before handlers and the search timer rebuild that slice with
 * GetCurrentPageElements, filtering through filterListByText first when the search box has text.
 * They then change CurrentPage, whose setter raises the notifications that the bound buttons and
 * page count depend on.
 */
using RenlaRio.Tasks;
using RenlaRio.Utils.Session;
using RenlaRio.Utils.WebClient.Objects;
using BravoLin.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace RenlaRio.Views
{
    public partial class DevicesMultiSelectorPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Bound slice of at most MAX_ITEMS_PAG devices for the current page. Each assignment
        /// replaces the whole collection and raises a change notification instead of editing items
        /// in place.
        /// </summary>
        public ObservableCollection<DeviceDataResponseV2> ListDevicesSource
        {
            get => _list_devices;
            set
            {
                _list_devices = value;
                OnPropertyChanged(nameof(ListDevicesSource));

                
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Stores value and raises PropertyChanged only when it differs from field by the default
        /// equality comparer, and returns whether it changed.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private int _currentPage;
        /// <summary>
        /// One-based page number. The setter also notifies the derived button states and page
        /// count, so handlers set ListDevicesSource first and change CurrentPage after, which lets
        /// the search-mode Next state read the new slice.
        /// </summary>
        public int CurrentPage
        {
            get => _currentPage;
            set
            {
                if (_currentPage != value)
                {
                    _currentPage = value;
                    OnPropertyChanged(nameof(CurrentPage));
                    OnPropertyChanged(nameof(IsBeforeButtonEnabled));
                    OnPropertyChanged(nameof(IsNextButtonEnabled));
                    OnPropertyChanged(nameof(totalPages));
                }
            }
        }
        public bool IsBeforeButtonEnabled => CurrentPage > 1;
        /// <summary>
        /// Without a search, this is true while an item exists past the current page: with 25
        /// devices, page 2 gives 25 &lt;= 25 and is enabled, while page 3 gives 37 &lt;= 25 and is
        /// not. With a search it only checks that the shown slice is full.
        /// </summary>
        public bool IsNextButtonEnabled => SearchBox.Text == "" ? CurrentPage * MAX_ITEMS_PAG + 1 <= _org_list_devices.Count : ListDevicesSource.Count >= MAX_ITEMS_PAG;

        /// <summary>
        /// Rounds up the item count over MAX_ITEMS_PAG, counting the filtered list while the search
        /// box has text: 25 devices give 2 + 1 = 3 pages, and 24 give 2.
        /// </summary>
        public int totalPages => SearchBox.Text == "" ? _org_list_devices.Count / MAX_ITEMS_PAG + (_org_list_devices.Count % MAX_ITEMS_PAG != 0 ? 1 : 0) : filterListByText(SearchBox.Text.ToLowerInvariant()).Count() / MAX_ITEMS_PAG + (filterListByText(SearchBox.Text.ToLowerInvariant()).Count() % MAX_ITEMS_PAG != 0 ? 1 : 0);

        /// <summary>
        /// Every device from the last load. LoadDevices only appends to it, so a reload must
        /// replace it first.
        /// </summary>
        private ObservableCollection<DeviceDataResponseV2> _org_list_devices = new ObservableCollection<DeviceDataResponseV2>();
        private ObservableCollection<DeviceDataResponseV2> _list_devices = new ObservableCollection<DeviceDataResponseV2>();


        public string MsgSync = "Tutto Presto per las compresione";
        public string ColorMsg = "Red";

        private int MAX_ITEMS_PAG = 12;

        public DevicesMultiSelectorPage()
        {
            // Bindings in the page's XAML resolve against this instance's properties.
            DataContext = this;
            InitializeComponent();

            UserMail.Text = SessionHelper.TryGetSessionUsername();
            UserName.Text = SessionHelper.TryGetSessionName();
            // Not awaited, so the constructor returns while the device fetch is still running.
            this.LoadDevices();
            // The tools section shows only when the client reports hasPDFSyncRole.
            ToolsContainer.Visibility = Globals.Client.hasPDFSyncRole ? Visibility.Visible : Visibility.Collapsed;
        }


        private async Task LoadDevices()
        {
            // Marks the load as running and hides whichever view is active. The view-switch
            // handlers check process_active so they do not reveal a control in the middle of a
            // load.
            ProgressCircle.IsIndeterminate = true;
            process_active = true;
            if (active_view == VIEWS.LIST)
            {
                DeviceListControl.Visibility = Visibility.Hidden;
            }
            if (active_view == VIEWS.GRID)
            {
                DeviceCardControl.Visibility = Visibility.Hidden;
            }

            // TryListDevices runs on a thread-pool thread so the UI stays responsive during the
            // request.
            var result = await Task.Run(() =>
            {
                return Globals.Client.TryListDevices();
            });


            bool hasSomeUpdateInfo = false;

            foreach (DeviceDataResponseV2 device in result)
            {
                _org_list_devices.Add(device);

                // A device with no updates_status counts as having updates, as does one with
                // has_new_audio, has_new_cfg or has_new_soft set. A single such device is enough
                // to show the warning message.
                if (device.updates_status == null || device.updates_status.has_new_audio || device.updates_status.has_new_cfg || device.updates_status.has_new_soft)
                {
                    hasSomeUpdateInfo = true;
                }
            }
            // CurrentPage is set before slicing because the slice end is read from _currentPage:
            // page 1 gives items 0 to 11. As in the search, 0 first makes 1 always raise the
            // change notifications, so a reload on page 1 recomputes the page count and buttons.
            CurrentPage = 0;
            CurrentPage = 1;
            ListDevicesSource = GetCurrentPageElements(0, (_currentPage*MAX_ITEMS_PAG), _org_list_devices);

            ProgressCircle.IsIndeterminate = false;
            process_active = false;
            if (active_view == VIEWS.LIST)
            {
                DeviceListControl.Visibility = Visibility.Visible;
            }

            if (active_view == VIEWS.GRID)
            {
                DeviceCardControl.Visibility = Visibility.Visible;
            }

            if (hasSomeUpdateInfo)
            {
                MsgInfo.Visibility = Visibility.Hidden;
                MsgWarning.Visibility = Visibility.Visible;
            }

            // The sync section collapses when no devices were loaded. A hasPDFSyncRole user with
            // no devices is sent to CheckSerialManualy after a 50 ms delay.
            SyncContainer.Visibility = _org_list_devices.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            if(Globals.Client.hasPDFSyncRole && _org_list_devices.Count== 0)
            {
                await Task.Delay(50);
                this.NavigationService.Navigate(new CheckSerialManualy());
            }
        }

        async void onReloadClick(object sender, RoutedEventArgs e)
        {
            refreshButton.IsEnabled = false;
            // Clearing the search and replacing _org_list_devices before reloading keeps devices
            // from being added twice, since LoadDevices appends to the existing collection. The
            // button stays disabled until the load finishes.
            SearchBox.Text = "";
            _org_list_devices = new ObservableCollection<DeviceDataResponseV2>();
            await LoadDevices();
            refreshButton.IsEnabled = true;
        }

        void onNextClick(object sender, RoutedEventArgs e)
        {
            string searchData = SearchBox.Text;

            if (string.IsNullOrEmpty(searchData))
            {

                // Shows the page after the current one: on page 1 this slices items 12 to 23, and
                // then CurrentPage becomes 2.
                ListDevicesSource =
                    GetCurrentPageElements(_currentPage * MAX_ITEMS_PAG,
                                            (_currentPage+1) * MAX_ITEMS_PAG,
                                           _org_list_devices);
            }
            else
            {

                string lowerCaseSearch = searchData.ToLowerInvariant();

                // The filter runs again on each click, so the slice follows the current search
                // text.
                ListDevicesSource =
                    GetCurrentPageElements(_currentPage * MAX_ITEMS_PAG,
                                            (_currentPage+1) * MAX_ITEMS_PAG,
                                           this.filterListByText(lowerCaseSearch));
            }

            CurrentPage++;
        }
        void onBeforeClick(object sender, RoutedEventArgs e)
        {
            if (CurrentPage > 1)
            {
                string searchData = SearchBox.Text;
                if (string.IsNullOrEmpty(searchData))
                {
                    // Slices the page before the current one: on page 3 that is items 12 to 23,
                    // and then CurrentPage drops to 2. On page 1 nothing happens.
                    ListDevicesSource =
                    GetCurrentPageElements((_currentPage - 2) * MAX_ITEMS_PAG,
                                            (_currentPage - 1) * MAX_ITEMS_PAG,
                                           _org_list_devices);
                }
                else
                {
                    string lowerCaseSearch = searchData.ToLowerInvariant();

                    ListDevicesSource =
                        GetCurrentPageElements((_currentPage - 2) * MAX_ITEMS_PAG,
                                                (_currentPage - 1) * MAX_ITEMS_PAG,
                                               this.filterListByText(lowerCaseSearch));
                }
                CurrentPage--;
            }
        }
        void updatePagRenderList(int start, int end)
        {
            ListDevicesSource = GetCurrentPageElements(start, start, _org_list_devices);
        }

        private void SyncDevice(object sender, RoutedEventArgs e)
        {

            this.NavigationService.Navigate(new ConnectDevicePage());
        }

        private void OnAbout(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new AboutPage());
        }
        private void OnSettings(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new SettingsPage());
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {

            // GetWindow returns null when the page is not hosted in a window, and then nothing is
            // maximized.
            Window window = Window.GetWindow(this);

            if (window != null)
            {
                window.WindowState = WindowState.Maximized;
            }        
            
        }

        private void onPDFClick(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new CheckSerialManualy());
        }
       

        private void  OnLogOut(object sender, RoutedEventArgs e)
        {
            SessionHelper.TryClearSessionSettings();
            
            // Owner is read from the current window before that window closes, so the login window
            // gets the same owner.
            LoginWindow login = new LoginWindow();
            login.Owner = Window.GetWindow(this).Owner;
            login.Show();
            Window.GetWindow(this).Close();
        }

        private void OnExit(object sender, RoutedEventArgs e)
        {

            Window.GetWindow(this).Close();
        }

        /// <summary>
        /// Records which control LoadDevices reveals when a load ends.
        /// </summary>
        private VIEWS active_view = VIEWS.LIST;
        enum VIEWS
        {
            LIST, GRID
        }
        bool process_active = false;
        private void OnSwitchToGrid(object sender, RoutedEventArgs e)
        {
            this.dashButton.Visibility = Visibility.Hidden;
            this.listButton.Visibility = Visibility.Visible;
            DeviceListControl.Visibility = Visibility.Hidden;
            // During a load the card control stays hidden. LoadDevices shows it at the end because
            // active_view is now GRID.
            if (process_active == false){
                DeviceCardControl.Visibility = Visibility.Visible;

            }

            active_view = VIEWS.GRID;
            this.Scrollview_bar.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        }

        private void OnSwitchToList(object sender, RoutedEventArgs e)
        {
            this.listButton.Visibility = Visibility.Hidden;
            this.dashButton.Visibility = Visibility.Visible;
            DeviceCardControl.Visibility = Visibility.Hidden;
            if (process_active == false)
            {
                DeviceListControl.Visibility = Visibility.Visible;
            }
            active_view = VIEWS.LIST;
            this.Scrollview_bar.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        private Timer _debounceTimer;

        /// <summary>
        /// Each change stops and restarts a one-shot 300 ms timer, so the search runs only after
        /// typing has paused for 300 ms. The timer is created on first use and reused after that.
        /// </summary>
        private void OnSearchBoxChange(object sender, RoutedEventArgs e)
        {
            if(_debounceTimer == null)
            {

            _debounceTimer = new Timer();
            _debounceTimer.Interval = 300; // milliseconds
            _debounceTimer.Elapsed += OnDebounceTimerElapsed;
            _debounceTimer.AutoReset = false;
            }
            _debounceTimer.Stop();
            _debounceTimer.Start();
        }



        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the page's controls are
        /// read and set inside the dispatcher call.
        /// </summary>
        private void OnDebounceTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Invoking the UI thread to update the UI
            Application.Current.Dispatcher.Invoke(() =>
            {

                string searchData = SearchBox.Text;

                // Setting 0 before 1 makes the final assignment a real change even when already on
                // page 1, so the button states and page count are notified again for the new
                // search.
                CurrentPage = 0;
                if (string.IsNullOrEmpty(searchData))
                {
                    CurrentPage = 1;
                    ListDevicesSource = GetCurrentPageElements(0,
                                          _currentPage * MAX_ITEMS_PAG,
                                                _org_list_devices);
                }
                else
                {
                    string lowerCaseSearch = searchData.ToLowerInvariant();
                    // Search results always restart at their first MAX_ITEMS_PAG matches.
                    ListDevicesSource = new ObservableCollection<DeviceDataResponseV2>((filterListByText(lowerCaseSearch).Take(MAX_ITEMS_PAG).ToList()));

                    CurrentPage = 1;
                }
            });

        }


        /// <summary>
        /// Keeps devices whose serial, identifier, group name or program name contains searchData,
        /// comparing lowercased values. Callers therefore pass an already lowercased string. No
        /// match gives an empty collection.
        /// </summary>
        private ObservableCollection<DeviceDataResponseV2> filterListByText(string searchData)
        {
            return new ObservableCollection<DeviceDataResponseV2>(_org_list_devices
              .Where(x => x.serial.ToLowerInvariant().Contains(searchData)
                          || x.identifier.ToLowerInvariant().Contains(searchData)
                          || x.group.name.ToLowerInvariant().Contains(searchData)
                          || x.program.name.ToLowerInvariant().Contains(searchData)).ToList());
        }

        /// <summary>
        /// Returns list items from startIndex up to endIndex. When startIndex is 0 and endIndex
        /// falls inside the list, it returns the first MAX_ITEMS_PAG items whatever endIndex is.
        /// Near the end the slice is short: 20 items with 12 and 24 give Skip 12, Take 12, which
        /// yields 8 items. A startIndex above endIndex gives a negative Take and so an empty list.
        /// </summary>
        private ObservableCollection<DeviceDataResponseV2> GetCurrentPageElements(int startIndex, int endIndex, ObservableCollection<DeviceDataResponseV2> list)
        {
            List<DeviceDataResponseV2> new_list = list.Take(MAX_ITEMS_PAG).ToList();
            if (endIndex >= list.Count || startIndex > endIndex)
            {

                new_list = list.Skip(startIndex)
                .Take(endIndex - startIndex).ToList();
            }
            else if (startIndex > 0)
            {
                new_list = list.Skip(startIndex)
                 .Take(endIndex - startIndex).ToList();
            }

            return new ObservableCollection<DeviceDataResponseV2>(new_list);
        }

 

        private void DeviceListControl_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
