/*
 * Shows the signed-in user's mail and name, loads the device list without blocking the UI, and
 * lets the user pick a device or leave. The constructor fills the header from the session and
 * starts loading; the loaded devices are then bound to the Devices control. Picking a device
 * stores it and its serial in Globals before moving to ConnectDevicePage. Logging out clears the
 * session and replaces this window with a login window.
 */
using RenlaRio.Tasks;
using RenlaRio.Utils.Session;
using RenlaRio.Utils.WebClient.Objects;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RenlaRio.Views
{
    /// <summary>
    /// Interaction logic for DevicesSelectorPage.xaml
    /// </summary>
    public partial class DevicesSelectorPage : Page
    {
        #region private fields
        private ObservableCollection<DeviceDataResponseV2> _list_devices = new ObservableCollection<DeviceDataResponseV2>();
        #endregion

        #region public propertires
        public ObservableCollection<DeviceDataResponseV2> ListDevices
        {
            get { return this._list_devices; }
            set { this._list_devices = value; }
        }

        #endregion

        #region public methods
        public DevicesSelectorPage()
        {
            InitializeComponent();
            this.UserMail.Text = SessionHelper.TryGetSessionUsername();
            this.UserName.Text = SessionHelper.TryGetSessionName();
            // The returned task is not awaited, so the constructor returns while devices are still
            // loading.
            this.LoadDevices();
        }
        #endregion

        #region private methods
        private async Task LoadDevices()
        {
            this.ProgressCircle.IsIndeterminate = true;
            // The device fetch runs on a pool thread; the await resumes on the UI thread, so the
            // collection and controls can be changed afterwards.
            List<DeviceDataResponseV2> devices = await Task.Run(() => { return Globals.Client.TryListDevices(); });
            foreach (DeviceDataResponseV2 device in devices)
            {
                this.ListDevices.Add(device);
            }
            this.ProgressCircle.IsIndeterminate = false;
            this.Devices.ItemsSource = this.ListDevices;
        }

        private void SyncDevice(object sender, RoutedEventArgs e)
        {
            // Each device button carries its device object in Tag, which is cast back here.
            DeviceDataResponseV2 device = (DeviceDataResponseV2)((Button)sender).Tag;
            Globals.CurrentDevice = device;
            Globals.CurrentDeviceSN = device.serial;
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

        private void OnLogOut(object sender, RoutedEventArgs e)
        {
            SessionHelper.TryClearSessionSettings();
            // The login window takes over this window's owner, because this window is closed right
            // after.
            LoginWindow login = new LoginWindow
            {
                Owner = Window.GetWindow(this).Owner
            };
            login.Show();
            Window.GetWindow(this).Close();
        }

        private void OnExit(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }
        #endregion
    }
}
