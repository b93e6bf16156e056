/*
 * Lets a user type a device serial and, once a drive labelled TORVANIA100 is plugged in, checks
 * that device and shows its episodes. A five-second DispatcherTimer keeps TORVANIA100Connected
 * current and decides, together with the serial format, the mismatch dialog and isDeviceWorking,
 * whether the check button is enabled. A check picks the drive, unlocks it on a worker thread,
 * sends the drive's USB.cfg bytes and the serial to Globals.Client, and on acceptance uploads
 * episodes and lists them newest first. Any listed episode can then be downloaded as a PDF into
 * the user's Downloads folder and opened.
 */
using MaterialDesignThemes.Wpf;
using RenlaRio.Tasks;
using BravoLin.Properties;
using BravoLin.Utils;
using BravoLin.Utils.WebClient.Objects.Response;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace BravoLin.Views
{
    /// <summary>
    /// Lógica de interacción para CheckSerialManualy.xaml
    /// </summary>
    public partial class CheckSerialManualy : Page
    {
        /// <summary>
        /// Results of the check steps in onClickCheckDevice; any value other than E_OK opens the
        /// deviceSNNotMatch dialog and ends the check.
        /// </summary>
        private enum IniErrors
        {
            E_UNKNOWN,
            E_OK,
            E_MUST_SELECT_DRIVE,
            E_NOT_A_DRIVE,
            E_UNLOCKING,
            E_CONNECTION
        }

        private DispatcherTimer timer;
        private bool TORVANIA100Connected = false;
        /// <summary>
        /// Set to true when a check starts and reset only on the failure paths, so after an
        /// accepted check the button stays disabled while this page instance lives.
        /// </summary>
        private bool isDeviceWorking = false;

        public CheckSerialManualy()
        {
            // Named controls exist only after InitializeComponent, so the poll and resetView must
            // follow it.
            InitializeComponent();
            // The timer must be created here, before any Loaded event, because the Loaded handler
            // calls timer.Start without a null test.
            checkDeviceUSBConnection();
            resetView();
            // The poll runs only while the page is shown.
            Loaded += (s, e) => timer.Start();
            Unloaded += (s, e) => timer.Stop();
        }

        private void navigateBackButton_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }

        /// <summary>
        /// Starts the poll that keeps TORVANIA100Connected current. The first check runs only on the
        /// first tick, five seconds in, so until then the button stays disabled even with a valid
        /// serial.
        /// </summary>
        public async void checkDeviceUSBConnection()
        {
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(5);
            timer.Tick += checkUSB;
            timer.Start();
        }

        /// <summary>
        /// Each tick recounts drives labelled TORVANIA100 and re-evaluates the check button. IsReady
        /// is tested first because reading VolumeLabel on a drive that is not ready throws.
        /// </summary>
        private async void checkUSB(object sender, EventArgs e)
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            int torvania100Drives = 0;
            foreach (DriveInfo drive in drives)
            {
                if (drive.IsReady && drive.VolumeLabel == "TORVANIA100")
                {
                    torvania100Drives++;
                    Globals.TorvaniaDrive = drive.Name;
                }
            }

            TORVANIA100Connected = (torvania100Drives > 0) ? true : false;

            // All four conditions must hold; onSNInputChange uses the same expression so typing
            // and polling agree.
            checDeviceButton.IsEnabled = TORVANIA100Connected && CheckSN() && !deviceSNNotMatch.IsOpen && !isDeviceWorking;
        }

        private void onSNInputChange(object sender, EventArgs e)
        {
            checDeviceButton.IsEnabled = TORVANIA100Connected && CheckSN() && !deviceSNNotMatch.IsOpen && !isDeviceWorking;
        }

        private bool CheckSN()
        {
            // Matches "2007" followed by exactly five digits, e.g. "200712345" passes, while
            // "20071234" (four digits) or "2007123456" (six) fail.
            string pattern = "^2007\\d{5}$";
            return Regex.IsMatch(snInput.Text, pattern);
        }


        /// <summary>
        /// Returns E_OK only for exactly one TORVANIA100 drive; zero, or two or more, give
        /// E_MUST_SELECT_DRIVE. It also refreshes Globals.TorvaniaDrive, the drive USB.cfg is read
        /// from.
        /// </summary>
        private IniErrors SelectDrive()
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            int torvania100Drives = 0;
            foreach (DriveInfo drive in drives)
            {
                if (drive.IsReady && drive.VolumeLabel == "TORVANIA100")
                {
                    torvania100Drives++;
                    Globals.TorvaniaDrive = drive.Name;
                }
            }

            if (torvania100Drives == 1)
                return IniErrors.E_OK;

            return IniErrors.E_MUST_SELECT_DRIVE;
        }

        private async Task<IniErrors> UnlockDevice()
        {
            IniErrors iniError = IniErrors.E_UNKNOWN;
            Console.WriteLine("entro a desbloquear");
            // Only UnlockErrors.E_OK maps to E_OK; every other unlock result becomes E_UNLOCKING.
            // ConfigureAwait(false) is harmless here because this method touches no controls.
            if (await UnlockDeviceTasks.Unlock().ConfigureAwait(false) == UnlockDeviceTasks.UnlockErrors.E_OK)
            {
                iniError = IniErrors.E_OK;

            }
            else
            {
                iniError = IniErrors.E_UNLOCKING;
            }

            return iniError;
        }

        private void onTextInputKeyPressed(object sender, KeyEventArgs e)
        {
            // Enter behaves like the button only while the button is enabled, so the same four
            // gating conditions apply.
            if (checDeviceButton.IsEnabled && e.Key == Key.Return)
            {
                onClickCheckDevice(null, null);
            }
        }

        private async void onClickCheckDevice(object sender, RoutedEventArgs e)
        {
            // The flag and the disabled button block a second check from the poll or the Enter key
            // while this one runs.
            isDeviceWorking = true;
            Globals.CurrentDeviceSN = snInput.Text;
            CurrentDeviceSN.Text = snInput.Text;
            checkDevicePB.Visibility = Visibility.Visible;
            checDeviceButton.IsEnabled = false;
            IniErrors iniError = IniErrors.E_UNKNOWN;
            // Unlocking is attempted only when exactly one TORVANIA100 drive was found, so
            // Globals.TorvaniaDrive names that drive.
            iniError = SelectDrive();
            if (iniError == IniErrors.E_OK)
            {
                iniError = await Task.Run(() => UnlockDevice());
            }

            if (iniError == IniErrors.E_OK)
            {
                try
                {
                    // Llamar a la función principal y obtener el resultado
                    byte[] contenido = File.ReadAllBytes(Globals.TorvaniaDrive + @"\USB.cfg");
                    // The config bytes and the typed serial go to the server; only Status 1 counts
                    // as accepted, any other status opens the mismatch dialog.
                    var resultado = await Task.Run(() => Globals.Client.TryCheckDeviceCFG(contenido, Globals.CurrentDeviceSN));
                    if (resultado.Status == 1)
                    {
                        // The list is loaded before the upload so the user sees existing episodes
                        // while uploading, and every upload outcome below reloads it.
                        loadDeviceEpisodes(resultado.sn);
                        CurrentDeviceSN.Text = resultado.sn;
                        checkDevicePB.Visibility = Visibility.Hidden;
                        checkSNCard.Visibility = Visibility.Hidden;
                        uploadEpisodesCard.Visibility = Visibility.Visible;

                        DeviceInfoButtonContainer.Visibility = Visibility.Visible;
                        uploadingEpisodes.Visibility = Visibility.Visible;

                        EpidodeListContainer.Visibility = Visibility.Visible;
                        ErrorOnUpload.Visibility = Visibility.Hidden;
                        CorrectUploadText.Visibility = Visibility.Hidden;

                        var episodesStatus = await Task.Run(() => UploadEpisodeTasks.UploadEpisodes());
                        Log.AddInfo($"[MANUAL_EPISODE_UPLOAD_RESULT] sn={Globals.CurrentDeviceSN} result={episodesStatus}");
                        uploadingEpisodes.Visibility = Visibility.Hidden;

                        // Three outcomes: success, nothing to upload (a separate notice, not an
                        // error), and any other result shown as an upload error.
                        if (episodesStatus == UploadEpisodeTasks.EpisodesErrors.E_OK)
                        {
                            CorrectUploadText.Visibility = Visibility.Visible;
                            ErrorOnUpload.Visibility = Visibility.Hidden;
                            loadDeviceEpisodes(resultado.sn);
                        }
                        else if (episodesStatus == UploadEpisodeTasks.EpisodesErrors.E_NOT_FILES_FOUND)
                        {
                            CorrectUploadText.Visibility = Visibility.Hidden;
                            ErrorOnUpload.Visibility = Visibility.Hidden;
                            NoEpisodesToUploadText.Visibility = Visibility.Visible;
                            loadDeviceEpisodes(resultado.sn);
                        }
                        else
                        {

                            CorrectUploadText.Visibility = Visibility.Hidden;
                            ErrorOnUpload.Visibility = Visibility.Visible;
                            loadDeviceEpisodes(resultado.sn);
                        }

                    }
                    else
                    {
                        deviceSNNotMatch.IsOpen = true;
                        isDeviceWorking = false;
                    }
                }

                catch
                {
                    // Any exception from reading USB.cfg or from the server call is treated like a
                    // rejected serial.
                    deviceSNNotMatch.IsOpen = true;
                    isDeviceWorking = false;
                }
            }
            else
            {
                deviceSNNotMatch.IsOpen = true;
                isDeviceWorking = false;
            }



        }

        private async void loadDeviceEpisodes(string serial)
        {
            episodeListProgressbar.Visibility = Visibility.Visible;

            // The request runs on a pool thread, but the await resumes on the UI thread, so the
            // controls below can be set directly.
            var episodes = await Task.Run(() => Globals.Client.TryGetEpisodeListAsync(Globals.CurrentDeviceSN));
            if (episodes.success == 1){
                List<DeviceEpisodeData> episodeList = episodes.episodes;
                // Ascending sort then Reverse gives newest first: times 1, 3, 2 become 1, 2, 3 and
                // then 3, 2, 1.
                episodeList.Sort((x, y) => x.episodeTime.CompareTo(y.episodeTime));
                episodeList.Reverse();

                episodeListProgressbar.Visibility = Visibility.Hidden;
                EpisodesListView.ItemsSource = episodeList;
                TotalEpisodesText.Text = episodeList.Count().ToString();
                listRequestErrorCodeText.Visibility = Visibility.Hidden;
            }
            else
            {
                episodeListProgressbar.Visibility = Visibility.Hidden;
                listRequestErrorCodeText.Visibility = Visibility.Visible;
                // The failure text carries the numeric success code so the user can report it.
                listRequestErrorCodeText.Text = LangResources.episode_list_request_err + " " + episodes.success.ToString();
            }
        }

        public void resetView()
        {
            // Initial state: only the serial card is visible and the input has focus.
            checkDevicePB.Visibility = Visibility.Hidden;
            checkSNCard.Visibility = Visibility.Visible;
            uploadEpisodesCard.Visibility = Visibility.Hidden;
            DeviceInfoButtonContainer.Visibility = Visibility.Hidden;
            EpidodeListContainer.Visibility = Visibility.Hidden;
            CorrectUploadText.Visibility = Visibility.Hidden;
            ErrorOnUpload.Visibility = Visibility.Hidden;
            snInput.Focus();
        }

        private void onViewDeviceInfoClick(object sender, RoutedEventArgs e)
        {
            // Prefers the global serial and falls back to the displayed one; with both blank
            // nothing happens.
            string currentSerial = !string.IsNullOrWhiteSpace(Globals.CurrentDeviceSN)
                ? Globals.CurrentDeviceSN
                : CurrentDeviceSN.Text;

            if (string.IsNullOrWhiteSpace(currentSerial))
                return;

            NavigationService?.Navigate(new DeviceInfoPage(currentSerial));
        }

        private void onSnModalBtnClick(object sender, RoutedEventArgs e)
        {
            // Closing the dialog lets the next poll tick or text change re-enable the button.
            deviceSNNotMatch.IsOpen = false;
            checkDevicePB.Visibility = Visibility.Hidden;
        }

        private async void onGetEpisodeFileClick(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            // A click on a row's download button carries the episode in its Tag; any other sender
            // falls to the current list selection.
            if (button != null && button.Tag is DeviceEpisodeData episode){
                EpisodesListView.SelectedItem = null;
                episode = (DeviceEpisodeData)((Button)e.Source).Tag;
                getSelectedEpisodeFile(episode);
            }
            else
            {
                // Si no es de la columna de descarga manual solo ocurrira un evento cuando se clique en un nuevo elemento
                if (EpisodesListView.SelectedItem is DeviceEpisodeData selectedEpisode)
                {
                    getSelectedEpisodeFile(selectedEpisode);
                }
            }


        }

        private async void showSnackBar(string msg)
        {

            // Errors are logged and shown through the dispatcher because callers may run off the
            // UI thread.
            Log.AddError("Error durante el procesp de descarga del episodio" + msg);
            await this.Dispatcher.InvokeAsync(() =>
            {
                // Shown for eight seconds with no action; the true flag keeps a repeated error
                // from being merged with an earlier identical message.
                MySnackbar.MessageQueue?.Enqueue(LangResources.error_onEpisodeDownload + ": " + msg,
                    null,
                    null,
                    null,
                    false,
                    true,
                    TimeSpan.FromSeconds(8));
            });
        }

        private async void getSelectedEpisodeFile(DeviceEpisodeData episode)
        {
            try
            {
                Log.AddInfo("Inicio de descarga del episodio: " + episode?.ToString() + " SN: " + Globals.CurrentDeviceSN);
                episode.isDownloading = true;
                string episodeId = episode.episodeID;
                // ConfigureAwait(false) lets the rest run off the UI thread, which is why the
                // success message below goes through the dispatcher.
                byte[] file = await Globals.Client.TryGetEpisodePDFAsync(episodeId).ConfigureAwait(false);

                string SourceFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                SourceFolder = Path.Combine(SourceFolder, "Downloads");

                // The name joins serial, the upload time to the second and the episode ID, so
                // repeat downloads of one episode map to the same file.
                string filename = episode.serial + "_" + episode.uploadTime.ToString("yyyyMMddHHmmss_") + episode.episodeID + ".pdf";
                string filePath = Path.Combine(SourceFolder, filename);
                // An existing file is kept and not overwritten; it is still opened below.
                if (!File.Exists(filePath))
                {
                    File.WriteAllBytes(filePath, file);
                }
                // The shell opens the PDF in its default associated program.
                Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
                episode.isDownloading = false;

                await this.Dispatcher.InvokeAsync(() =>
                {
                    MySnackbar.MessageQueue?.Enqueue("Archivo descargado correctamente");
                    });
            }

            catch (FileNotFoundException ex)
            {
                // Both not-found handlers must stay above the IOException handler because they
                // derive from it; the compiler rejects the opposite order.
                showSnackBar(ex.Message);
                Console.WriteLine("Error: El archivo no fue encontrado.");
            }
            catch (DirectoryNotFoundException ex)
            {
                showSnackBar(ex.Message);
                Console.WriteLine("Error: El directorio no fue encontrado.");
            }
            catch (UnauthorizedAccessException ex)
            {
                showSnackBar(ex.Message);
                Console.WriteLine("Error: No tienes permisos suficientes para acceder al archivo o directorio.");
            }
            catch (IOException ex)
            {
                showSnackBar(ex.Message);
                Console.WriteLine("Error: Ocurrió un problema al acceder al archivo.");
            }
            catch (Exception ex)
            {
                showSnackBar(ex.Message);
                Console.WriteLine("Error general: " + ex.Message);
            }

            // Clears the downloading flag on the error paths too, since the try sets it back only
            // on success.
            episode.isDownloading = false;
        }
    }
}
