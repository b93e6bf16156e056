using RenlaRio.Tasks;
using RenlaRio.Utils.WebClient.Objects;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace RenlaRio.Views.UseControls
{
    /// <summary>
    /// The device page's ListDevicesSource as a table; its DataContext is the page.
    /// </summary>
    public partial class DevicesListUC : UserControl
    {
        /// <summary>
        /// Raised after a device's Sync button has made it the current device.
        /// </summary>
        public event RoutedEventHandler Sync;

        public DevicesListUC()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Makes the device that the clicked button carries in its Tag the current device.
        /// </summary>
        internal static void SelectDevice(object button)
        {
            var device = (DeviceDataResponseV2)((Button)button).Tag;
            Globals.CurrentDevice = device;
            Globals.CurrentDeviceSN = device.serial;
        }

        private void OnSync(object sender, RoutedEventArgs e)
        {
            SelectDevice(sender);
            Sync?.Invoke(this, e);
        }

        /// <summary>
        /// Opens the Wi-Fi setup of the device that the clicked button carries.
        /// </summary>
        private void OnWifiDetails(object sender, RoutedEventArgs e)
        {
            SelectDevice(sender);
            NavigationService.GetNavigationService(this).Navigate(new BravoLin.Views.WifiConfig());
        }
    }
}
