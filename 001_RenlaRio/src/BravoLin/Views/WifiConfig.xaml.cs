/*
 * Drives a WPF page that writes a WiFi configuration onto a USB device found by its volume label,
 * then waits for a backend to confirm that the device joined the network. A five-second
 * DispatcherTimer polls the drives to enable the check button. onClickCheckDevice then selects the
 * drive, unlocks it off the UI thread and has the backend validate USB.cfg, and it reveals the
 * form only when the result is Ready. Form edits feed UpdateSaveButtonState. StartConnection
 * selects and unlocks the drive again, writes wifi.plain, cert.dat and the certificate copies,
 * uploads the setup and removes the unlock file. GoToWaitWifiSetUp then polls the backend until a
 * fresh WiFi sync with a matching SSID appears or the wait runs out, moving slideMain between its
 * steps, with Globals holding the shared drive, serial number and client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using WifiLibNet;
using System.ComponentModel;
using System.IO;
using RenlaRio.Tasks;
using Microsoft.Win32;
using System.Windows.Controls.Primitives;
using System.Text.RegularExpressions;
using BravoLin.Utils;
using MaterialDesignThemes.Wpf;
using Transitioner = MaterialDesignThemes.Wpf.Transitions.Transitioner;
using BravoLin.Properties;
using BravoLin.Utils.WebClient.Objects.Response;
using RenlaRio.Utils.WebClient.Objects;

namespace BravoLin.Views
{
    /// <summary>
    /// Lógica de interacción para WifiConfig.xaml
    /// </summary>
    public partial class WifiConfig : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Full path of the chosen .key file. UpdateSaveButtonState requires it for TLS, and
        /// StartConnection copies it to the drive's CERT folder as the client key.
        /// </summary>
        string selectedKEYFilePath;

        /// <summary>
        /// Each path property raises PropertyChanged with its own name. The backing fields are only
        /// read elsewhere, so every change to a path goes through these setters.
        /// </summary>
        public string SelectedKEYFilePath
        {
            get { return selectedKEYFilePath; }
            set { this.selectedKEYFilePath = value; this.OnPropertyChanged("SelectedKEYFilePath"); }
        }

        /// <summary>
        /// Path of the CA certificate for TLS. It is required before saving and is copied to the
        /// drive as client_router_ca.der.
        /// </summary>
        string selected_client_router_CA_FilePath;

        public string Selected_client_router_CA_FilePath
        {
            get { return selected_client_router_CA_FilePath; }
            set { this.selected_client_router_CA_FilePath = value; this.OnPropertyChanged("Selected_client_router_CA_FilePath"); }
        }

        /// <summary>
        /// Path of the client certificate for TLS. It is copied to the drive as client_router.crt.
        /// </summary>
        string selected_client_router_FilePath;

        public string Selected_client_router_FilePath
        {
            get { return selected_client_router_FilePath; }
            set { this.selected_client_router_FilePath = value; this.OnPropertyChanged("Selected_client_router_FilePath"); }
        }

        /// <summary>
        /// Path of the PEAP certificate. It is copied under the same client_router_ca.der name that
        /// the TLS CA uses.
        /// </summary>
        string selected_PEAP_certificate_FilePath;

        public string Selected_PEAP_certificate_FilePath
        {
            get { return selected_PEAP_certificate_FilePath; }
            set { this.selected_PEAP_certificate_FilePath = value; this.OnPropertyChanged("Selected_PEAP_certificate_FilePath"); }
        }

        /// <summary>
        /// True only while GoToWaitWifiSetUp is polling. A success or GoToWifiSetUp clears it, and
        /// the timeout branch runs only when it is still true after the loop.
        /// </summary>
        bool isWaitingWifiCheck = false;



        string selectedSSID;
        string deviceMac;
        /// <summary>
        /// scanWifi fills networks, networks_SSID and networks_Signal in the same order, so an
        /// index into the bound SSID list also indexes networks. onWifiSelectorChanged relies on
        /// this.
        /// </summary>
        WifiLibNet.WifiNetworks.WLAN_AVAILABLE_NETWORK[] networks;
        List<string> networks_SSID;
        List<UInt32> networks_Signal;


        /// <summary>
        /// Constructor.
        /// </summary>
        public WifiConfig()
        {
            // InitializeComponent must run first because the scan and the drive check write to
            // named controls.
            InitializeComponent();
            scanWifi();
            checkDeviceUSBConnection();
            // Calling checkUSB directly sets the check button state at once, rather than after the
            // timer's first five-second tick.
            checkUSB(null, null);
            // The poll pauses while the page is not shown and resumes unless Ready stopped it.
            Unloaded += (s, e) => { resumeTimer = timer.IsEnabled; timer.Stop(); };
            Loaded += (s, e) => { if (resumeTimer) timer.Start(); };
            
        }

        /// <summary>
        /// Created in checkDeviceUSBConnection. It is stopped when the device check reports Ready
        /// and is paused or resumed by the Unloaded and Loaded handlers.
        /// </summary>
        DispatcherTimer timer;
        /// <summary>
        /// Records whether the timer was running at unload, so Loaded restarts it only in that
        /// case. Once Ready has stopped the timer, it stays false.
        /// </summary>
        bool resumeTimer = false;



 
        /// <summary>
        /// detecta el USB y activa el boton de configurar cuando este listo
        /// </summary>
        async public void checkDeviceUSBConnection()
        {



            //Timer
            timer = new DispatcherTimer();
            // A DispatcherTimer raises Tick on the UI thread, so checkUSB may set control
            // properties directly.
            timer.Interval = TimeSpan.FromSeconds(5);
            timer.Tick += checkUSB;
            timer.Start();


        }


        /// <summary>
        /// Enables the check button when at least one ready drive has the expected volume label,
        /// and stores the last such drive in Globals.TorvaniaDrive. Unlike SelectDrive, it accepts
        /// two or more matches, so the button can be enabled while SelectDrive later returns
        /// E_MUST_SELECT_DRIVE.
        /// </summary>
        private async void checkUSB(object sender, EventArgs e)
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            int torvania100Drives = 0;

            //seleccionamos el dispositivo
            foreach (DriveInfo drive in drives)
            {
                // IsReady is tested first because reading VolumeLabel on a drive that is not ready
                // throws IOException.
                if (drive.IsReady == true && drive.VolumeLabel == "TORVANIA100")
                {
                    torvania100Drives++;
                    Globals.TorvaniaDrive = drive.Name;
                }
            }

            if (torvania100Drives > 0)
            {
                checDeviceButton.IsEnabled = true;
            }
            else
            {
                checDeviceButton.IsEnabled = false;

            }




        }


        /// <summary>
        /// Shows the progress bar and disables the button, selects the drive again, unlocks it,
        /// then sends USB.cfg to the backend and maps the reply to a CheckCFGResult. If drive
        /// selection or unlocking fails, no request is made and none of the result branches run.
        /// </summary>
        private async void onClickCheckDevice(object sender, RoutedEventArgs e)
        {
            checkDevicePB.Visibility = Visibility.Visible;
            checDeviceButton.IsEnabled = false;

            IniErrors err = IniErrors.E_UNKNOWN;

            err = SelectDrive();

            if (err == IniErrors.E_OK)
            {
          
                // Task.Run keeps the unlock work off the UI thread while the handler awaits it.
                err = await Task.Run(() => UnlockDevice());
            }


            if (err == IniErrors.E_OK)
            {
                CheckCFGResult result;

                try
                {
                    // USB.cfg is read from the drive root. A missing file, or any exception thrown
                    // by the request, reaches the catch and becomes ParserError.
                    byte[] contenido = File.ReadAllBytes(Globals.TorvaniaDrive + "\\USB.cfg");



                    CheckCFGResponse response = await Task.Run(() => Globals.Client.TryCheckDeviceCFG(contenido, Globals.CurrentDeviceSN));
                    // Status 1 chooses Ready or SyncNeeded from updateCFG, and then a Priority of
                    // 2 or lower overrides either one with ChangeGroup. Status 4 gives SNNotMatch
                    // and any other status gives RequestError. Example: status 1, updateCFG true
                    // and Priority 3 give Ready; the same reply with Priority 2 gives ChangeGroup.
                    switch (response.Status)
                    {
                        case 1:
                            if (response.updateCFG == true) { result = CheckCFGResult.Ready; } else { result = CheckCFGResult.SyncNeeded; }
                            if (response.Priority <= 2) { result = CheckCFGResult.ChangeGroup; }
                            break;
                        case 4:
                            result = CheckCFGResult.SNNotMatch;
                            break;
                        default:
                            result = CheckCFGResult.RequestError;
                            break;

                    }
                }
                catch
                {
                    result = CheckCFGResult.ParserError;
                }





                // Only Ready stops the USB timer and reveals the form. Every other result opens a
                // dialog and leaves the timer running, so checkUSB sets the check button's enabled
                // state again on its next tick.
                if (result == CheckCFGResult.Ready)
                {
                    timer.Stop(); //paramos el timner
                    checkDevicePB.Visibility = Visibility.Collapsed;
                    step2Buttons.Visibility = Visibility.Visible;
                    formInputRow.Visibility = Visibility.Visible;
                    advSettings.Visibility = Visibility.Visible;


                    checDeviceButton.Visibility = Visibility.Collapsed;

                }
                else if (result == CheckCFGResult.SyncNeeded)
                {
                    checkDevicePB.Visibility = Visibility.Collapsed;
                    step2Buttons.Visibility = Visibility.Collapsed;
                    formInputRow.Visibility = Visibility.Collapsed;
                    advSettings.Visibility = Visibility.Collapsed;

                    syncNeededModal.IsOpen = true;

                }
                else if (result == CheckCFGResult.ChangeGroup)
                {
                    checkDevicePB.Visibility = Visibility.Collapsed;
                    step2Buttons.Visibility = Visibility.Collapsed;
                    formInputRow.Visibility = Visibility.Collapsed;
                    advSettings.Visibility = Visibility.Collapsed;

                    changeGroupModal.IsOpen = true;
                }
                else if (result == CheckCFGResult.RequestError)
                {
                    checkDevicePB.Visibility = Visibility.Collapsed;
                    step2Buttons.Visibility = Visibility.Collapsed;
                    formInputRow.Visibility = Visibility.Collapsed;
                    advSettings.Visibility = Visibility.Collapsed;

                    errorOnCFGRequest.IsOpen = true;
                }
                else if (result == CheckCFGResult.SNNotMatch)
                {
                    checkDevicePB.Visibility = Visibility.Collapsed;
                    step2Buttons.Visibility = Visibility.Collapsed;
                    formInputRow.Visibility = Visibility.Collapsed;
                    advSettings.Visibility = Visibility.Collapsed;

                    deviceSNNotMatch.IsOpen = true;

                }
                else if (result == CheckCFGResult.ParserError)
                {
                    checkDevicePB.Visibility = Visibility.Collapsed;
                    step2Buttons.Visibility = Visibility.Collapsed;
                    formInputRow.Visibility = Visibility.Collapsed;
                    advSettings.Visibility = Visibility.Collapsed;
                    errorOnCFGPArser.IsOpen = true;
                }
            }


        }


        /// <summary>
        /// Opens the device list for the current device's program and group in the default browser,
        /// using the ids from Globals.CurrentDevice, then leaves the page through GoToHome.
        /// </summary>
        private void openRDN(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://rdn.vendor.example/programs/" + Globals.CurrentDevice.program.id + "/groups/" + Globals.CurrentDevice.group.id + "/devices");
            GoToHome(sender, e); //go to main page

        }

        /// <summary>
        /// The storyboard is begun as controllable so that StopRescanAnimation can halt it later.
        /// scanWifi calls that stop itself, two seconds after a completed scan or at once when no
        /// adapter is found.
        /// </summary>
        private void onClickRescan(object sender, RoutedEventArgs e)
        {
            // Iniciar animación
            Storyboard sb = (Storyboard)FindResource("RotateAnimation");
            PackIcon icon = (PackIcon)rescanButton.FindName("icon");
            if (sb != null && icon != null)
            {
                sb.Begin(icon, true);
            }

            scanWifi();

            // Detener la animación cuando estén hechos com scanWifi();
        }

        /// <summary>
        /// Stop only affects a storyboard begun as controllable on the same icon. Any exception,
        /// such as FindResource not finding the key, is swallowed, so ending the animation never
        /// interrupts the scan.
        /// </summary>
        private void StopRescanAnimation()
        {
            try
            {
                Storyboard sb = (Storyboard)FindResource("RotateAnimation");
                PackIcon icon = (PackIcon)rescanButton.FindName("icon");
                if (sb != null && icon != null)
                {
                    sb.Stop(icon);
                }
            }
            catch { }
        }


        /// <summary>
        /// Rebuilds the three parallel scan collections from scratch, then queries each wireless
        /// interface in turn on the UI thread. A nonzero enumeration result or an empty interface
        /// list leaves the combo box empty and disabled, while manual SSID entry and the security
        /// choice stay enabled.
        /// </summary>
        async private void scanWifi()
        {
            Scanner scanner = new Scanner();
            WifiInterfaces.WLAN_INTERFACE_INFO[] current_Interface;
            networks_SSID = new List<string>();
            networks_Signal = new List<UInt32>();
            networks = new WifiNetworks.WLAN_AVAILABLE_NETWORK[] { };

            int enumResult = scanner.EnumerateInterfaces(out current_Interface);
            if (enumResult != 0 || current_Interface == null || current_Interface.Length == 0)
            {
                // Sin adaptador WiFi detectado o escaneo fallido
                Console.WriteLine("[WIFI_SCAN] No se ha detectado adaptador WiFi en el PC");
                Log.AddInfo($"[WIFI_SCAN] no_wifi_adapter enumResult={enumResult}");
                availableWifiComboBox.ItemsSource = networks_SSID;
                availableWifiComboBox.IsEnabled = false;
                SSIDInput.IsEnabled = true;
                securityComboBox.IsEnabled = true;
                StopRescanAnimation();
                return;
            }

            foreach (WifiInterfaces.WLAN_INTERFACE_INFO wifiInterface in current_Interface)
            {
                Console.WriteLine(wifiInterface.strInterfaceDescription + "----------");

                // An interface whose network listing fails, either with a nonzero result or a null
                // array, is skipped, and entries already added from other interfaces remain.
                if (scanner.ListAvailableNetWorks(out WifiNetworks.WLAN_AVAILABLE_NETWORK[] found, wifiInterface.InterfaceGuid) == 0 && found != null)
                {
                    List<string> filtro = new List<string>();
                    filtro.Add("WPA Enterprise");
                    filtro.Add("WPA PSK");
                    filtro.Add("WPA2 Enterprise");
                    filtro.Add("WPA2 PSK");

                    // Only WPA/WPA2 PSK and Enterprise networks are kept. Duplicates by SSID
                    // collapse to the first entry in scan order. SSIDs and networks collect
                    // across all interfaces in the same order.
                    found = found
                        .Where(item => filtro.Contains(Constants.GetAuthAlg(item.dot11DefaultAuthAlgorithm)))
                        .ToArray()                      // mantener determinismo para GroupBy
                        .GroupBy(x => x.dot11Ssid.ucSSID)
                        .Select(group => group.First())   // opcional: elegir el "primero"
                        .ToArray();                     // o .ToList()

                    // Duplicates are removed only within each interface's list, so an SSID seen by
                    // two adapters is added twice. networks and networks_SSID still grow in step,
                    // which keeps their indexes aligned.
                    networks = networks.Concat(found).ToArray();
                    foreach (WifiNetworks.WLAN_AVAILABLE_NETWORK network in found)
                    {
                        networks_SSID.Add(network.dot11Ssid.ucSSID);
                        networks_Signal.Add(network.wlanSignalQuality);
                    }
                }
            }

            // Assigning the new list to ItemsSource is what refreshes the combo box, since a
            // List<string> raises no change notifications.
            availableWifiComboBox.ItemsSource = networks_SSID;

            availableWifiComboBox.IsEnabled = networks_SSID.Count > 0;
            SSIDInput.IsEnabled = true;
            securityComboBox.IsEnabled = true;

            // The delay only keeps the rescan icon spinning for two more seconds, because the
            // lists are already complete.
            await Task.Delay(2000);

            StopRescanAnimation();


        }



        private void GoBack_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.GoBack();
        }

        /// <summary>
        /// On confirm, stores the full path for StartConnection and shows only the text after the
        /// last backslash, so C:\certs\dev.key shows as dev.key. Cancelling leaves any earlier
        /// choice untouched.
        /// </summary>
        private void selected_KEYFilePath_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Archivos de texto (*.key)|*.key";
            if (openFileDialog.ShowDialog() == true)
            {
                // Obtiene la ruta del archivo seleccionado

                string filePath = openFileDialog.FileName;
                SelectedKEYFilePath = filePath;

                Console.WriteLine("fichero seleccionado" + selectedKEYFilePath);

                // Actualiza el TextBox con la ruta

                // Separa la ruta por barra invertida
                string[] pathParts = filePath.Split('\\');

                Console.WriteLine(pathParts);
                KEY_CERT_TextBox.Text = pathParts[pathParts.Length - 1];
                UpdateSaveButtonState();


            }

        }

        /// <summary>
        /// Files that FileAnalyzer reports as text are refused with errorOnCertificateDialog. The
        /// path is not stored, so the previous selection and the save-button state stay as they
        /// were.
        /// </summary>
        private void selectFile_client_router_CA_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Archivos de certificado (*.crt, *.der)|*.crt;*.der";
            if (openFileDialog.ShowDialog() == true)
            {

                                
                string filePath = openFileDialog.FileName;

                FileAnalyzer auxCertAnalyzer = new FileAnalyzer();
                if(auxCertAnalyzer.IsTextFile(filePath))
                {
                    errorOnCertificateDialog.IsOpen = true;
                    return;
                  
                }

                Selected_client_router_CA_FilePath = filePath;
                string[] pathParts = filePath.Split('\\');

                Console.WriteLine(pathParts);
                AC_CERT_TextBox.Text = pathParts[pathParts.Length - 1];
                UpdateSaveButtonState();


            }
        }

        /// <summary>
        /// This picker applies the opposite test to the CA and PEAP pickers: a file is accepted
        /// only when FileAnalyzer reports it as text.
        /// </summary>
        private void selectFile_client_router_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Archivos de certificado (*.crt, *.der)|*.crt;*.der";
            if (openFileDialog.ShowDialog() == true)
            {

                
                string filePath = openFileDialog.FileName;

                FileAnalyzer auxCertAnalyzer = new FileAnalyzer();
                if (!auxCertAnalyzer.IsTextFile(filePath))
                {
                    errorOnCertificateDialog.IsOpen = true;
                    return;

                }

                Selected_client_router_FilePath = filePath;
                string[] pathParts = filePath.Split('\\');

                Console.WriteLine(pathParts);
                USER_CERT_TextBox.Text = pathParts[pathParts.Length - 1];
                UpdateSaveButtonState();


            }
        }

        /// <summary>
        /// Refuses files that FileAnalyzer reports as text. An accepted path is shown by its file
        /// name and later copied to the drive under the CA file name.
        /// </summary>
        private void selectFile_PEAP_Certificate(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Archivos de certificado (*.crt, *.der)|*.crt;*.der";
            if (openFileDialog.ShowDialog() == true)
            {

                string filePath = openFileDialog.FileName;

                FileAnalyzer auxCertAnalyzer = new FileAnalyzer();
                if (auxCertAnalyzer.IsTextFile(filePath))
                {
                    errorOnCertificateDialog.IsOpen = true;
                    return;

                }

                Selected_PEAP_certificate_FilePath = filePath;
                string[] pathParts = filePath.Split('\\');

                Console.WriteLine(pathParts);
                PEAP_AC_Cert.Text = pathParts[pathParts.Length - 1];
                UpdateSaveButtonState();


            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The setters pass their names explicitly. CallerMemberName fills in the name only when a
        /// caller omits it.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] String propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// secondOProtocol index 0 shows the TLS panel and any other index shows the PEAP panel.
        /// The null check covers the handler firing while InitializeComponent is still building the
        /// page, before TLSConfig exists.
        /// </summary>
        private void onSecondSecurytiTypeChange(object sender, RoutedEventArgs e)
        {
            if (TLSConfig != null)
            {
                if (secondOProtocol.SelectedIndex == 0)
                {

                    TLSConfig.Visibility = Visibility.Visible;
                    PEAPconfig.Visibility = Visibility.Collapsed;
                }
                else
                {
                    TLSConfig.Visibility = Visibility.Collapsed;
                    PEAPconfig.Visibility = Visibility.Visible;
                }

                UpdateSaveButtonState();
            }


        }

        /// <summary>
        /// Shared by the form inputs so that every edit runs the validation again.
        /// </summary>
        private void onInputChange(object sender, RoutedEventArgs e)
        {
            UpdateSaveButtonState();
        }

        /// <summary>
        /// Re-enables the security box, which onWifiSelectorChanged disables after a network is
        /// picked from the scan.
        /// </summary>
        private void onSSIDChange(object sender, RoutedEventArgs e)
        {
            securityComboBox.IsEnabled = true;
            UpdateSaveButtonState();
        }

        /// <summary>
        /// The bounds checks keep the combo index inside networks, which runs parallel to the bound
        /// SSID list. An index past the end of networks returns early instead of reading another
        /// entry.
        /// </summary>
        private void onWifiSelectorChanged(object sender, RoutedEventArgs e)
        {
            if (availableWifiComboBox == null || availableWifiComboBox.SelectedIndex < 0 || networks == null)
                return;
            if (availableWifiComboBox.SelectedIndex >= networks.Length)
                return;

            SSIDInput.Text = availableWifiComboBox.SelectedValue?.ToString();
            try
            {
                string sec = WifiLibNet.Constants.GetAuthAlg(networks[availableWifiComboBox.SelectedIndex].dot11DefaultAuthAlgorithm);

                // Scanned WEP maps to item 0, WPA and WPA2 Enterprise to item 2, and every other
                // algorithm to item 1, matching the securityComboBox item order.
                int selectorIndex = 1; //por defecto WPA/WPA2
                if (sec == "WEP")
                {
                    selectorIndex = 0;

                }
                else if (sec == "WPA Enterprise" || sec == "WPA2 Enterprise")
                {
                    selectorIndex = 2;
                }

                securityComboBox.SelectedIndex = selectorIndex;
                // Locking the box stops the security type taken from the scan from being changed
                // by hand. onSSIDChange unlocks it again.
                securityComboBox.IsEnabled = false;
            }
            catch {
                Console.WriteLine("error de sincronización con el indice del Wifi");
                Log.AddInfo($"[WIFI_SELECTOR_ERROR] selectedIndex={availableWifiComboBox.SelectedIndex} networks_null={networks == null}");
            }



        }

        /// <summary>
        /// Sets the enabled state of both save buttons from the security choice, and index 0 also
        /// shows the WEP warning. For index 2 with TLS, it needs the SSID, all three file paths and
        /// a key password. For index 2 with PEAP, it needs the SSID, the PEAP certificate, a user
        /// e-mail and a user password. Any other index needs the SSID and a WiFi password. Each
        /// password is read from whichever of its two boxes is visible.
        /// </summary>
        private void UpdateSaveButtonState()
        {

            
            string ssid_texto = SSIDInput.Text;
            string password_texto = HiddenPassBox?.Text;


            bool isValid = false;

            if(securityComboBox.SelectedIndex == 0)
            {
                WepWarning.Visibility = Visibility.Visible;
            }
            else
            {
                WepWarning.Visibility = Visibility.Collapsed;
            }

            // Lógica de validación (igual a la anterior)

            if (securityComboBox.SelectedIndex == 2)
            {



                if (secondOProtocol.SelectedIndex == 0)
                {

                    isValid = !string.IsNullOrEmpty(ssid_texto) &&
                        !string.IsNullOrEmpty(selectedKEYFilePath) &&
                        !string.IsNullOrEmpty(selected_client_router_CA_FilePath) &&
                        !string.IsNullOrEmpty(selected_client_router_FilePath);

                    isValid = isValid && (HiddenKeyPassBox.IsVisible ? !string.IsNullOrEmpty(HiddenKeyPassBox.Text) : !string.IsNullOrEmpty(KeyPassBox.Password));
                }
                else
                {
                    isValid = !string.IsNullOrEmpty(ssid_texto) &&
                        !string.IsNullOrEmpty(Selected_PEAP_certificate_FilePath) &&
                        !string.IsNullOrEmpty(userEmail.Text);

                    isValid = isValid && (userPasswordBox.IsVisible ? !string.IsNullOrEmpty(userPasswordBox.Text) : !string.IsNullOrEmpty(userPassword.Password));


                }

            }
            else
            {
                isValid = !string.IsNullOrEmpty(ssid_texto) &&
                    ( HiddenPassBox.IsVisible ? !string.IsNullOrEmpty(password_texto) : !string.IsNullOrEmpty(PassBox?.Password)  );
            }

            // The null check covers calls made while InitializeComponent is still creating the
            // controls.
            if (saveButton != null)
            {
                saveButton.IsEnabled = isValid;
                saveAndCheckButton.IsEnabled = isValid;
            }



        }

        /// <summary>
        /// Each call flips the dialog's state, so one handler both opens and closes it.
        /// handleWrongFileModal works the same way for the certificate error dialog.
        /// </summary>
        public void handlewifiSolutionsModal(object sender, RoutedEventArgs e)
        {
            errorSolutionsModal.IsOpen = !errorSolutionsModal.IsOpen;
        }

        public void handleWrongFileModal(object sender, RoutedEventArgs e) {

            errorOnCertificateDialog.IsOpen = !errorOnCertificateDialog.IsOpen;
        }



        /// <summary>
        /// Swaps between the masked userPassword and the plain userPasswordBox, copying the value
        /// across first so that the visible box always holds the current password.
        /// UpdateSaveButtonState and StartConnection read whichever box is visible.
        /// </summary>
        public void btnClick_ShowUserPass(object sender, RoutedEventArgs e)
        {
            // Alternar la visibilidad de la CheckBox
            if (userPassword.Visibility == Visibility.Visible)
            {
                userPasswordBox.Text = userPassword.Password;
                userPasswordBox.Visibility = Visibility.Visible;
                userPassword.Visibility = Visibility.Collapsed;

                EyeOnPw2.Visibility = Visibility.Visible;
                EyeOffPw2.Visibility = Visibility.Collapsed;


            }
            else
            {
                userPassword.Password = userPasswordBox.Text;
                userPassword.Visibility = Visibility.Visible;
                userPasswordBox.Visibility = Visibility.Collapsed;
                EyeOnPw2.Visibility = Visibility.Collapsed;
                EyeOffPw2.Visibility = Visibility.Visible;

            }
        }

        /// <summary>
        /// The same swap as for the user password, applied to the WiFi password boxes that
        /// StartConnection writes as pwd.
        /// </summary>
        public void btnClick_ShowPass(object sender, RoutedEventArgs e)
        {
            // Alternar la visibilidad de la CheckBox
            if (PassBox.Visibility == Visibility.Visible)
            {
                HiddenPassBox.Text = PassBox.Password;
                HiddenPassBox.Visibility = Visibility.Visible;
                PassBox.Visibility = Visibility.Collapsed;

                EyeOnPass.Visibility = Visibility.Visible;
                EyeOffPass.Visibility = Visibility.Collapsed;


            }
            else
            {
                PassBox.Password = HiddenPassBox.Text;
                PassBox.Visibility = Visibility.Visible;
                HiddenPassBox.Visibility = Visibility.Collapsed;
                EyeOffPass.Visibility = Visibility.Visible;
                EyeOnPass.Visibility = Visibility.Collapsed;

            }
        }
        /// <summary>
        /// Pressing saveButton writes only. Any other sender takes the write-and-check path.
        /// </summary>
        private void btnGenerarArchivo_Click(object sender, RoutedEventArgs e)
        {
            this.StartConnection(sender.Equals(saveButton));
            
            
        }

        /// <summary>
        /// The same swap applied to the key password boxes that StartConnection writes as key_pwd.
        /// </summary>
        public void btnClick_ShowKeyPass(object sender, RoutedEventArgs e)
        {
            // Alternar la visibilidad de la CheckBox
            if (KeyPassBox.Visibility == Visibility.Visible)
            {
                HiddenKeyPassBox.Text = KeyPassBox.Password;
                HiddenKeyPassBox.Visibility = Visibility.Visible;
                KeyPassBox.Visibility = Visibility.Collapsed;

                EyeOnPass2.Visibility = Visibility.Visible;
                EyeOffPass2.Visibility = Visibility.Collapsed;


            }
            else
            {
                KeyPassBox.Password = HiddenKeyPassBox.Text;
                KeyPassBox.Visibility = Visibility.Visible;
                HiddenKeyPassBox.Visibility = Visibility.Collapsed;
                EyeOffPass2.Visibility = Visibility.Visible;
                EyeOnPass2.Visibility = Visibility.Collapsed;

            }
        }

        /// <summary>
        /// Comprueba el DriverInfoList.
        /// Intenta desbloquear el dispositivo conectado.
        /// Escribe la configuración WiFi y los certificados en el dispositivo.
        /// </summary>
        public async void StartConnection(bool onlySave)
        {

            // The SSID is captured before any await, so the later upload uses the value that was
            // in the box when the write began.
            selectedSSID = SSIDInput.Text;
            string newSSID = SSIDInput.Text;


            // Only the pressed button shows a spinner, but both are disabled so a second write
            // cannot start while this one runs.
            if (onlySave)
            {
                saveButton.SetValue(ButtonProgressAssist.IsIndicatorVisibleProperty, true);
                saveButton.SetValue(ButtonProgressAssist.IsIndeterminateProperty, true);
                saveButton.IsEnabled = false;
                saveAndCheckButton.IsEnabled = false;
            }
            else
            {
                saveAndCheckButton.SetValue(ButtonProgressAssist.IsIndicatorVisibleProperty, true);
                saveAndCheckButton.SetValue(ButtonProgressAssist.IsIndeterminateProperty, true);
                saveAndCheckButton.IsEnabled = false;
                saveButton.IsEnabled = false;
            }



            IniErrors err = IniErrors.E_UNKNOWN;

            // If either the drive selection or the unlock fails, all writing is skipped and
            // control goes to the final else. That branch shows the device serial number in a
            // message and resets both buttons.
            err = SelectDrive();

            


            

            if (err == IniErrors.E_OK)
            {
                Console.WriteLine("Entrodesbloquear dispositivo");
                err = await Task.Run(() => UnlockDevice());
            }

            if (err == IniErrors.E_OK)
            {

                //escribimos el fichero wifi.plain USBSYNC 2.0
                try
                {
                    // wifi.plain has one key:value field per line in a fixed order: eap, ssid,
                    // pwd, key_pwd, eap_cnf, eap_pass, advs, ip, mask, gateway, pdns, sdns.
                    string PLAIN_filepath = "//wifi.plain";
                    string CERT_filename = "//cert.dat";
                    using (StreamWriter outputFile = new StreamWriter(Globals.TorvaniaDrive +PLAIN_filepath))
                    {
                        // eap becomes 1 for non-enterprise security, 2 for enterprise TLS and 3
                        // for enterprise PEAP, so the initial 0 is always overwritten.
                        string eap = "0";
                        if (securityComboBox.SelectedIndex == 2)
                        {
                            eap = secondOProtocol.SelectedIndex == 0 ? "2" : "3";
                        }
                        else eap = "1";

                       

                        outputFile.WriteLine("eap:" + eap);


                        outputFile.WriteLine("ssid:" + SSIDInput.Text);
                        // Every secret field is written whatever the security type, so a PSK setup
                        // still carries whatever the key and user password boxes hold.
                        if (PassBox.Visibility == Visibility.Visible)
                        {
                            outputFile.WriteLine("pwd:" + PassBox.Password);
                        }
                        else
                        {
                            outputFile.WriteLine("pwd:" + HiddenPassBox.Text);
                        }
                        outputFile.WriteLine("key_pwd:" + (KeyPassBox.Visibility == Visibility.Visible ? KeyPassBox.Password : HiddenKeyPassBox.Text));

                        // An empty e-mail is written as 0. The 0 is also put back into the
                        // textbox, so it shows on screen afterward.
                        if (userEmail.Text == "")
                            userEmail.Text = "0";
                        outputFile.WriteLine("eap_cnf:" + userEmail.Text);
                        outputFile.WriteLine("eap_pass:" + (userPassword.Visibility == Visibility.Visible ? userPassword.Password : userPasswordBox.Text));

                        // advs is 0 for automatic addressing and 1 for static. ip, mask and
                        // gateway are written in both cases, and an empty field becomes 000
                        // through FormatIpAddress.
                        outputFile.WriteLine(AutomaticIp.IsChecked == true ? "advs:0" : "advs:1");

                        outputFile.WriteLine("ip:" + FormatIpAddress(staticIP.Text));
                        outputFile.WriteLine("mask:" + FormatIpAddress(mask.Text));
                        outputFile.WriteLine("gateway:" + FormatIpAddress(gateWay.Text));

                        // Both DNS servers are fixed values, written in the same zero-padded form
                        // as the other addresses.
                        outputFile.WriteLine("pdns:008.008.008.008");
                        outputFile.WriteLine("sdns:208.067.222.222");

                        outputFile.Flush();
                        outputFile.Close();
                    }

                    // Make sure the directory exists   
                    if (!Directory.Exists(Globals.TorvaniaDrive + "CERT"))
                    {
                        Directory.CreateDirectory(Globals.TorvaniaDrive + "CERT");
                    }
                    //save file cert.dat
                    using (StreamWriter outputFile = new StreamWriter(Globals.TorvaniaDrive + "CERT" + CERT_filename))
                    {
                        // cert.dat is rewritten with the same three fixed lines on every save,
                        // whatever certificates are copied below.
                        outputFile.WriteLine("load_eap:0");
                        outputFile.Flush();
                        outputFile.WriteLine("load_tls:0");
                        outputFile.Flush();
                        outputFile.WriteLine("fp:");
                        outputFile.Flush();

                        outputFile.Close();
                    }
                    // The eye toggle on the waiting screen is shown here and collapsed again below
                    // for enterprise security, so only non-enterprise setups can reveal their
                    // password there.
                    passwordEyeButtonOff.Visibility = Visibility.Visible;
                    // escribimos los ficheros de password y key



                    string client_router_key_filename = "\\client_router_key.key";
                    string client_router_key_CA = "\\client_router_ca.der";
                    string client_router_key_crt = "\\client_router.crt";

                    // The three client certificate files are deleted first, so a non-enterprise or
                    // PEAP save leaves no TLS files from an earlier configuration on the drive.
                    if (File.Exists(Globals.TorvaniaDrive + "CERT" + client_router_key_filename))
                    {
                        //If file exists, delete it!
                        File.Delete(Globals.TorvaniaDrive + "CERT" + client_router_key_filename);
                    }
                    if (File.Exists(Globals.TorvaniaDrive + "CERT" + client_router_key_CA))
                    {
                        //If file exists, delete it!
                        File.Delete(Globals.TorvaniaDrive + "CERT" + client_router_key_CA);
                    }
                    if (File.Exists(Globals.TorvaniaDrive + "CERT" + client_router_key_crt))
                    {
                        //If file exists, delete it!
                        File.Delete(Globals.TorvaniaDrive + "CERT" + client_router_key_crt);
                    }


                    if (securityComboBox.SelectedIndex == 2)
                    {
                        Console.WriteLine("Ocultamos contraseña");
                        passwordEyeButtonOff.Visibility = Visibility.Collapsed;

                        if (secondOProtocol.SelectedIndex == 0)
                        {

                            FileAnalyzer auxCertAnalyzer = new FileAnalyzer();
                            // The text check is only written to the console. The three copies
                            // below run in either case.
                            bool isCA_txt = auxCertAnalyzer.IsTextFile(selected_client_router_CA_FilePath);
                            Console.WriteLine("Elclient CA es texto?: " + isCA_txt.ToString());
                            // Copies overwrite existing files. A source file that no longer exists
                            // raises FileNotFoundException, which is an IOException, so the outer
                            // catch turns it into ErrorModal.
                            File.Copy(selectedKEYFilePath, Globals.TorvaniaDrive + "CERT" + client_router_key_filename, true);
                            File.Copy(selected_client_router_CA_FilePath, Globals.TorvaniaDrive + "CERT" + client_router_key_CA, true);
                            File.Copy(selected_client_router_FilePath, Globals.TorvaniaDrive + "CERT" + client_router_key_crt, true);
                        }
                        else
                        {
                            // PEAP copies its single certificate under the CA file name.
                            File.Copy(selected_PEAP_certificate_FilePath, Globals.TorvaniaDrive + "CERT" + client_router_key_CA, true);

                        }

                    }



                    // Escribimos en los elementos de la pantalla de espera 
                    SSID_TextBlock.Text = SSIDInput.Text;
                    // SSID_TextBlock also serves as the expected SSID that GoToWaitWifiSetUp
                    // compares with the backend's value.
                    SN_TextBlock.Text = Globals.CurrentDeviceSN;

                    protocoloSeguridad_TextBlock.Text = securityComboBox.Text;

                    //cargamos la direccion mac del equipo
                    string file_path = "CERT\\mac.mac";
                    // mac.mac is read from the drive's CERT folder. If it cannot be read, the text
                    // -- is shown, stored and uploaded in its place.
                    string fileContents = "--";

                    try
                    {
                        fileContents = File.ReadAllText(Globals.TorvaniaDrive + file_path);
                    }
                    catch
                    {
                        Console.WriteLine("No hay fichero de mac");
                    }
                    deviceMac = fileContents;
                    MAC_TextBlock.Text = fileContents;

                    //se coge el original senpre del mismo lugar
                    string sourceFilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server_tls_ca.der");
                    // server_tls_ca.der always comes from the application's base directory and
                    // replaces any copy on the drive. If the source is missing, File.Copy throws
                    // FileNotFoundException and the save ends in ErrorModal.
                    string der_filepath = "\\server_tls_ca.der";
                    if (File.Exists(Globals.TorvaniaDrive + "CERT" + der_filepath))
                    {
                        //If file exists, delete it!
                        File.Delete(Globals.TorvaniaDrive + "CERT" + der_filepath);
                    }
                    File.Copy(sourceFilePath, Globals.TorvaniaDrive + "CERT" + der_filepath, true);

                    // Sends the serial number, the MAC text and the SSID captured at the start to
                    // the backend. The returned value is not used.
                    await Task.Run(() => Globals.Client.TryWifiSetupUpload(Globals.CurrentDeviceSN, fileContents, newSSID));



                    // Eliminamos el fichero de desbloqueo del dispositivo.
                    DeviceKeyResult key = await Globals.Client.TryGetDeviceUnlockKeyAsync(Globals.CurrentDeviceSN);
                    // The unlock file is named after the key that the backend returns, plus .dat.
                    // It is removed from the drive root only when the key request succeeds and the
                    // file exists.
                    if (key.Succeeded)
                    {
                        string unlockFilepath = System.IO.Path.Combine(Globals.TorvaniaDrive.Replace("\\", "//"), key.UnlockKey + ".dat");
                        if (File.Exists(unlockFilepath))
                        {
                            File.Delete(unlockFilepath);
                        }
                    }

                    // The save-only path goes straight to slide 5. The check path re-enables both
                    // buttons, shows the static-IP panel only when automatic IP is off, and moves
                    // to slide 1.
                    if (onlySave)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            saveButton.SetValue(ButtonProgressAssist.IsIndicatorVisibleProperty, false);
                            saveButton.SetValue(ButtonProgressAssist.IsIndeterminateProperty, false);
                            saveButton.IsEnabled = true;

                            slideMain.SelectedIndex = 5;

                        });
                    }
                    else
                    {

                        try
                        {
                            //Change interface

                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                saveAndCheckButton.SetValue(ButtonProgressAssist.IsIndicatorVisibleProperty, false);
                                saveAndCheckButton.SetValue(ButtonProgressAssist.IsIndeterminateProperty, false);
                                saveAndCheckButton.IsEnabled = true;
                                saveButton.IsEnabled = true;


                                waitingConfigAdvancedOptionsPAnel.Visibility = AutomaticIp.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;

                                slideMain.SelectedIndex = 1;
                            });


                        }
                        catch (IOException ex)
                        {
                            Console.WriteLine("Error al leer el archivo: " + ex.Message);


                            ErrorModal.IsOpen = true;
                        }

                    }
                }
                catch (IOException ex)
                {
                    Console.WriteLine("Error durante el proceso de grabado: " + ex.Message);


                    ErrorModal.IsOpen = true;
                }


            }
            else
            {


                // Reached when SelectDrive or UnlockDevice did not return E_OK. The message places
                // the device serial number between two localized strings.
                MessageBox.Show(LangResources.connect_err_msg1 + Globals.CurrentDeviceSN + LangResources.connect_err_msg2);

                saveAndCheckButton.SetValue(ButtonProgressAssist.IsIndicatorVisibleProperty, false);
                saveAndCheckButton.SetValue(ButtonProgressAssist.IsIndeterminateProperty, false);
                saveButton.SetValue(ButtonProgressAssist.IsIndicatorVisibleProperty, false);
                saveButton.SetValue(ButtonProgressAssist.IsIndeterminateProperty, false);
                saveAndCheckButton.IsEnabled = true;
                saveButton.IsEnabled = true;

            }


        }

        /// <summary>
        /// Polls the backend for up to 138 / 6 = 23 rounds. Each round fetches the device record
        /// off the UI thread and, unless it succeeds, waits 6 seconds, so the full wait is 23 × 6 =
        /// 138 seconds plus request time. The loop also ends early once isWaitingWifiCheck is
        /// cleared, either by success or by GoToWifiSetUp.
        /// </summary>
        private async void GoToWaitWifiSetUp(object send, RoutedEventArgs e)
        {
            Console.WriteLine("---------------- ha comenzado la cuenta atras ----------------");


            slideMain.SelectedIndex = 2;
            isWaitingWifiCheck = true;
            // The start time is taken before the first request. Only syncs stamped at or after it
            // count as proof of the new configuration.
            Globals.WifiSetupStartTime = DateTime.Now;

            // Tiempo total de espera (en segundos)
            int totalWaitTimeInSeconds = 138;

            // Intervalo de verificación en segundos
            int intervalInSeconds = 6;

            // Calcula el número total de iteraciones
            int totalIterations = totalWaitTimeInSeconds / intervalInSeconds;



            // Bucle de espera combinado
            for (int i = 1; i <= totalIterations && isWaitingWifiCheck; i++) {

                Console.WriteLine("iteración: " + i.ToString());

                DeviceDataResponseV2 device = await Task.Run(() => Globals.Client.TryValidateWifiConfigurationResult(Globals.CurrentDeviceSN));
                Console.WriteLine("El equipo está esperando a configurar" );


                
                
                
                // A missing record counts as not yet done, as does a record without its comms or
                // wifi block. The round is logged and the interval is waited out.
                if (device == null)
                {
                    Console.WriteLine($"[WIFI_CHECK] dispositivo=null");
                    Log.AddInfo($"[WIFI_CHECK] sn={Globals.CurrentDeviceSN} dispositivo=null");
                    await Task.Delay(intervalInSeconds * 1000);
                }
                else if (device.comms == null || device.comms.wifi == null)
                {
                    Console.WriteLine($"[WIFI_CHECK] comms/wifi=null");
                    Log.AddInfo($"[WIFI_CHECK] sn={Globals.CurrentDeviceSN} " +
                        $"comms_null={device.comms == null} " +
                        $"wifi_null={device.comms?.wifi == null}");

                    await Task.Delay(intervalInSeconds * 1000);
                }
                else
                {
                    // Both bounds use UTC, and the sync must fall between the setup start and now.
                    // Example: start 10:00:00, sync 10:01:30 and now 10:02:00 make dateAfterStart
                    // and dateBeforeNow both true.
                    var setupStartUtc = Globals.WifiSetupStartTime.ToUniversalTime();
                    var nowUtc = DateTime.Now.ToUniversalTime();

                    bool dateAfterStart = device.last_wifi_synchronization >= setupStartUtc;
                    bool dateBeforeNow = device.last_wifi_synchronization <= nowUtc;

                    // The match ignores case and surrounding whitespace. It compares against
                    // SSID_TextBlock, which StartConnection filled, not the editable input.
                    bool ssidCoincideConLado_PC =
                        string.Equals(
                            SSID_TextBlock.Text?.Trim(),
                            device.comms.wifi.ssid?.Trim(),
                            StringComparison.OrdinalIgnoreCase
                        );

                    Console.WriteLine(
                        $"[WIFI_CHECK] sn={Globals.CurrentDeviceSN} " +
                        $"is_waitting={device.comms.wifi.is_waitting} " +
                        $"last_wifi={device.last_wifi_synchronization} " +
                        $"setupStartUtc={setupStartUtc} " +
                        $"nowUtc={nowUtc} " +
                        $"expectedSsid={SSID_TextBlock.Text} " +
                        $"rdnSsid={device.comms.wifi.ssid} " +
                        $"dateAfterStart={dateAfterStart} " +
                        $"dateBeforeNow={dateBeforeNow} " +
                        $"sameSsid={ssidCoincideConLado_PC} " +
                        $"update_source={device.update_source}"

                    );

                    Log.AddInfo(
                        $"[WIFI_CHECK] sn={Globals.CurrentDeviceSN} " +
                        $"is_waitting={device.comms.wifi.is_waitting} " +
                        $"last_wifi={device.last_wifi_synchronization} " +
                        $"setupStartUtc={setupStartUtc} " +
                        $"nowUtc={nowUtc} " +
                        $"expectedSsid={SSID_TextBlock.Text} " +
                        $"rdnSsid={device.comms.wifi.ssid} " +
                        $"dateAfterStart={dateAfterStart} " +
                        $"dateBeforeNow={dateBeforeNow} " +
                        $"sameSsid={ssidCoincideConLado_PC} " +
                        $"update_source={device.update_source}"
                    );


                    bool hasRecentWifiSync = dateAfterStart && dateBeforeNow;

                    bool ssidBackendVacio = string.IsNullOrWhiteSpace(device.comms.wifi.ssid);

                    // An empty backend SSID is accepted as a match, so success then rests on the
                    // timestamp alone.
                    bool ssidIsValid = ssidBackendVacio || ssidCoincideConLado_PC;

                    Console.WriteLine(
                        $"[WIFI_CHECK_DECISION] sn={Globals.CurrentDeviceSN} " +
                        $"hasRecentWifiSync={hasRecentWifiSync} " +
                        $"rdnSsidIsEmpty={ssidBackendVacio} " +
                        $"ssidMatches={ssidCoincideConLado_PC} " +
                        $"ssidIsValid={ssidIsValid}"
                    );

                    Log.AddInfo(
                        $"[WIFI_CHECK_DECISION] sn={Globals.CurrentDeviceSN} " +
                        $"hasRecentWifiSync={hasRecentWifiSync} " +
                        $"rdnSsidIsEmpty={ssidBackendVacio} " +
                        $"ssidMatches={ssidCoincideConLado_PC} " +
                        $"ssidIsValid={ssidIsValid}"
                    );


                    // Success moves to slide 3 and clears the flag, so the timeout branch below is
                    // skipped.
                    bool instalacionCorrecta = hasRecentWifiSync && ssidIsValid;

                    if (instalacionCorrecta == true)
                    {
                        Console.WriteLine("saltamos a la 3");
                        MainScroll.ScrollToTop();
                        slideMain.SelectedIndex = 3;
                        MainScroll.ScrollToHome();

                        isWaitingWifiCheck = false;
                        break;
                    }
                    else
                    {
                        // Look weither deatabase is "is_waitting"
                        if (device.comms.wifi.is_waitting == false)
                        {
                            Console.WriteLine("[WIFI_CHECK_KEEP_WAITING] El equipo no aparece esperando, pero todavía no hay transmisión WiFi reciente. Seguimos esperando.");

                            Log.AddInfo($"[WIFI_CHECK_KEEP_WAITING] sn={Globals.CurrentDeviceSN} reason=not_waiting_but_no_recent_wifi_sync " +
                                $"last_wifi={device.last_wifi_synchronization} setupStartUtc={setupStartUtc} nowUtc={nowUtc} " +
                                $"ssidIsValid={ssidIsValid}"
);

                            // NO cerrar.
                            // NO insertar Error=Error.
                            // NO poner isWaitingWifiCheck=false.
                        }
                       

                        await Task.Delay(intervalInSeconds * 1000);
                    }



                }

            }

            // The flag is still true only when all rounds ran without success and nothing cleared
            // it. In that case slide 4 is shown.
            if (isWaitingWifiCheck == true)
            {
                Console.WriteLine("saltamos a la 5 por timeout");

                Log.AddInfo($"[WIFI_CHECK_TIMEOUT] sn={Globals.CurrentDeviceSN} reason=no_recent_wifi_sync_after_wait " +
                    $"setupStartUtc={Globals.WifiSetupStartTime.ToUniversalTime()}"
                );

                MainScroll.ScrollToTop();

                slideMain.SelectedIndex = 4;

                MainScroll.ScrollToHome();
                isWaitingWifiCheck = false;
            }
        }
        /// <summary>
        /// Leaves the page through the navigation journal. Nothing happens when the page has no
        /// NavigationService.
        /// </summary>
        private void GoToHome(object send, RoutedEventArgs e)
        {
            MainScroll.ScrollToTop();
            NavigationService?.GoBack();
            
        }

        /// <summary>
        /// Returns to the form and clears isWaitingWifiCheck. A running poll then starts no further
        /// round and skips its timeout branch, though a round already in flight can still succeed.
        /// </summary>
        private void GoToWifiSetUp(object send, RoutedEventArgs e)
        {
            slideMain.SelectedIndex = 0;
            isWaitingWifiCheck = false;
        }

        /// <summary>
        /// Closing the error dialog clears both buttons' spinners and re-enables the buttons,
        /// undoing what StartConnection set before the failure.
        /// </summary>
        private void CloseErrorModal(object send, RoutedEventArgs e)
        {
            ErrorModal.IsOpen = false;


            saveAndCheckButton.SetValue(ButtonProgressAssist.IsIndicatorVisibleProperty, false);
            saveAndCheckButton.SetValue(ButtonProgressAssist.IsIndeterminateProperty, false);
            saveAndCheckButton.IsEnabled = true;
            saveButton.SetValue(ButtonProgressAssist.IsIndicatorVisibleProperty, false);
            saveButton.SetValue(ButtonProgressAssist.IsIndeterminateProperty, false);
            saveButton.IsEnabled = true;


        }

        /// <summary>
        /// Revealing copies the WiFi password from whichever password box is visible into
        /// hiddenPassword_text. Hiding only swaps the eye buttons and leaves the copied text in
        /// place.
        /// </summary>
        private void Change_Password_visibility_waiting(object send, RoutedEventArgs e)
        {
            if (passwordEyeButtonOff.Visibility == Visibility.Visible)
            {
                if(PassBox.Visibility == Visibility.Visible)
                   hiddenPassword_text.Text = PassBox.Password;
                else
                    hiddenPassword_text.Text = HiddenPassBox.Text;
                passwordEyeButtonOff.Visibility = Visibility.Collapsed;
                passwordEyeButtonOn.Visibility = Visibility.Visible;
            }
            else
            {
                passwordEyeButtonOff.Visibility = Visibility.Visible;
                passwordEyeButtonOn.Visibility = Visibility.Collapsed;

            }


        }


        /// <summary>
        /// This sets Globals.TorvaniaDrive as a side effect. Both StartConnection and the device
        /// check call it again rather than trusting the timer's last result.
        /// </summary>
        private IniErrors SelectDrive()
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            int torvania100Drives = 0;

            //seleccionamos el dispositivo
            foreach (DriveInfo drive in drives)
            {
                if (drive.IsReady == true && drive.VolumeLabel == "TORVANIA100")
                {
                    torvania100Drives++;
                    Globals.TorvaniaDrive = drive.Name;
                }
            }

            // With two matching drives, Globals.TorvaniaDrive is still set to the last one, but
            // E_MUST_SELECT_DRIVE is returned, so no write or unlock follows.
            if(torvania100Drives == 1)
            {
                return IniErrors.E_OK;
            }
            else
            {
                // Zero matches also return E_MUST_SELECT_DRIVE, and Globals.TorvaniaDrive then
                // keeps whatever value it had before.
                return IniErrors.E_MUST_SELECT_DRIVE;
            }


        }

        private void openCloseAdvancedConfig(object sender, RoutedEventArgs e)
        {
            // Each call flips the advanced-settings dialog, so one handler opens and closes it.
            ModalDialogHost.IsOpen = !ModalDialogHost.IsOpen;
        }
        /// <summary>
        /// Desbloquear el dispositivo conectado.
        /// </summary>
        private async Task<IniErrors> UnlockDevice()
        {
            // Any result other than E_OK becomes E_UNLOCKING, so callers only ever see E_OK or
            // E_UNLOCKING. With ConfigureAwait(false) the continuation may run on a pool thread,
            // and both callers already start this method through Task.Run.
            IniErrors error = IniErrors.E_UNKNOWN;

            Console.WriteLine("entro a desbloquear");
            UnlockDeviceTasks.UnlockErrors unlock = await UnlockDeviceTasks.Unlock().ConfigureAwait(false);

            if(unlock == UnlockDeviceTasks.UnlockErrors.E_OK)
            {
                error = IniErrors.E_OK;
            }
            else
            {
                error = IniErrors.E_UNLOCKING;
            }

            return error;
        }

        /// <summary>
        /// Results of drive selection and unlocking. E_UNKNOWN is only the starting value that
        /// callers set before the first step assigns a real result.
        /// </summary>
        private enum IniErrors
        {
            E_UNKNOWN,
            E_OK,
            E_MUST_SELECT_DRIVE,
            E_NOT_A_DRIVE,
            E_UNLOCKING,
        }

        /// <summary>
        /// Outcomes of the USB.cfg check. onClickCheckDevice opens one dialog for each outcome
        /// except Ready, which reveals the form.
        /// </summary>
        private enum CheckCFGResult
        {
            Ready,
            SyncNeeded,
            ChangeGroup,
            RequestError,
            SNNotMatch,
            ParserError,
        }

        /// <summary>
        /// Closing discards the advanced settings: automatic IP is forced back on and all three
        /// address fields are emptied.
        /// </summary>
        private void closeAdvancedSettingsModal(object sender, RoutedEventArgs e)
        {
            ModalDialogHost.IsOpen = false;
            //reset systems

            if (AutomaticIp.IsChecked != true)
                AutomaticIp.IsChecked = true;

            // Clear the surce bindings of static IP.
            staticIP.Text = "";
            mask.Text = "";
            gateWay.Text = "";

            // The fields were just emptied, so checkIpFormat fails and each block always runs.
            // Each block swaps in a binding to the TextBox's own Text with an explicit trigger,
            // clears the text while that binding is active, then restores the original binding
            // object.
            if (!checkIpFormat(staticIP.Text))
            {
                Binding staticIPSourceTextBinding = BindingOperations.GetBinding(staticIP, TextBox.TextProperty);
                Binding staticIP_OnlyTargetTextBinding = new Binding("Text")
                {
                    Source = staticIP,
                    UpdateSourceTrigger = UpdateSourceTrigger.Explicit
                };
                BindingOperations.SetBinding(staticIP, TextBox.TextProperty, staticIP_OnlyTargetTextBinding);
                staticIP.Text = "";
                BindingOperations.SetBinding(staticIP, TextBox.TextProperty, staticIPSourceTextBinding);
            }
            if (!checkIpFormat(mask.Text))
            {
                Binding staticMaskSourceTextBinding = BindingOperations.GetBinding(mask, TextBox.TextProperty);
                Binding staticMask_OnlyTargetTextBinding = new Binding("Text")
                {
                    Source = mask,
                    UpdateSourceTrigger = UpdateSourceTrigger.Explicit
                };
                BindingOperations.SetBinding(mask, TextBox.TextProperty, staticMask_OnlyTargetTextBinding);
                mask.Text = "";
                BindingOperations.SetBinding(mask, TextBox.TextProperty, staticMaskSourceTextBinding);

            }
            if (!checkIpFormat(gateWay.Text))
            {
                Binding staticGatewaySourceTextBinding = BindingOperations.GetBinding(gateWay, TextBox.TextProperty);
                Binding staticGateway_OnlyTargetTextBinding = new Binding("Text")
                {
                    Source = gateWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.Explicit
                };
                BindingOperations.SetBinding(gateWay, TextBox.TextProperty, staticGateway_OnlyTargetTextBinding);
                gateWay.Text = "";
                BindingOperations.SetBinding(gateWay, TextBox.TextProperty, staticGatewaySourceTextBinding);

            }

        }

        private void onAdvancedConfigIPChange(object sender, RoutedEventArgs e)
        {
            // IsChecked == false excludes null, so an indeterminate checkbox takes the automatic
            // branch. With static addressing, the config button needs all three fields to be
            // valid, and the values are mirrored to the waiting-screen labels as they are typed.
            if (AutomaticIp.IsChecked == false )
            {
                
                    configButton.IsEnabled = checkIpFormat(staticIP.Text) && checkIpFormat(mask.Text) && checkIpFormat(gateWay.Text);
                                
                StaticIp_TextBlock.Text = staticIP.Text;
                NetMask_TextBlock.Text = mask.Text;
                gateWay_TextBlock.Text = gateWay.Text;
            }
            else
            {
                configButton.IsEnabled = true;

            }

        }

        private bool checkIpFormat(string ip)
        {
            // Requires exactly four dot-separated groups, each 0 to 255 with leading zeros
            // allowed. Groups such as 7, 07, 007 and 255 pass; 256 fails, three groups fail, and
            // an empty string fails.
            string pattern = @"^((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$";
            return Regex.IsMatch(ip, pattern);
        }


        /// <summary>
        /// Always edits staticIP, whichever box raised the event. Tab is consumed so focus does not
        /// leave, and the caret jumps just past the next dot or, when none is left, to the end.
        /// Example: with the caret at index 2 and the first dot at index 3, the caret moves to 4.
        /// At the end of the text, Tab does nothing.
        /// </summary>
        private void OnTextBoxPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            TextBox txt = staticIP;
            Console.WriteLine(e.Key);
            if (e.Key == System.Windows.Input.Key.Tab)
            {
                // Ignorar el comportamiento predeterminado del Tab
                e.Handled = true;

                // Obtener la posición actual del cursor
                int caretIndex = txt.CaretIndex;

                int caretPosition = txt.Text.Length;
               
                if (caretIndex < caretPosition)
                {
                    int nextDotIndex = txt.Text.IndexOf('.', caretIndex);
                    if (nextDotIndex != -1)
                    {
                        // Si se encuentra un "." en las posiciones siguientes, mover el cursor después de ese punto
                        txt.CaretIndex = nextDotIndex + 1;
                    }
                    else
                    {
                        // Si no se encuentra un "." en las posiciones siguientes, mover el cursor al final de la caja de texto
                        txt.CaretIndex = caretPosition;
                    }

                }

            }
        }


        /// <summary>
        /// Left-pads each dot-separated part to three digits, so parts 10, 0 and 7 become 010, 000
        /// and 007. Parts longer than three characters stay unchanged. An empty string becomes 000
        /// because Split yields one empty part, and null input throws at Split.
        /// </summary>
        public string FormatIpAddress(string ipAddress)
        {
            string[] octets = ipAddress.Split('.');
            for (int i = 0; i < octets.Length; i++)
            {
                octets[i] = octets[i].PadLeft(3, '0'); // Agregar ceros a la izquierda
            }

            return string.Join(".", octets); // Reconstruir la dirección IP con los ceros añadidos
        }
    }



}
