/*
 * Finds the reader drive, unlocks it, checks its USB.cfg against the expected serial and opens the
 * task page on success. StartConnection runs the steps in order: SelectDrive sets
 * Globals.TorvaniaDrive, UnlockDevice runs off the UI thread, then the cfg file is read from that
 * drive and sent to Globals.Client. A failure in selection or unlock shows a message box. A failed
 * cfg check opens the deviceSNNotMatch dialog. The _fromProcess flag turns off back navigation.
 */
using MaterialDesignThemes.Wpf;
using RenlaRio.Tasks;
using BravoLin.Properties;
using BravoLin.Utils;
using Serilog;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Navigation;

namespace RenlaRio.Views
{
    /// <summary>
    /// Interaction logic for ConnectDevicePage.xaml
    /// </summary>
    public partial class ConnectDevicePage : Page
    {
        /// <summary>
        /// Only E_OK lets StartConnection continue; every other value leads to the same error
        /// message.
        /// </summary>
        enum IniErrors
        {
            E_UNKNOWN = 0,
            E_OK,
            E_MUST_SELECT_DRIVE,
            E_NOT_A_DRIVE,
            E_UNLOCKING
        }

        /// <summary>
        /// When true, the back and home handlers do nothing, so the user cannot leave the page by
        /// going back.
        /// </summary>
        private bool _fromProcess = false;
        public ConnectDevicePage()
        {
            InitializeComponent();


        }

        public ConnectDevicePage(bool fromProcess)
        {
            InitializeComponent();
            _fromProcess = fromProcess;

        }

        private void navigateBackButton_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService.CanGoBack && !_fromProcess)
            {
                NavigationService.GoBack();
            }


        }

        private void GoToHome(object send, RoutedEventArgs e)
        {
            if (NavigationService.CanGoBack && !_fromProcess)
            {
                NavigationService?.GoBack();


            }

        }

        /// <summary>
        /// Declared async void because it is an event handler, so no caller awaits it. Each branch
        /// hides the progress bar and enables the check button again.
        /// </summary>
        public async void StartConnection(object send, RoutedEventArgs e)
        {
            checkDevicePB.Visibility = Visibility.Visible;
            checDeviceButton.IsEnabled = false;
            IniErrors response = IniErrors.E_UNKNOWN;

            EnableProgress(true);

            // Runs on the UI thread because it may show a modal folder dialog.
            response = SelectDrive();
            if (response == IniErrors.E_OK)
            {                
                Console.WriteLine("Entrodesbloquear dispositivo");

                // Task.Run unwraps the inner Task<IniErrors>, so the unlock work runs on a
                // thread-pool thread while the page stays responsive.
                response = await Task.Run(() => UnlockDevice());
            }

            if (response == IniErrors.E_OK)
            {
                BravoLin.Utils.WebClient.Objects.Response.CheckCFGResponse checkResponse = null;
                try
                {
                    // The whole file is read into memory and sent to the check as raw bytes.
                    byte[] data = File.ReadAllBytes(Globals.TorvaniaDrive + "\\USB.cfg");
                
                    checkResponse = await Task.Run(() => { return Globals.Client.TryCheckDeviceCFG(data, Globals.CurrentDeviceSN); });
                }
                catch
                {
                    // An unreadable or missing USB.cfg leaves checkResponse null.
                }

                // Proceed on status 1, or on status 0 only when the returned serial equals the
                // expected one; anything else, a failed check (null) included, opens the mismatch
                // dialog.
                if(checkResponse != null && (checkResponse.Status == 1 || (checkResponse.Status == 0 && checkResponse.sn == Globals.CurrentDeviceSN)))
                {
                    checkDevicePB.Visibility = Visibility.Hidden;
                    checDeviceButton.IsEnabled = true;
                    NavigationService.Navigate(new ProgressTasksPage());
                    
                }
                else
                {
                    deviceSNNotMatch.IsOpen = true;
                    checkDevicePB.Visibility = Visibility.Hidden;
                    checDeviceButton.IsEnabled = true;
                }
            }
            else
            {
                // Shown for any failure in selection or unlock, with the current serial placed
                // between the two message parts.
                System.Windows.MessageBox.Show(LangResources.connect_err_msg1 + Globals.CurrentDeviceSN + LangResources.connect_err_msg2);
                checkDevicePB.Visibility = Visibility.Hidden;
                checDeviceButton.IsEnabled = true;
            }

            EnableProgress(false);

        }

        /// <summary>
        /// Picks the drive by itself only when exactly one ready drive has the TORVANIA100 label.
        /// For example, with two such drives the loop leaves Globals.TorvaniaDrive at the second
        /// one, the count is 2, and the user is still asked.
        /// </summary>
        private IniErrors SelectDrive()
        {
            IniErrors response = IniErrors.E_UNKNOWN;

            DriveInfo[] drives = DriveInfo.GetDrives();
            int numTorvaniaReader = 0;
            foreach (var drive in drives)
            {
                // IsReady is tested first, because reading VolumeLabel on a drive that is not
                // ready throws.
                if (drive.IsReady && drive.VolumeLabel == "TORVANIA100")
                {
                    numTorvaniaReader++;
                    Globals.TorvaniaDrive = drive.Name;
                }
            }
            if (numTorvaniaReader == 1)
            {
                return IniErrors.E_OK;
            }
            else
            using (var fbd = new FolderBrowserDialog())
            {
                fbd.RootFolder = Environment.SpecialFolder.MyComputer;
                DialogResult result = fbd.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    // The chosen path counts only when it equals a drive root exactly. For
                    // example, "E:\" matches, but "E:\Data" gives E_NOT_A_DRIVE.
                    var drives2 = DriveInfo.GetDrives();
                    response = IniErrors.E_NOT_A_DRIVE;
                    foreach (var item in drives2)
                    {
                        if (item.Name == fbd.SelectedPath)
                        {
                            Globals.TorvaniaDrive = fbd.SelectedPath;
                            response = IniErrors.E_OK;
                            break;
                        }
                    }

                }
                else if (result == System.Windows.Forms.DialogResult.Cancel)
                {
                    // Any dialog result other than OK or Cancel leaves E_UNKNOWN.
                    response = IniErrors.E_MUST_SELECT_DRIVE;

                }

            }
            return response;
        }

        private async Task<IniErrors> UnlockDevice()
        {
            IniErrors response = IniErrors.E_UNKNOWN;

            // ConfigureAwait(false) lets the rest continue off the UI context, which is fine
            // because it touches no controls.
            var res = await UnlockDeviceTasks.Unlock().ConfigureAwait(false);


            if (res == UnlockDeviceTasks.UnlockErrors.E_OK)
            {
                response = IniErrors.E_OK;

            }
            else
            {
                response = IniErrors.E_UNLOCKING;
            }

            return response;

        }

        /// <summary>
        /// true swaps the start button for the spinning progress button; false brings back the
        /// start button and collapses the progress one.
        /// </summary>
        private void EnableProgress(bool isEnable)
        {
            StartConnectionButton.Visibility = isEnable ? Visibility.Hidden : Visibility.Visible;
            ProgressButton.Visibility = isEnable ? Visibility.Visible : Visibility.Collapsed;

            ProgressCircle.IsIndeterminate = isEnable;
        }

        
    }

    
}
