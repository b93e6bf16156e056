/*
 * Shows the status of one device, identified by the serial passed in, after fetching it from
 * Globals.Client when the page loads. The constructor fills the fixed localized labels;
 * LoadDeviceInfoAsync then either paints the returned fields or fills every value with "-" and
 * shows an error, leaving the container visible in both cases.
 */
using RenlaRio.Tasks;
using RenlaRio.Utils.WebClient.Objects;
using BravoLin.Properties;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace BravoLin.Views
{
    /// <summary>
    /// Lógica de interacción para DeviceInfoPage.xaml
    /// </summary>
    public partial class DeviceInfoPage : Page
    {
        private readonly string _serial;

        public DeviceInfoPage(string serial)
        {
            InitializeComponent();
            LoadTranslations();

            _serial = serial;
            DeviceSerialText.Text = serial;

            Loaded += DeviceInfoPage_Loaded;
        }

        /// <summary>
        /// Runs on each Loaded event, so the info is fetched again whenever the page is loaded
        /// anew.
        /// </summary>
        private async void DeviceInfoPage_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadDeviceInfoAsync();
        }

        private void navigateBackButton_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService != null && NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }

        private void LoadTranslations()
        {
            TopBarTitleText.Text = LangResources.device_details;
            PageTitleText.Text = LangResources.device_details;
            DeviceLabelText.Text = LangResources.device;
            LastTestLabelText.Text = LangResources.last_test_done;
            AccessoriesLabelText.Text = LangResources.accessories;
            BatteryLabelText.Text = LangResources.battery;
            BatteryDescriptionText.Text = LangResources.battery_charge;
            PadsLabelText.Text = LangResources.pads;
            PadsDescriptionText.Text = LangResources.expiration_date;
        }

        private async Task LoadDeviceInfoAsync()
        {
            LoadingProgress.Visibility = Visibility.Visible;
            ErrorText.Visibility = Visibility.Collapsed;
            DeviceInfoContainer.Visibility = Visibility.Collapsed;

            try
            {
                // ConfigureAwait(false) makes everything after this await run off the UI thread,
                // so every control change, including the one in finally, goes through
                // Dispatcher.InvokeAsync.
                var info = await Globals.Client.TryGetDeviceViewerInfoAsync(_serial).ConfigureAwait(false);

                await Dispatcher.InvokeAsync(() =>
                {
                    if (info == null || info.success != 1)
                    {
                        ShowEmptyInfo();
                        // A null response shows "-" in place of a code; otherwise the numeric
                        // success value is appended.
                        ErrorText.Text = LangResources.error + " " + (info != null ? info.success.ToString() : "-");
                        ErrorText.Visibility = Visibility.Visible;
                        DeviceInfoContainer.Visibility = Visibility.Visible;
                        return;
                    }

                    PaintDeviceInfo(info);
                    DeviceInfoContainer.Visibility = Visibility.Visible;
                });
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    ShowEmptyInfo();
                    ErrorText.Text = ex.Message;
                    ErrorText.Visibility = Visibility.Visible;
                    DeviceInfoContainer.Visibility = Visibility.Visible;
                });
            }
            finally
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    LoadingProgress.Visibility = Visibility.Collapsed;
                });
            }
        }

        private void PaintDeviceInfo(DeviceViewerInfoResponse info)
        {
            // Each nullable field shows "-" when absent; a battery of 85 shows "85%", and the pads
            // date shows only year and month.
            LastTestDateText.Text = info.last_test_datetime.HasValue
                ? info.last_test_datetime.Value.ToString("yyyy-MM-dd HH:mm:ss")
                : "-";

            LastTestTypeText.Text = string.IsNullOrWhiteSpace(info.last_test_type)
                ? "-"
                : info.last_test_type;

            BatteryValueText.Text = info.battery_percent.HasValue
                ? info.battery_percent.Value + "%"
                : "-";

            PadsValueText.Text = info.pads_expiration_date.HasValue
                ? info.pads_expiration_date.Value.ToString("yyyy-MM")
                : "-";
        }

        private void ShowEmptyInfo()
        {
            LastTestDateText.Text = "-";
            LastTestTypeText.Text = "-";
            BatteryValueText.Text = "-";
            PadsValueText.Text = "-";
        }
    }
}
