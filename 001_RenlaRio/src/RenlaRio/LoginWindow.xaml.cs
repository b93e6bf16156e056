/*
 * Runs the sign-in window: it tries a silent sign-in from a saved session when the window is
 * created, and otherwise waits for the user to submit a username and password. Each path signs in
 * on a worker task, then asks the server for the latest version and compares it with the version
 * built in here. A successful sign-in on a current version opens MainWindow and closes this one. A
 * newer server version shows an update dialog, and closing that dialog closes the window.
 * SetupAwait locks the inputs and shows the progress circle while either path runs.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenlaRio.Utils.Session;
using RenlaRio.ViewModels;
using RenlaRio.Utils.WebClient;
using RenlaRio.Utils.Objects;
using RenlaRio.Utils.Logging;
using RenlaRio.Utils.WebClient.Objects;
using RenlaRio.Views.Dialogs;
using MaterialDesignThemes.Wpf;
using RenlaRio.Tasks;
using RenlaRio.Utils;
using BravoLin.Utils.WebClient.Objects.Response;
using Properties = BravoLin.Properties;

namespace RenlaRio
{
    /// <summary>
    /// Lógica de interacción para LoginWindow.xaml
    /// </summary>
    /// 
    public partial class LoginWindow : Window
    {

        /// <summary>
        /// Bound as the DataContext, so the username typed in the form is read from
        /// LoginData.UserName.
        /// </summary>
        public LoginModel LoginData { get; set; }

        private IObservable<string> _username { get; set; }

        private bool _ValidUsername { get; set; }
        private bool _ValidPassword { get; set; }

        private string download_link = "https://updates.example/app/RENLARIO.exe";
        public LoginWindow()
        {
            InitializeComponent();

            LoginData = new LoginModel();
            DataContext = LoginData;
            Token_Login();
        }


        /// <summary>
        /// Runs when the update dialog closes. The user cannot continue on an old version, so the
        /// window closes as well.
        /// </summary>
        private void ClosingEventHandler(object sender, DialogClosingEventArgs eventArgs)
        {

            UpdateVersion.IsOpen = false;
            SetupAwait(false);
            Close();
        }



        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // The window has no title bar (WindowStyle None), so pressing on its body is how it
            // gets moved. DragMove needs the primary button down, so only that button moves it.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }



        private void btnClick_Close(object sender, RoutedEventArgs e)
        {
            SetupAwait(false);
            Close();
        }

        /// <summary>
        /// Called from the constructor as async void, so the window shows before the saved-session
        /// sign-in finishes. It does nothing when no session is stored. A failed sign-in, or a
        /// version check that gave ERROR_CONNECTION or UNKNOWN, clears the saved session so the
        /// next start asks for credentials.
        /// </summary>
        private async void Token_Login()
        {
            if (SessionHelper.CheckSessionExists())
            {
                SetupAwait(true); 
                // ConfigureAwait(true) resumes on the UI thread, which the window and control
                // calls below need.
                var result = await Task.Run(() => { return Globals.Client.TryLoginAsync(); }).ConfigureAwait(true);
                UsbSyncVersion version_info = await Task.Run(() => { return CheckVersion(); });
                if (result.Succeeded && version_info.status == VERSION_STATUS.NO_NEED_UPDATE) { 
                    MainWindow pagina = new MainWindow();
                    pagina.Owner = Owner;
                    pagina.Show();
                    SetupAwait(false);
                    Close();
                }
                else if (!result.Succeeded)
                {
                    SessionHelper.TryClearSessionSettings(); //If not succeeded no login in with token
                    SetupAwait(false);
                }
                else if (result.Succeeded && version_info.status == VERSION_STATUS.NEED_UPDATE)
                {
                    //Update application app must be updated
                    string text_update = Properties.LangResources.unsuported_version + download_link;
                    
                    await ShowUpdateDialog();
                }
                else
                {
                    SessionHelper.TryClearSessionSettings(); //If not succeeded no login in with token
                    SetupAwait(false);
                }
            }
        }

        /// <summary>
        /// Switches between the masked PasswordBox and the plain TextBox, copying the current text
        /// across first so the switch loses no typed characters, and swaps the eye icons to match.
        /// </summary>
        public void btnClick_ShowPass(object sender, RoutedEventArgs e)
        {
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
        /// This handler and the next keep both boxes holding the same text, whichever one is
        /// visible.
        /// </summary>
        public void OnPassBoxChange(object sender, RoutedEventArgs e)
        {
            HiddenPassBox.Text = PassBox.Password;
        }

        public void OnHiddenPassBoxChange(object sender, TextChangedEventArgs args)
        {
            PassBox.Password = HiddenPassBox.Text;
        }

    


        /// <summary>
        /// If the plain box is visible, its text is copied into PassBox first, because the sign-in
        /// call and the empty check read only PassBox.Password.
        /// </summary>
        public async void btnClick_Login(object sender, RoutedEventArgs e)
        {
            SetupAwait(true);
            if (HiddenPassBox.Visibility == Visibility.Visible)
            {
                PassBox.Password = HiddenPassBox.Text;
            }
            // Stops before any network call when either field is empty and unlocks the form again.
            if (LoginData.UserName == "" || PassBox.Password == "")
            {
                MessageBox.Show(Properties.LangResources.login_err_empty);
                SetupAwait(false);
                return;
            }

            var result = await Task.Run(() => { return Globals.Client.TryLoginAsync(LoginData.UserName, PassBox.Password); });
            UsbSyncVersion version_info = await Task.Run(() => { return CheckVersion(); });
            // A successful login whose version check gave ERROR_CONNECTION or UNKNOWN matches
            // neither of the first two branches and is reported as a connection error.
            if (result.Succeeded && version_info.status == VERSION_STATUS.NO_NEED_UPDATE)
            {
                MainWindow pagina = new MainWindow();
                pagina.Owner = Owner;
                pagina.Show();
                Close();
            }
            else if (result.Succeeded && version_info.status == VERSION_STATUS.NEED_UPDATE)
            {
                string text_update = Properties.LangResources.unsuported_version + download_link;
                await ShowUpdateDialog();
            }
            else if (result.Succeeded)
            {
                MessageBox.Show(Properties.LangResources.login_err_connect);
            }
            else if (result.FirstLoginIn)
            {
                MessageBox.Show(Properties.LangResources.login_err_first);
            }
            else if (result.ErrorOnConnect)
            {
                MessageBox.Show(Properties.LangResources.login_err_connect);
            }
            else if (result.ErrorOnModel)
            {
                MessageBox.Show(Properties.LangResources.login_err_use_pass);
            }
            else
            {
                MessageBox.Show(Properties.LangResources.login_err_log_invalid);
            }
            SetupAwait(false);
        }

        /// <summary>
        /// Returns NO_NEED_UPDATE unless the server reports a newer version. A null reply gives
        /// ERROR_CONNECTION, and any exception gives UNKNOWN and is logged.
        /// </summary>
        private async Task<UsbSyncVersion> CheckVersion()
        {
            //First time we create a simple version checker 
            UsbSyncVersion version_update = new UsbSyncVersion() { status = VERSION_STATUS.NO_NEED_UPDATE };
            String current_version = "1.9.0.6";
            try
            {
                var response_version = await Globals.Client.TryGetVersion().ConfigureAwait(false);
                if (response_version == null)
                {
                    return new UsbSyncVersion { status = VERSION_STATUS.ERROR_CONNECTION };    
                }
                    


                //First only use version minor;
                bool is_newer = Version.TryParse(response_version.version_minor, out Version server_version) && Version.TryParse(current_version, out Version local_version)
                    ? server_version > local_version
                    : String.Compare(response_version.version_minor, current_version) > 0;
                if (is_newer)
                {
                    version_update = new UsbSyncVersion { version = response_version.version_minor, status = VERSION_STATUS.NEED_UPDATE };
                }
             
            }
            catch (Exception ex)
            {
                version_update = new UsbSyncVersion { status = VERSION_STATUS.UNKNOWN };
                Serilog.Log.Logger.Error(ex.FormatToLog("LoginWindow", "CheckVersion"));
            }

            return version_update;
        }

        /// <summary>
        /// Points the dialog's link at the download address and shows it in the UpdateVersion host.
        /// ClosingEventHandler runs when it closes.
        /// </summary>
        private async Task ShowUpdateDialog()
        {
            var dialog = new RenlaRio.Views.Dialogs.UpdateDialog();
            dialog.DownloadLink.NavigateUri = new Uri(download_link);
            await DialogHostEx.ShowDialog(UpdateVersion, dialog, ClosingEventHandler);
        }



        /// <summary>
        /// The login button is Hidden rather than Collapsed, so it keeps its space in the layout
        /// while the progress circle shows.
        /// </summary>
        private void SetupAwait(bool isWaiting)
        {
            ProgressCircle.Visibility = isWaiting ? Visibility.Visible : Visibility.Collapsed;
            LoginButton.IsEnabled = !isWaiting;
            LoginButton.Visibility = !isWaiting ? Visibility.Visible : Visibility.Hidden;
            ProgressCircle.IsIndeterminate = isWaiting;
            UserBox.IsEnabled = !isWaiting;
            PassBox.IsEnabled = !isWaiting;
        }


    }

}
