/*
 * Runs a four-step device validation sequence and shows its progress as a list of steps, ending in
 * a success, error or drive-not-found dialog. The constructor builds the step list and starts
 * RunTasks, which first makes sure a device drive is available and unlocked, then runs the
 * software, configuration, audio and status steps in order. Each step runs only if all earlier
 * ones succeeded, and the sync capabilities held in Globals can mark the first three as skipped.
 * Dialog buttons clear parts of the navigation journal and move to other pages, or let the user
 * pick a drive and restart the whole sequence.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Navigation;
using WifiLibNet;
using RenlaRio.Tasks;
using System.Runtime.InteropServices;
using System.Management;
using RenlaRio.ViewModels;
using MaterialDesignThemes.Wpf;
using System.Security.Principal;
using BravoLin.Utils;
using System.Windows.Automation;
using RenlaRio.Utils.WebClient.Objects;

namespace RenlaRio.Views
{
    public partial class UpdateValidationPage : Page
    {
        /// <summary>
        /// Starting state for a step built by SetTask; each value except INPROGRESS turns on one
        /// visibility flag, while INPROGRESS only turns on the spinner.
        /// </summary>
        private enum Status
        {
            OK,
            WAITING,
            ERROR,
            SKIP,
            INPROGRESS
        }

        /// <summary>
        /// Order matters: each value doubles as the index into list_steps and as the display number
        /// minus one, and IniProccess assumes VALID_SOFT is 0 and the rest follow it.
        /// </summary>
        private enum StepsNums
        {
            VALID_SOFT,
            VALID_CFG,
            VALID_AUDIOS,
            VALID_STATUS
        }


        /// <summary>
        /// Bound to the Steps list; each step method updates its entry by index, so the list must
        /// keep the StepsNums order.
        /// </summary>
        public ObservableCollection<Step> list_steps { get; set; }

        /// <summary>
        /// Localized label for each step; its Count of four also sets how many steps IniProccess
        /// creates.
        /// </summary>
        private Dictionary<StepsNums, string> tasks_str = new Dictionary<StepsNums, string>()
        {
            { StepsNums.VALID_SOFT,  BravoLin.Properties.LangResources.tasks_VALID_SOFT},
            { StepsNums.VALID_CFG,  BravoLin.Properties.LangResources.tasks_VALID_CFG},
            { StepsNums.VALID_AUDIOS, BravoLin.Properties.LangResources.tasks_VALID_AUDIOS},
            { StepsNums.VALID_STATUS, BravoLin.Properties.LangResources.tasks_VALID_STATUS},
        };

        // NO BORRAR
        private enum IniErrors
        {
            /// <summary>
            /// Stays the result of SelectDrive when the folder dialog closes with neither OK nor
            /// Cancel.
            /// </summary>
            E_UNKNOWN,
            E_OK,
            E_MUST_SELECT_DRIVE,
            E_NOT_A_DRIVE,
            E_UNLOCKING
        }

        /// <summary>
        /// Replaced as a whole rather than edited in place, so the setter raises the change
        /// notification that makes bindings read the new collection.
        /// </summary>
        public ObservableCollection<Visibility> ValidationStatusSource
        {
            get { return _validation_status; }
            set
            {
                _validation_status = value;
                OnPropertyChanged("ValidationStatusSource");
            }
        }

        public ObservableCollection<Visibility> ValidationStatusSourceBtn
        {
            get { return _validation_status_btn; }
            set
            {
                _validation_status_btn = value;
                OnPropertyChanged("ValidationStatusSourceBtn");
            }
        }


        /// <summary>
        /// Holds the open and visible flags of the sync status message that the drive-not-found
        /// path turns on.
        /// </summary>
        public StatusMsg msg_status { get; set; } = new StatusMsg();

        private ObservableCollection<Visibility> _validation_status = new ObservableCollection<Visibility>();
        private ObservableCollection<Visibility> _validation_status_btn = new ObservableCollection<Visibility>();

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the handler to a local keeps a listener that unsubscribes between the null
            // check and the call from making it null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }



        /// <summary>
        /// Returns false and raises no notification when the default equality comparer finds the
        /// value unchanged; otherwise stores it, notifies and returns true.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }




        /// <summary>
        /// DataContext is set to the page itself so the XAML binds straight to list_steps,
        /// msg_status and the visibility lists.
        /// </summary>
        public UpdateValidationPage()
        {
            InitializeComponent();
            DataContext = this;

            // Also called again from SelectDriveClick, so it must rebuild all state rather than
            // add to it.
            IniProccess();
        }

        /// <summary>
        /// Creates fresh Step objects on every call, so a restart shows all steps from the
        /// beginning rather than their old results.
        /// </summary>
        private void IniProccess()
        {

            list_steps = new ObservableCollection<Step>();
            // first step are in progress
            list_steps.Add(SetTask((int)StepsNums.VALID_SOFT, true, 0, false, Status.INPROGRESS));

            // the rest are waiting
            for (int i = 1; i < tasks_str.Count; i++)
            {
                // Index i gives step number i + 1; with four labels this adds steps 2 to 4 in
                // waiting state.
                list_steps.Add(SetTask(i, false, 0, false, Status.WAITING));
            }

            // Set in code rather than bound, so a new list from a restart has to be assigned here
            // again.
            Steps.ItemsSource = list_steps;

            // LoadList also collapses every text and button of the result dialog, so this call
            // resets the dialog too.
            ValidationStatusSource = LoadList(3);
            ValidationStatusSourceBtn = LoadList(3);

            // Not awaited: the constructor returns while the sequence continues, and only the code
            // before the first await runs at once.
            RunTasks();
        }
        /// <summary>
        /// Returns num_items entries all set to Collapsed, and as a side effect hides the six
        /// result-dialog elements, so callers get a reset view as well as a fresh list.
        /// </summary>
        public ObservableCollection<Visibility> LoadList(int num_items)
        {
            ObservableCollection<Visibility> list = new ObservableCollection<Visibility>();
            for (int i = 0; i < num_items; ++i)
                list.Add(Visibility.Collapsed);

            validationSuccess_Text.Visibility = Visibility.Collapsed;
            validationSuccess_btn.Visibility = Visibility.Collapsed;

            validationError_Text.Visibility = Visibility.Collapsed;
            validationError_btn.Visibility = Visibility.Collapsed;

            validationNotFound_Text.Visibility = Visibility.Collapsed;
            validationNotFound_btn.Visibility = Visibility.Collapsed;

            return list;
        }

        /// <summary>
        /// Hides the same six dialog elements as LoadList without creating a list; called before
        /// one outcome's elements are shown.
        /// </summary>
        private void resetView()
        {
            validationSuccess_Text.Visibility = Visibility.Collapsed;
            validationSuccess_btn.Visibility = Visibility.Collapsed;

            validationError_Text.Visibility = Visibility.Collapsed;
            validationError_btn.Visibility = Visibility.Collapsed;

            validationNotFound_Text.Visibility = Visibility.Collapsed;
            validationNotFound_btn.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Runs the drive check and then the steps in order, with result_ok carrying each result
        /// forward; a failed step leaves every later step in its waiting state. The final dialog
        /// shows success only when every step that ran returned true.
        /// </summary>
        private async Task RunTasks()
        {
            // init
            ValidationStatusDialogHost.IsOpen = false;

           
            // ConfigureAwait(false) lets the rest of the method continue off the UI thread, which
            // is why its dialog changes go through Dispatcher.Invoke.
            bool result_ok = await CheckDrive().ConfigureAwait(false);
            if (!result_ok)
            {
                // Drive-not-found dialog: sets index 2 of both visibility lists and index 0 of the
                // button list, shows the not-found text and buttons plus the success button, and
                // opens the sync status message.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ObservableCollection<Visibility> list_vision = LoadList(3);
                    ObservableCollection<Visibility>list_vision_btn = LoadList(3);

                    list_vision[2] = Visibility.Visible;
                    list_vision_btn[2] = Visibility.Visible;

                    list_vision_btn[0] = Visibility.Visible;
                    validationSuccess_btn.Visibility = Visibility.Visible;
                    validationNotFound_Text.Visibility = Visibility.Visible;
                    validationNotFound_btn.Visibility = Visibility.Visible;

                    ValidationStatusSource = list_vision;
                    ValidationStatusSourceBtn = list_vision_btn;
                    msg_status.IsSyncStatusOpen = true;
                    msg_status.IsSyncStatusVisible = Visibility.Visible;
                    ValidationStatusDialogHost.Visibility = Visibility.Visible;
                    ValidationStatusDialogHost.IsOpen = true;
                }));

                return;
            }

            // Step 1: validate software
            var capabilities = Globals.CurrentSyncCapabilities;
            // Capabilities are fetched once per device and kept in Globals; a null result is
            // stored as well, so a later run asks the server again.
            if (capabilities == null)
            {
                capabilities = await Globals.Client.TryGetSyncCapabilitiesAsync(Globals.CurrentDeviceSN).ConfigureAwait(false);
                Globals.CurrentSyncCapabilities = capabilities;
            }

            // Null capabilities count as allowing every step, so when they cannot be fetched all
            // three checks run.
            if (capabilities == null || capabilities.can_sync_software)
            {
                result_ok = await ValidateSoftware((int)StepsNums.VALID_SOFT).ConfigureAwait(false);
            }
            else
            {
                // A skipped first step sets result_ok to true so the later steps still run.
                MarkStepAsSkipped((int)StepsNums.VALID_SOFT); 
                result_ok = true;
            }

            // Step2: validate cfg
            if (result_ok)
            {
                // Skipping here leaves result_ok as it was, which is true inside this branch, so
                // the audio step still runs.
                if (capabilities == null || capabilities.can_sync_configuration)
                {
                    result_ok = await ValidateCfg((int)StepsNums.VALID_CFG).ConfigureAwait(false);
                }
                else
                {
                    MarkStepAsSkipped((int)StepsNums.VALID_CFG); 
                }
            }

            // Step3: validate audios
            if (result_ok)
            {
                if (capabilities == null || capabilities.can_sync_audio)
                {
                    result_ok = await ValidateAudio((int)StepsNums.VALID_AUDIOS).ConfigureAwait(false);
                }
                else
                {
                    MarkStepAsSkipped((int)StepsNums.VALID_AUDIOS);
                }
            }

            // Step4: syncronize status
            if (result_ok)
            {
                // Has no capability switch: it always runs once the earlier steps succeed, and
                // gets the capabilities only to decide its extra upload test.
                result_ok = await SynchronizeStatus((int)StepsNums.VALID_STATUS, capabilities).ConfigureAwait(false);
            }

            // Pass to next page
            if (result_ok)
            {
                // Success dialog: resetView first so no text left from an earlier outcome stays
                // visible.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    resetView();
                    validationSuccess_Text.Visibility = Visibility.Visible;
                    validationSuccess_btn.Visibility = Visibility.Visible;
                    ValidationStatusDialogHost.IsOpen = true;
                }));
            }
            else
            {
                // Any exception from the dispatched update is written to the console and
                // swallowed, so the task then ends without showing the error dialog.
                try
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        resetView();
                        validationError_Text.Visibility = Visibility.Visible;
                        validationError_btn.Visibility = Visibility.Visible;
                        validationSuccess_btn.Visibility = Visibility.Visible;
                        ValidationStatusDialogHost.Visibility = Visibility.Visible;
                        ValidationStatusDialogHost.IsOpen = true;
                    }));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
        }

        /// <summary>
        /// Clears spinner, waiting, error and OK marks so only the skip mark shows, and enables the
        /// step so it looks processed.
        /// </summary>
        private void MarkStepAsSkipped(int pos)
        {
            list_steps[pos].CircleProgress = false;
            list_steps[pos].WaitingVisibility = Visibility.Collapsed;
            list_steps[pos].ErrorVisibility = Visibility.Collapsed;
            list_steps[pos].OkVisibility = Visibility.Collapsed;
            list_steps[pos].SkipVisibility = Visibility.Visible;
            list_steps[pos].IsEnabled = true;
        }

        /// <summary>
        /// Clearing the two most recent journal entries keeps Back on the connect page from
        /// returning to the pages that led here.
        /// </summary>
        public async void btnClick_Retry(object sender, RoutedEventArgs e)
        {
            // back 2 times
            NavigationService.RemoveBackEntry();
            NavigationService.RemoveBackEntry();

            // go to connect
            NavigationService.Navigate(new ConnectDevicePage());

        }

        /// <summary>
        /// Starts a silent USB eject on the thread pool without waiting for it, so navigation goes
        /// ahead while the eject runs.
        /// </summary>
        public async void btnClick_Home(object sender, RoutedEventArgs e)
        {

            _ = Task.Run(BravoLin.Utils.UsbEjectorHelper.SafeEjectSilent);


            // Cleanup navigation stack and restart from device selection
            while (NavigationService.CanGoBack)
            {
                // Empties the whole back stack so the device selector becomes the new starting
                // point.
                NavigationService.RemoveBackEntry();
            }

            // go to init page
            NavigationService.Navigate(new DevicesMultiSelectorPage());
        }

        /// <summary>
        /// Unlike btnClick_Home, leaves the journal untouched and ejects nothing.
        /// </summary>
        private void GoHomeClick(object sender, RoutedEventArgs e)
        {
            // go to init page
            NavigationService.Navigate(new DevicesMultiSelectorPage());
        }

        /// <summary>
        /// Closes the sync message, resets the visibility lists and dialog elements, drops two
        /// journal entries and returns to the progress page to rerun the sync.
        /// </summary>
        private void ReplaySyncClick(object sender, RoutedEventArgs e)
        {
            msg_status.IsSyncStatusOpen = false;
            ObservableCollection<Visibility> list_vision = LoadList(3);
            ObservableCollection<Visibility> list_vision_btn = LoadList(3);

            ValidationStatusSource = list_vision;
            ValidationStatusSourceBtn = list_vision_btn;
            NavigationService.RemoveBackEntry();
            NavigationService.RemoveBackEntry();

            NavigationService.Navigate(new ProgressTasksPage());
        }

        private async void SelectDriveClick(object sender, RoutedEventArgs e)
        {
            ValidationStatusDialogHost.IsOpen = false;

            msg_status.IsSyncStatusOpen = false;
            ObservableCollection<Visibility> list_vision = LoadList(3);
            ObservableCollection<Visibility> list_vision_btn = LoadList(3);

            ValidationStatusSource = list_vision;
            ValidationStatusSourceBtn = list_vision_btn;

            // After a successful pick, IniProccess starts over. Its CheckDrive then finds the
            // chosen directory and returns true without unlocking, so the picked drive is
            // unlocked here first, as CheckDrive does after its own selection.
            IniErrors result = SelectDrive();

            // Unlocking runs on the thread pool only after a successful pick; a cancelled or
            // invalid pick skips it and goes straight to the not-found dialog.
            if (result == IniErrors.E_OK)
            {
                result = await Task.Run(() => UnlockDevice());
            }

            if (result == IniErrors.E_OK)
            {
                IniProccess();
            }
            else
            {
                // Reached when the pick or unlock fails; the dialog elements are collapsed by
                // LoadList and the not-found text with its buttons is shown again.
                list_vision = LoadList(3);
                validationNotFound_Text.Visibility = Visibility.Visible;
                validationNotFound_btn.Visibility = Visibility.Visible;
                validationSuccess_btn.Visibility = Visibility.Visible;
                ValidationStatusDialogHost.IsOpen = true;
            }
        }


        #region INIT TASKS

        /// <summary>
        /// Returns true without validating when a software update is required but marked not
        /// compatible; the step then shows no OK, error or skip mark, and the sequence continues.
        /// </summary>
        private async Task<bool> ValidateSoftware(int pos)
        {
            bool ok = false;

            //init task
            list_steps[pos].WaitingVisibility = Visibility.Collapsed;
            list_steps[pos].IsEnabled = true;

            if (Globals.PendingUpdates.update_soft.IsNeccesary && Globals.PendingUpdates.update_soft.NotCompatible )
            {
                list_steps[pos].SkipVisibility = Visibility.Collapsed;
                return true; 
            }

            // The spinner stays on while the check runs on the thread pool and turns off before
            // the OK or error mark is set.
            list_steps[pos].CircleProgress = true;

            // Validando software
            RenlaRio.Tasks.ValidateTasks.ValidationErrors step_error = await Task.Run(() =>
            {
                return Tasks.ValidateTasks.ValidateSoftware();
            });

            list_steps[pos].CircleProgress = false;

            if (step_error == Tasks.ValidateTasks.ValidationErrors.E_OK)
            {
                list_steps[pos].OkVisibility = Visibility.Visible;
                ok = true;
            }
            else
            {
                list_steps[pos].ErrorVisibility = Visibility.Visible;
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Same flow as ValidateSoftware, but gated by the ConfigSoft update and writing its start
        /// and the not-compatible case to the error log with the device serial appended.
        /// </summary>
        private async Task<bool> ValidateCfg(int pos)
        {
            Log.AddError("Inicio del proceso de validación del CFG" + Globals.CurrentDeviceSN);
            bool ok = false;

            //init task
            list_steps[pos].WaitingVisibility = Visibility.Collapsed;
            list_steps[pos].IsEnabled = true;

            // Required but not compatible means the configuration check is not run and the step
            // counts as passed.
            if (Globals.PendingUpdates.ConfigSoft.IsNeccesary && Globals.PendingUpdates.ConfigSoft.NotCompatible)
            {
                Log.AddError("Pendiente ConfigSoft necesaria y no compatible" + Globals.CurrentDeviceSN);
                list_steps[pos].SkipVisibility = Visibility.Collapsed;
                return true;
            }

            list_steps[pos].CircleProgress = true;

            // Validando cfg
            RenlaRio.Tasks.ValidateTasks.ValidationErrors step_error = await Task.Run(() =>
            {
                return Tasks.ValidateTasks.ValidateCfg();
            });

            list_steps[pos].CircleProgress = false;

            if (step_error == Tasks.ValidateTasks.ValidationErrors.E_OK)
            {
                list_steps[pos].OkVisibility = Visibility.Visible;
                ok = true;
            }
            else
            {
                list_steps[pos].ErrorVisibility = Visibility.Visible;
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Has no compatibility shortcut: the audio check always runs when this method is called.
        /// </summary>
        private async Task<bool> ValidateAudio(int pos)
        {
            bool ok = false;

            //init task
            list_steps[pos].WaitingVisibility = Visibility.Collapsed;
            list_steps[pos].IsEnabled = true;
            list_steps[pos].CircleProgress = true;

            // Validando audios
            RenlaRio.Tasks.ValidateTasks.ValidationErrors step_error = await Task.Run(() =>
            {
                return Tasks.ValidateTasks.ValidateAudios();
            });

            list_steps[pos].CircleProgress = false;

            if (step_error == Tasks.ValidateTasks.ValidationErrors.E_OK)
            {
                list_steps[pos].OkVisibility = Visibility.Visible;
                ok = true;
            }
            else
            {
                list_steps[pos].ErrorVisibility = Visibility.Visible;
                ok = false;
            }

            return ok;
        }
        /// <summary>
        /// Passes only when the status update returns E_OK and, where a pending software update
        /// applies, the extra upload test also holds; the &amp; evaluates both sides, giving the
        /// same result as &amp;&amp;.
        /// </summary>
        private async Task<bool> SynchronizeStatus(int pos, SyncCapabilitiesResponse capabilities)
        {
            bool ok = false;

            //init task
            list_steps[pos].WaitingVisibility = Visibility.Collapsed;
            list_steps[pos].IsEnabled = true;
            list_steps[pos].CircleProgress = true;

            RenlaRio.Tasks.ValidateTasks.ValidationErrors step_error = await Task.Run(() =>
            {
                return Tasks.ValidateTasks.UpdateStatus();
            });

            // Para teléfonos antiguos que no tiene software actualizado hacemos un ultimo test de capacidad
            bool test_ok = true;
            // True only when the software step was allowed, a software update is pending, required
            // and compatible; the null checks cover a missing PendingUpdates or update_soft.
            bool needsLegacySoftwareUpdateTest =
                (capabilities == null ||
                capabilities.can_sync_software) &&
                Globals.PendingUpdates?.update_soft != null &&
                Globals.PendingUpdates.update_soft.IsNeccesary &&
                !Globals.PendingUpdates.update_soft.NotCompatible;

            if (needsLegacySoftwareUpdateTest)
            {
                // Uploads a test on the thread pool; test_ok starts as whether that upload
                // returned E_OK.
                test_ok = (await Task.Run(() => Tasks.UploadTestTasks.UploadTests(false))).Equals(Tasks.UploadTestTasks.TestErrors.E_OK);

                // The size checks below apply only when the device reports new software; otherwise
                // test_ok keeps the upload result.
                if (Globals.CurrentDevice?.updates_status != null && Globals.CurrentDevice.updates_status.has_new_soft)
                {
                    // Versions are compared as plain integers, so int.Parse throws if soft_version
                    // is not a whole number. For 212 with sizes 1000 before and 1500 after,
                    // test_ok stays true; an after size of -1 makes it false.
                    if (int.Parse(Globals.CurrentDevice.soft_version) > 210)
                    {
                        // Si el teléfono es por encima de 2.1.1 se valida que la diferencia del peso entre el último test y el que se sube actualmente sea superior a 0
                        test_ok = test_ok && Globals.currentMonthTestSize_afterTest != -1 && Globals.currentMonthTestSize_afterTest > Globals.currentMonthTestSize;
                    }

                    // Exclusive with the check above, since soft_version cannot be both above 210
                    // and equal to it. This branch replaces test_ok outright, so with old 205 and
                    // new 210 a positive size passes even if the upload did not.
                    if (int.Parse(Globals.PendingUpdates.update_soft.OldVersion) <= 209 && int.Parse(Globals.CurrentDevice.soft_version) == 210)
                    {
                        // Si el teléfono es inferior a 2.1.0 y se va a actualizar a 2.1.0 se valida que el último test tenga peso superior a 0
                        test_ok = Globals.currentMonthTestSize_afterTest > 0;
                    }
                }
            }

            list_steps[pos].CircleProgress = false;

            // Either failure shows the error mark and makes RunTasks show the error dialog.
            if (step_error == Tasks.ValidateTasks.ValidationErrors.E_OK & test_ok)
            {
                list_steps[pos].OkVisibility = Visibility.Visible;
                ok = true;
            }
            else
            {
                list_steps[pos].ErrorVisibility = Visibility.Visible;
                ok = false;
            }

            return ok;
        }

        #endregion

        #region UTILS
        // Create an step (from number, enable etc...)
        private Step SetTask(int i, bool enable, int bar_value, bool show_bar, Status status)
        {
            // ProgressValue is set from bar_value but no progress bar flag is set; show_bar is not
            // read.
            Step task = new Step();
            // Display numbers are one-based: index 0 shows as step 1.
            task.StepNumber = i + 1;
            task.IsEnabled = enable;
            task.ProgressValue = bar_value;

            StepsNums task_num = (StepsNums)i;
            // An index past the label table leaves StepText unset rather than throwing on the
            // dictionary lookup.
            if (i < tasks_str.Count())
            {
                task.StepText = tasks_str[task_num];
            }


            switch (status)
            {
                case Status.OK: task.OkVisibility = Visibility.Visible; break;
                case Status.WAITING: task.WaitingVisibility = Visibility.Visible; break;
                case Status.ERROR: task.ErrorVisibility = Visibility.Visible; break;
                case Status.SKIP: task.SkipVisibility = Visibility.Visible; break;
                default: break;
            }

            // Only INPROGRESS starts the spinner, which is how the first step looks active before
            // RunTasks reaches it.
            task.CircleProgress = status == Status.INPROGRESS;

            return task;
        }
        #endregion
        /// <summary>
        /// Returns true either when the stored drive path already exists, or when a drive is found
        /// or picked and then unlocked.
        /// </summary>
        private async Task<bool> CheckDrive() {
            IniErrors result = IniErrors.E_UNKNOWN;

            // An existing path returns at once without unlocking again, which is why
            // SelectDriveClick unlocks before restarting.
            if (Directory.Exists(RenlaRio.Tasks.Globals.TorvaniaDrive))
            {
                return true;
            }
            result = SelectDrive();

            // Unlocking runs on the thread pool; Task.Run waits on the async UnlockDevice and
            // yields its result.
            if (result == IniErrors.E_OK)
            {
                //Desbloqueo el dispositivo
                result = await Task.Run(() =>
                {
                    return UnlockDevice();
                });
            }

            // Any outcome other than E_OK, including a cancelled pick, makes RunTasks show the
            // not-found dialog.
            return result == IniErrors.E_OK;
        }

        /// <summary>
        /// Returns E_OK for one labelled drive or a picked drive root, E_MUST_SELECT_DRIVE on
        /// cancel, E_NOT_A_DRIVE for a path that is not a drive root, and E_UNKNOWN for any other
        /// dialog result.
        /// </summary>
        private IniErrors SelectDrive()
        {
            IniErrors result = IniErrors.E_UNKNOWN;

            DriveInfo[] allDrives = DriveInfo.GetDrives();
            // if torvania exists, do not select path

            int drives_sd = 0;
            foreach (DriveInfo d in allDrives)
            {
                // Only exactly one ready drive labelled TORVANIA100 is taken without asking. With
                // zero or several matches the dialog opens. With several, TorvaniaDrive already
                // holds the last match even if the user then cancels.
                if (d.IsReady == true && d.VolumeLabel == "TORVANIA100")
                {
                    drives_sd += 1;
                    RenlaRio.Tasks.Globals.TorvaniaDrive = d.Name;
                }
            }

            // Only an exact count of one skips the folder dialog.
            if (drives_sd == 1)
            {
                return IniErrors.E_OK;
            }

            // Select path
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                // Modal dialog; it opens on the UI thread because RunTasks calls this before its
                // first await.
                System.Windows.Forms.DialogResult select_result = dialog.ShowDialog();

                if (select_result == System.Windows.Forms.DialogResult.OK)
                {

                    DriveInfo[] alldrives = DriveInfo.GetDrives();
                    // Starts as not-a-drive and becomes E_OK only on an exact match with a drive
                    // root name such as a bare letter plus backslash, so picking a subfolder on
                    // the device is rejected.
                    result = IniErrors.E_NOT_A_DRIVE;
                    // look for path in alldrives
                    foreach (DriveInfo d in alldrives)
                    {
                        if (d.Name == dialog.SelectedPath)
                        {
                            RenlaRio.Tasks.Globals.TorvaniaDrive = dialog.SelectedPath;
                            result = IniErrors.E_OK;
                            break;
                        }
                    }
                }
                else if (select_result == System.Windows.Forms.DialogResult.Cancel)
                {
                    // Show error dialog
                    result = IniErrors.E_MUST_SELECT_DRIVE;
                }
            }

            return result;
        }

        /// <summary>
        /// Maps the unlock task's E_OK to E_OK and every other unlock result to E_UNLOCKING.
        /// </summary>
        private async Task<IniErrors> UnlockDevice()
        {
            IniErrors result = IniErrors.E_UNKNOWN;

            //desbloquea el dispositivo
            if (await RenlaRio.Tasks.UnlockDeviceTasks.Unlock().ConfigureAwait(false) == Tasks.UnlockDeviceTasks.UnlockErrors.E_OK)
            {
                result = IniErrors.E_OK;
            }
            else
            {
                result = IniErrors.E_UNLOCKING;
            }
            return result;
        }
    }

}
