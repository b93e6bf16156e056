using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace RenlaRio.Views.UseControls
{
    /// <summary>
    /// The device page's ListDevicesSource as wrapping cards; its DataContext is the page.
    /// </summary>
    public partial class DevicesCardsUC : UserControl
    {
        /// <summary>
        /// Raised after a device's Sync button has made it the current device.
        /// </summary>
        public event RoutedEventHandler Sync;

        public DevicesCardsUC()
        {
            InitializeComponent();
        }

        private void OnSync(object sender, RoutedEventArgs e)
        {
            DevicesListUC.SelectDevice(sender);
            Sync?.Invoke(this, e);
        }

        /// <summary>
        /// Opens the Wi-Fi setup of the device that the clicked button carries.
        /// </summary>
        private void OnWifiDetails(object sender, RoutedEventArgs e)
        {
            DevicesListUC.SelectDevice(sender);
            NavigationService.GetNavigationService(this).Navigate(new BravoLin.Views.WifiConfig());
        }
    }
}
