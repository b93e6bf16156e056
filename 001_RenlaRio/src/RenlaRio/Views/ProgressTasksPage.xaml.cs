/*
 * Runs one USB device synchronization session as a WPF page and shows each step's state in a list
 * of rows. The constructor builds one Step row per label in tasks_str and starts RunTasks.
 * RunTasks runs the steps in a fixed order: drive check, episode and test upload, a capability
 * query, configuration upload, update check, then the audio, software and configuration updates
 * and a file check. Each step method sets its own row's icons and returns a success flag. Pending
 * update flags in Globals.PendingUpdates are trimmed by the capabilities and the device firmware
 * before the update steps read them. ManageDialog turns the results into the visible message and
 * buttons, the buttons eject, navigate or rerun everything through Retry, and the end of each run
 * tries to queue a session package for upload.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using RenlaRio.Tasks;
using RenlaRio.ViewModels;
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BravoLin.Properties;
using System.Windows.Controls.Primitives;
using Timer = System.Timers.Timer;
using RenlaRio.Utils.WebClient.Objects;
using System.Windows.Forms;
using MaterialDesignThemes.Wpf;
using BravoLin.Utils.Outbox;
using BravoLin.Utils.Errors;
using BravoLin.Utils;

namespace RenlaRio.Views
{
    /// <summary>
    /// Lógica de interacción para ProgressTasksPage.xaml
    /// </summary>
    public partial class ProgressTasksPage : Page
    {
        /// <summary>
        /// One row per step, indexed by the StepsNums value, so row i shows StepNumber i + 1. It is
        /// the ItemsSource of the Steps control, and every step method reaches its row through the
        /// pos index.
        /// </summary>
        public ObservableCollection<Step> list_steps { get; set; }

        /// <summary>
        /// Step labels. The number of entries sets how many rows the constructor creates, so there
        /// are 8 rows and UPDATE_CLEAN gets none. The keys must be the values 0 to Count - 1,
        /// because rows are built by index and each index is cast back to StepsNums to look up its
        /// label.
        /// </summary>
        private Dictionary<StepsNums, String> tasks_str = new Dictionary<StepsNums, string>()
        {
            { StepsNums.SYNC_EPI, LangResources.tasks_SYNC_EPI},
            { StepsNums.SYNC_TEST, LangResources.tasks_SYNC_TEST},
            { StepsNums.SYNC_CONF, LangResources.tasks_SYNC_CONF},
            { StepsNums.CHECK_UPDATES, LangResources.tasks_CHECK_UPDATES },
            { StepsNums.UPDATE_AUDIO,LangResources.tasks_UPDATE_AUDIO},
            { StepsNums.UPDATE_SOFT, LangResources.tasks_UPDATE_SOFT},
            { StepsNums.UPDATE_CONF, LangResources.tasks_UPDATE_CONF},
            { StepsNums.UPDATE_CHECK, LangResources.tasks_UPDATE_CHECK},
        };

        /// <summary>
        /// Five visibility flags, one per result message in the dialog. ManageDialog resets them
        /// all to Hidden and then makes exactly one Visible.
        /// </summary>
        private ObservableCollection<Visibility> _list_status = new ObservableCollection<Visibility>();
        /// <summary>
        /// The setter raises PropertyChanged on every assignment. ManageDialog assigns back the
        /// same instance after refilling it, which still raises the notification.
        /// </summary>
        public ObservableCollection<Visibility> ListStatusSource
        {
            get
            {
                return this._list_status;
            }
            set
            {
                this._list_status = value;
                this.OnPropertyChanged(nameof(ListStatusSource));
            }

        }

        /// <summary>
        /// Four visibility flags for the dialog buttons. Depending on the outcome, ManageDialog
        /// makes one or two of them Visible.
        /// </summary>
        private ObservableCollection<Visibility> _list_status_btn = new ObservableCollection<Visibility>();
        public ObservableCollection<Visibility> ListStatusSourceBtn
        {
            get
            {
                return this._list_status_btn;
            }
            set
            {
                this._list_status_btn = value;
                this.OnPropertyChanged(nameof(ListStatusSourceBtn));
            }

        }

        /// <summary>
        /// State of the result dialog. ManageDialog opens it, ReplaySyncClick closes it, and Retry
        /// switches its error and in-process indicators.
        /// </summary>
        public StatusMsg msg_status { get; set; } = new StatusMsg();

        /// <summary>
        /// These values double as indexes into list_steps and as the pos argument of the step
        /// methods. UPDATE_CLEAN (8) has no row, so it must never be used to index list_steps.
        /// </summary>
        enum StepsNums
        {
            SYNC_EPI = 0,
            SYNC_TEST,
            SYNC_CONF,
            CHECK_UPDATES,
            UPDATE_AUDIO,
            UPDATE_SOFT,
            UPDATE_CONF,
            UPDATE_CHECK,
            UPDATE_CLEAN,
        };

        /// <summary>
        /// Outcomes of drive selection and unlocking. CheckDrive treats only E_OK as success, and
        /// E_UNKNOWN is what remains when nothing set a result.
        /// </summary>
        enum IniErrors 
        { 
            E_UNKNOWN = 0, 
            E_OK, 
            E_MUST_SELECT_DRIVE, 
            E_NOT_A_DRIVE, 
            E_UNLOCKING
        };

        /// <summary>
        /// Initial state passed to SetTask. OK, WAITING, ERROR and SKIP each show one icon;
        /// INPROGRESS shows no icon and turns on the spinner instead.
        /// </summary>
        enum Status
        {
            OK,
            WAITING,
            ERROR,
            SKIP,
            INPROGRESS,
        }

        public event PropertyChangedEventHandler PropertyChanged;

        // This method is called by the Set accessor of each property.
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Returns false and raises nothing when the new value equals the current one under the
        /// type's default equality. Otherwise it stores the value, notifies, and returns true.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Puts a row into the skip state whatever its state was before. It stops the spinner,
        /// hides the bar and every other icon, and enables the row so the skip icon is not greyed
        /// out.
        /// </summary>
        private void MarkStepAsSkipped(int pos)
        {
            list_steps[pos].CircleProgress = false;
            list_steps[pos].ProgressBarVisibility = Visibility.Hidden;
            list_steps[pos].WaitingVisibility = Visibility.Collapsed;
            list_steps[pos].ErrorVisibility = Visibility.Collapsed;
            list_steps[pos].OkVisibility = Visibility.Collapsed;
            list_steps[pos].SkipVisibility = Visibility.Visible;
            list_steps[pos].IsEnabled = true;
        }

        /// <summary>
        /// Same reset as MarkStepAsSkipped, but leaves only the error icon visible.
        /// </summary>
        private void MarkStepAsError(int pos)
        {
            list_steps[pos].CircleProgress = false;
            list_steps[pos].ProgressBarVisibility = Visibility.Hidden;
            list_steps[pos].WaitingVisibility = Visibility.Collapsed;
            list_steps[pos].OkVisibility = Visibility.Collapsed;
            list_steps[pos].SkipVisibility = Visibility.Collapsed;
            list_steps[pos].ErrorVisibility = Visibility.Visible;
            list_steps[pos].IsEnabled = true;
        }

        /// <summary>
        /// Used when the capabilities deny configuration sync. The configuration upload and every
        /// update row are marked skipped, so only the episode and test rows keep a real result.
        /// </summary>
        private void SkipConfigurationAndUpdateSteps()
        {
            MarkStepAsSkipped((int)StepsNums.SYNC_CONF);
            MarkStepAsSkipped((int)StepsNums.CHECK_UPDATES);
            MarkStepAsSkipped((int)StepsNums.UPDATE_SOFT);
            MarkStepAsSkipped((int)StepsNums.UPDATE_AUDIO);
            MarkStepAsSkipped((int)StepsNums.UPDATE_CONF);
            MarkStepAsSkipped((int)StepsNums.UPDATE_CHECK);
        }

        /// <summary>
        /// Marks only the audio and software update rows as skipped.
        /// </summary>
        private void SkipAudioAndSoftwareSteps()
        {
            MarkStepAsSkipped((int)StepsNums.UPDATE_AUDIO);
            MarkStepAsSkipped((int)StepsNums.UPDATE_SOFT);
        }

        /// <summary>
        /// Clears IsNeccesary on each pending update whose capability flag is false, and logs each
        /// one. It runs after CheckUpdate, so UpdateSoftware, UpdateAudios, UpdateConfig,
        /// HasPendingUpdate and CheckFiles all see a denied target as not needed. A null pending
        /// set or null capabilities change nothing.
        /// </summary>
        private void DisableNotAllowedPendingUpdates(RenlaRio.Utils.WebClient.Objects.SyncCapabilitiesResponse capabilities)
        {
            if (Globals.PendingUpdates == null || capabilities == null)
                return;

            if (!capabilities.can_sync_software && Globals.PendingUpdates.update_soft != null)
            {
                Log.AddInfo($"[USB_SYNC_DISABLE_PENDING] sn={Globals.CurrentDeviceSN} target=software reason=capability_false");
                Globals.PendingUpdates.update_soft.IsNeccesary = false;
            }

            if (!capabilities.can_sync_audio && Globals.PendingUpdates.AudioS != null)
            {
                Log.AddInfo($"[USB_SYNC_DISABLE_PENDING] sn={Globals.CurrentDeviceSN} target=audio reason=capability_false");
                Globals.PendingUpdates.AudioS.IsNeccesary = false;
            }

            if (!capabilities.can_sync_configuration && Globals.PendingUpdates.ConfigSoft != null)
            {
                Log.AddInfo($"[USB_SYNC_DISABLE_PENDING] sn={Globals.CurrentDeviceSN} target=config reason=capability_false");
                Globals.PendingUpdates.ConfigSoft.IsNeccesary = false;
            }
        }

        /// <summary>
        /// Keeps only the digits and drops leading zeros. For example, "v01.2.3" becomes "0123" and
        /// then "123". Null or blank input, or one made only of zeros such as "0.0", gives an empty
        /// string.
        /// </summary>
        private static string NormalizeFirmwareVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return string.Empty;

            var digits = new string(version.Where(char.IsDigit).ToArray());
            return digits.TrimStart('0');
        }

        /// <summary>
        /// Compares the two normalized digit strings as integers. For example, device "2.1.0" gives
        /// 210 and target "2.0.5" gives 205; since 210 &gt;= 205, the result is true. If either
        /// side is empty, for instance unknown firmware, the result is false, so the update is
        /// never disabled for lack of data.
        /// </summary>
        private static bool IsSameOrNewerFirmwareVersion(string deviceFw, string rdnTargetFw)
        {
            var normalizedDeviceFw = NormalizeFirmwareVersion(deviceFw);
            var normalizedTargetFw = NormalizeFirmwareVersion(rdnTargetFw);

            if (string.IsNullOrWhiteSpace(normalizedDeviceFw) || string.IsNullOrWhiteSpace(normalizedTargetFw))
                return false;

            if (int.TryParse(normalizedDeviceFw, out var deviceFwNumber) &&
                int.TryParse(normalizedTargetFw, out var targetFwNumber))
            {
                return deviceFwNumber >= targetFwNumber;
            }

            // Reached when a digit string does not fit in an int. Then only identical digit
            // strings count as the same version.
            return string.Equals(normalizedDeviceFw, normalizedTargetFw, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs after DisableNotAllowedPendingUpdates. It drops a pending software update when the
        /// firmware read from the drive at session start already meets the target version. A null
        /// deviceFw never matches, so in that case the update stays needed.
        /// </summary>
        private void ReconcileSoftwareUpdateWithUsbCfg(string deviceFw)
        {
            if (Globals.PendingUpdates == null || Globals.PendingUpdates.update_soft == null)
                return;

            var softwareUpdate = Globals.PendingUpdates.update_soft;

            Log.AddInfo(
                $"[USB_SYNC_SOFT_RECONCILE_BEFORE] " +
                $"sn={Globals.CurrentDeviceSN} " +
                $"deviceFw={deviceFw ?? "null"} " +
                $"rdnOld={softwareUpdate.OldVersion} " +
                $"rdnNew={softwareUpdate.Version} " +
                $"softNeeded={softwareUpdate.IsNeccesary} " +
                $"notCompatible={softwareUpdate.NotCompatible}");

            // The before-state is logged even when nothing can change. Only an update that is
            // needed and compatible can be turned off here.
            if (!softwareUpdate.IsNeccesary || softwareUpdate.NotCompatible)
                return;

            if (IsSameOrNewerFirmwareVersion(deviceFw, softwareUpdate.Version))
            {
                // El .cfg USB manda: si el micro ya tiene el FW igual o mayor
                // al target de RDN, no se programa software aunque RDN lo haya
                // marcado como necesario en checkUpdate.
                softwareUpdate.IsNeccesary = false;

                Log.AddInfo(
                    $"[USB_SYNC_SOFT_RECONCILE_DISABLE] " +
                    $"sn={Globals.CurrentDeviceSN} " +
                    $"reason=device_fw_equals_or_newer_than_rdn_target " +
                    $"deviceFw={deviceFw ?? "null"} " +
                    $"rdnOld={softwareUpdate.OldVersion} " +
                    $"rdnNew={softwareUpdate.Version}");
            }
        }

        /// <summary>
        /// DataContext is the page itself, so XAML bindings resolve against its properties such as
        /// ListStatusSource and msg_status. RunTasks is started but not awaited, so the constructor
        /// returns while the session runs. Its continuations come back on the UI context, which
        /// lets the step methods update rows directly after each await.
        /// </summary>
        public ProgressTasksPage()
        {
            InitializeComponent();

            this.DataContext = this;

            list_steps = new ObservableCollection<Step>();
            // Only the first row starts enabled with the spinner on. The rest start disabled with
            // the waiting icon until their step method enables them.
            list_steps.Add(SetTask((int)StepsNums.SYNC_EPI, true, 0, false, Status.INPROGRESS));

            // With 8 labels, this loop creates rows 1 to 7 in waiting state.
            for (int i = 1; i < tasks_str.Count; i++)
            {
                list_steps.Add(SetTask(i, false, 0, false, Status.WAITING));
            }

            Steps.ItemsSource = list_steps;
            this.RunTasks();
        }

        /// <summary>
        /// Builds a row for step index i. StepNumber is 1-based, and the label comes from
        /// tasks_str.
        /// </summary>
        private Step SetTask(int i, bool enable, int bar_value, bool show_bar, Status status)
        {
            Step task = new Step();

            task.StepNumber = i + 1;

            task.IsEnabled = enable;
            task.ProgressValue = bar_value;

            StepsNums n = (StepsNums)i;
            // An index beyond the label map leaves StepText unset instead of throwing.
            if (i < tasks_str.Count())
            {
                task.StepText = tasks_str[n];
            }

            switch (status)
            {
                case Status.OK:
                    task.OkVisibility = Visibility.Visible;
                    break;
                case Status.WAITING:
                    task.WaitingVisibility = Visibility.Visible;
                    break;
                case Status.ERROR:
                    task.ErrorVisibility = Visibility.Visible;
                    break;
                case Status.SKIP:
                    task.SkipVisibility = Visibility.Visible;
                    break;

            }
            // INPROGRESS has no case in the switch above, so this spinner is its only visible
            // sign.
            task.CircleProgress = (status == Status.INPROGRESS);
            return task;
        }

        /// <summary>
        /// Resets the session globals, then runs the steps strictly in sequence. Upload results
        /// (episodes, tests, configuration) are ANDed into result_sync, and update results into
        /// result_all. Both feed ManageDialog. Every early return still passes through the finally
        /// block, which ends the session and handles the outbox.
        /// </summary>
        private async Task RunTasks()
        {
            // A fresh id in "N" format (32 hex digits, no hyphens) for each run, including reruns
            // from Retry. It tags every log line and the session package.
            Globals.CurrentSyncSessionId = Guid.NewGuid().ToString("N");
            Globals.CurrentSyncStartedAt = DateTimeOffset.Now;
            Globals.CurrentSyncEndedAt = null;
            // Cleared so that a rerun stopping early cannot reuse the pending updates or
            // capabilities of an earlier run.
            Globals.PendingUpdates = null;
            Globals.CurrentSyncCapabilities = null;
            Globals.currentMonthTestSize = 0;
            Globals.currentMonthTestSize_afterTest = -1;
            // Declared outside the try block so the finally block can put it into the session
            // package. It stays null when the drive check fails.
            string currentDeviceFw = null;

            Log.AddInfo(
                $"[USB_SYNC] SYNC_START sessionId={Globals.CurrentSyncSessionId} " +
                $"sn={Globals.CurrentDeviceSN}");

            try
            {
                bool result = true;
                bool result_all = false;
                bool result_sync = false;

                // On failure, the session ends here with every row left as the constructor built
                // it. The finally block still records and queues the session.
                result = await CheckDrive();

                if (!result)
                {
                    System.Windows.MessageBox.Show(LangResources.connect_err_msg1 + Globals.CurrentDeviceSN + LangResources.connect_err_msg2);
                    return;
                }

                // Read once from the drive. ReconcileSoftwareUpdateWithUsbCfg uses it later, and
                // so does the session package. A null value is logged as "unknown".
                currentDeviceFw = BravoLin.Utils.DeviceVersionResolver.TryGetDeviceFirmwareVersion(Globals.TorvaniaDrive);

                Log.AddInfo(
                    $"[USB_SYNC] DEVICE_FW_VERSION sessionId={Globals.CurrentSyncSessionId} " +
                    $"sn={Globals.CurrentDeviceSN} fw={currentDeviceFw ?? "unknown"}");

                // A step that found no files returns true, so it counts as success in result_sync.
                result = await SyncEpisodes((int)StepsNums.SYNC_EPI);

                result_sync = result;

                // Test upload runs even when the episode upload failed; only the combined flag
                // remembers the failure.
                result = await SyncTest((int)StepsNums.SYNC_TEST);

                result_sync &= result;

                // Fetched after the uploads and kept in Globals.CurrentSyncCapabilities for the
                // rest of the run.
                var capabilities = await Globals.Client
                    .TryGetSyncCapabilitiesAsync(Globals.CurrentDeviceSN);

                Globals.CurrentSyncCapabilities = capabilities;

                // Without capabilities, the configuration row shows an error, every update row is
                // skipped, and the dialog is told the updates failed.
                if (capabilities == null)
                {
                    Log.AddInfo(
                        $"[SYNC_CAPABILITIES] sn={Globals.CurrentDeviceSN} result=null");

                    MarkStepAsError((int)StepsNums.SYNC_CONF);

                    MarkStepAsSkipped((int)StepsNums.CHECK_UPDATES);
                    MarkStepAsSkipped((int)StepsNums.UPDATE_SOFT);
                    MarkStepAsSkipped((int)StepsNums.UPDATE_AUDIO);
                    MarkStepAsSkipped((int)StepsNums.UPDATE_CONF);
                    MarkStepAsSkipped((int)StepsNums.UPDATE_CHECK);

                    ManageDialog(result_sync, false);

                    return;
                }

                Log.AddInfo(
                    $"[SYNC_CAPABILITIES] sn={Globals.CurrentDeviceSN} " +
                    $"is_emt_program={capabilities.is_emt_program} " +
                    $"can_sync_configuration={capabilities.can_sync_configuration} " +
                    $"can_sync_software={capabilities.can_sync_software} " +
                    $"can_sync_audio={capabilities.can_sync_audio}");

                // With configuration sync denied, all remaining steps are skipped and result_all
                // is set true. PendingUpdates is still null, so HasPendingUpdate is false and
                // ManageDialog shows message 1 or 3 based only on the uploads.
                if (!capabilities.can_sync_configuration)
                {
                    SkipConfigurationAndUpdateSteps();

                    result_all = true;

                    if (!result_sync)
                    {
                        Globals.RetySync = false;
                    }

                    ManageDialog(result_sync, result_all);

                    return;
                }

                // Configuration upload runs only when configuration sync is allowed, and its
                // result joins the upload flag rather than the update flag.
                result = await SyncConfiguration((int)StepsNums.SYNC_CONF);

                result_sync &= result;

                // From here the update check alone sets result_all. It starts fresh rather than
                // inheriting the upload result.
                result = await CheckUpdate((int)StepsNums.CHECK_UPDATES);

                result_all = result;

                Log.AddInfo(
                    $"[USB_SYNC_PENDING_AFTER_CHECKUPDATE] sn={Globals.CurrentDeviceSN} " +
                    $"success={Globals.PendingUpdates?.Succes} " +
                    $"soft_null={Globals.PendingUpdates?.update_soft == null} " +
                    $"soft_needed={Globals.PendingUpdates?.update_soft?.IsNeccesary} " +
                    $"soft_notCompatible={Globals.PendingUpdates?.update_soft?.NotCompatible} " +
                    $"soft_old={Globals.PendingUpdates?.update_soft?.OldVersion} " +
                    $"soft_new={Globals.PendingUpdates?.update_soft?.Version} " +
                    $"cfg_needed={Globals.PendingUpdates?.ConfigSoft?.IsNeccesary} " +
                    $"audio_needed={Globals.PendingUpdates?.AudioS?.IsNeccesary}");

                // When the update check fails, the audio, software, configuration and check rows
                // stay in their waiting state.
                if (!result_all)
                {
                    ManageDialog(result_sync, false);

                    return;
                } 

                // Both filters must run before the update steps, because those steps,
                // HasPendingUpdate and CheckFiles all read IsNeccesary. Capability filtering goes
                // first, so the firmware reconcile sees only updates that are still allowed.
                DisableNotAllowedPendingUpdates(capabilities);
                ReconcileSoftwareUpdateWithUsbCfg(currentDeviceFw);

                Log.AddInfo(
                    $"[USB_SYNC_PENDING_AFTER_RECONCILE] " +
                    $"sn={Globals.CurrentDeviceSN} " +
                    $"canConfig={capabilities.can_sync_configuration} " +
                    $"canSoftware={capabilities.can_sync_software} " +
                    $"canAudio={capabilities.can_sync_audio} " +
                    $"deviceFw={currentDeviceFw ?? "null"} " +
                    $"soft_needed={Globals.PendingUpdates?.update_soft?.IsNeccesary} " +
                    $"soft_old={Globals.PendingUpdates?.update_soft?.OldVersion} " +
                    $"soft_new={Globals.PendingUpdates?.update_soft?.Version} " +
                    $"audio_needed={Globals.PendingUpdates?.AudioS?.IsNeccesary}");

                // When audio sync is denied, the row is skipped and counted as success, so the
                // following steps still run.
                if (capabilities.can_sync_audio)
                    result = await UpdateAudios((int)StepsNums.UPDATE_AUDIO);
                else
                {
                    MarkStepAsSkipped((int)StepsNums.UPDATE_AUDIO);
                    result = true;
                }

                result_all &= result;

                // Each update runs only if the previous one returned true. After a failure, the
                // later rows stay waiting and result_all ends false.
                if (result)
                {
                    if (capabilities.can_sync_software)
                        result = await UpdateSoftware((int)StepsNums.UPDATE_SOFT);
                    else
                    {
                        MarkStepAsSkipped((int)StepsNums.UPDATE_SOFT);
                        result = true;
                    }
                }

                result_all &= result;

                if (result)
                {
                    result = await UpdateConfig((int)StepsNums.UPDATE_CONF);
                }

                result_all &= result;

                // The file check runs only when all three updates succeeded. Otherwise CleanUpdate
                // is called with UPDATE_CLEAN, which has no row to update.
                if (result)
                {
                    result = await CheckFiles((int)StepsNums.UPDATE_CHECK, capabilities);
                }
                else
                {
                    result = await CleanUpdate((int)StepsNums.UPDATE_CLEAN);
                }

                result_all &= result;

                if (!result_sync)
                {
                    Globals.RetySync = false;
                }

                // Reached only on the full path. The early exits above call ManageDialog
                // themselves.
                ManageDialog(result_sync, result_all);
            }
            finally
            {
                // Runs on every exit from the try block, including early returns and exceptions,
                // so each session gets an end time and an end log line.
                Globals.CurrentSyncEndedAt = DateTimeOffset.Now;

                var logFilePath = LogFileResolver.TryGetLatestLogFilePath();

                Log.AddInfo(
                    $"[USB_SYNC] LOG_FILE_SELECTED sessionId={Globals.CurrentSyncSessionId} " +
                    $"path={logFilePath ?? "null"}");

                // Errors while reading the log file's details are swallowed so they cannot stop
                // the outbox step below.
                try
                {
                    if (!string.IsNullOrEmpty(logFilePath) && System.IO.File.Exists(logFilePath))
                    {
                        var logInfo = new System.IO.FileInfo(logFilePath);

                        Log.AddInfo(
                            $"[USB_SYNC] LOG_FILE_INFO sessionId={Globals.CurrentSyncSessionId} " +
                            $"sizeBytes={logInfo.Length} " +
                            $"lastWriteUtc={logInfo.LastWriteTimeUtc:O}");
                    }
                }
                catch
                {
                }

                // Importante: se encola aunque no haya archivo de log.
                try
                {
                    var sn = Globals.CurrentDeviceSN;
                    var sessionId = Globals.CurrentSyncSessionId;

                    // A package is built only when both the device serial and the session id are
                    // present.
                    if (!string.IsNullOrWhiteSpace(sn) && !string.IsNullOrWhiteSpace(sessionId))
                    {
                        var sessionPackageJson = SessionPackageBuilder.BuildMinimal(
                            sn,
                            sessionId,
                            Globals.CurrentSyncStartedAt,
                            Globals.CurrentSyncEndedAt,
                            currentDeviceFw);

                        // An empty package yields no outbox path. An empty path from WritePending
                        // ends up in the same OUTBOX_SKIPPED branch with the same logged reason.
                        var outboxPath = string.IsNullOrWhiteSpace(sessionPackageJson)
                            ? null
                            : OutboxWriter.WritePending(sn, sessionId, sessionPackageJson);

                        if (string.IsNullOrWhiteSpace(outboxPath))
                        {
                            Log.AddInfo(
                                $"[USB_SYNC] OUTBOX_SKIPPED sessionId={sessionId} sn={sn} " +
                                $"reason=no_real_errors");
                        }
                        else
                        {
                            Log.AddInfo($"[USB_SYNC] OUTBOX_QUEUED sessionId={sessionId} sn={sn} path={outboxPath}");

                            // Intento inmediato, sin esperar siguiente sesión
                            OutboxRuntime.Service?.TriggerUpload();
                        }
                    }
                    else
                    {
                        Log.AddInfo(
                            $"[USB_SYNC] OUTBOX_SKIPPED sessionId={sessionId ?? "null"} sn={sn ?? "null"} " +
                            $"reason=missing_sn_or_session");
                    }
                }
                catch (Exception ex)
                {
                    // Outbox failures are only logged, not rethrown, so the SYNC_END line below is
                    // always written.
                    Log.AddInfo(
                        $"[USB_SYNC] OUTBOX_FAILED sessionId={Globals.CurrentSyncSessionId ?? "null"} " +
                        $"sn={Globals.CurrentDeviceSN ?? "null"} err={ex.Message}");
                }

                Log.AddInfo(
                    $"[USB_SYNC] SYNC_END sessionId={Globals.CurrentSyncSessionId} " +
                    $"sn={Globals.CurrentDeviceSN} " +
                    $"endedAt={Globals.CurrentSyncEndedAt:O}");
            }
        }

        /// <summary>
        /// Clears the collection in place and refills it with n_items Hidden values, then returns
        /// the same instance. The indexed writes in ManageDialog need this count: at least 5
        /// entries and at least 4 entries.
        /// </summary>
        private ObservableCollection<Visibility> ResetList(ObservableCollection<Visibility> l, int n_items)
        {
            l.Clear();

            for (int i = 0; i < n_items; i ++)
            {
                l.Add(Visibility.Hidden);
            }

            return l;
        }

        /// <summary>
        /// Picks one message and its buttons from the upload result, the update result and
        /// HasPendingUpdate. Uploads OK, updates OK and pending: message 0 with button 3. Uploads
        /// OK and nothing pending: message 1 with button 1. Uploads failed, updates OK and pending:
        /// message 2 with button 3. Uploads failed and nothing pending: message 3 with buttons 1
        /// and 2. Uploads failed, updates failed and pending: message 4 with button 2. The last
        /// case, uploads OK, updates failed and pending, falls to the else branch.
        /// </summary>
        private void ManageDialog(bool result_sync, bool result_update_files)
        {
            ListStatusSource = ResetList(ListStatusSource, 5);
            ListStatusSourceBtn = ResetList(ListStatusSourceBtn, 4);

            try
            {
                // The & operator binds tighter than &&, so this reads as (result_sync &
                // result_update_files) && HasPendingUpdate().
                if (result_sync & result_update_files && this.HasPendingUpdate())
                {
                    ListStatusSource[0] = Visibility.Visible;
                    ListStatusSourceBtn[3] = Visibility.Visible;
                }
                else if (result_sync && !this.HasPendingUpdate())
                {
                    ListStatusSource[1] = Visibility.Visible;
                    ListStatusSourceBtn[1] = Visibility.Visible;
                }
                else if (!result_sync & result_update_files && this.HasPendingUpdate())
                {
                    ListStatusSource[2] = Visibility.Visible;
                    ListStatusSourceBtn[3] = Visibility.Visible;
                }
                else if (!result_sync && !this.HasPendingUpdate())
                {
                    ListStatusSource[3] = Visibility.Visible;
                    ListStatusSourceBtn[1] = Visibility.Visible;
                    ListStatusSourceBtn[2] = Visibility.Visible;
                }
                else if (!result_sync && !result_update_files && this.HasPendingUpdate())
                {
                    ListStatusSource[4] = Visibility.Visible;
                    ListStatusSourceBtn[2] = Visibility.Visible;
                }
                else
                {
                    ListStatusSource[4] = Visibility.Visible;
                    ListStatusSourceBtn[2] = Visibility.Visible;
                    ListStatusSourceBtn[1] = Visibility.Visible;
                }

                // The dialog opens only after the flags are set, so it shows the chosen message at
                // once.
                msg_status.IsSyncStatusOpen = true;
                msg_status.IsSyncStatusVisible = System.Windows.Visibility.Visible;

                

            }
            catch (Exception ex)
            {
                // An exception here is only written to the console, and the dialog may stay
                // closed.
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// True when at least one of software, configuration or audio is present, needed and
        /// compatible. Updates cleared by DisableNotAllowedPendingUpdates or
        /// ReconcileSoftwareUpdateWithUsbCfg therefore do not count, while audio forced on by
        /// UpdateAudios does.
        /// </summary>
        private bool HasPendingUpdate()
        {
            return Globals.PendingUpdates != null &&
                ((Globals.PendingUpdates.update_soft != null &&
                Globals.PendingUpdates.update_soft.IsNeccesary &&
                !Globals.PendingUpdates.update_soft.NotCompatible) ||

                (Globals.PendingUpdates.ConfigSoft != null &&
                Globals.PendingUpdates.ConfigSoft.IsNeccesary &&
                !Globals.PendingUpdates.ConfigSoft.NotCompatible) ||

                (Globals.PendingUpdates.AudioS != null &&
                Globals.PendingUpdates.AudioS.IsNeccesary &&
                !Globals.PendingUpdates.AudioS.NotCompatible));
        }

        public async void btnClick_Retry(object sender, RoutedEventArgs e)
        {
            // Starts Retry without awaiting it.
            this.Retry(sender, e);
        }

        /// <summary>
        /// Goes to the first page whose row is not skipped. A software row showing an error or
        /// still waiting is not in the skip state, so it still leads to UpdateInfoPage. With both
        /// rows skipped, it returns to the device list.
        /// </summary>
        public void btnClick_NextStep(object sender, RoutedEventArgs e)
        {
            if (this.list_steps[(int)StepsNums.UPDATE_SOFT].SkipVisibility != Visibility.Visible)
            {
                NavigationService.Navigate(new UpdateInfoPage());
            }
            else if (this.list_steps[(int)StepsNums.UPDATE_CONF].SkipVisibility != Visibility.Visible)
            {
                NavigationService.Navigate(new ConfInfoPage());
            }
            else
            {
                NavigationService.Navigate(new DevicesMultiSelectorPage());
            }
            
        }

        /// <summary>
        /// Returns true without touching any row; its caller passes UPDATE_CLEAN, which has no row.
        /// </summary>
        private async Task<bool> CleanUpdate(int pos)
        {
            return true;
        }
        /// <summary>
        /// An existing Globals.TorvaniaDrive path is used as is, without the folder picker or the
        /// unlock.
        /// </summary>
        private async Task<bool> CheckDrive()
        {
            // Otherwise the user picks a drive root, and only a valid pick goes on to the unlock,
            // which runs on a worker thread. Any failure shows the connection error message here.
            IniErrors result = IniErrors.E_UNKNOWN;

            if (Directory.Exists(Globals.TorvaniaDrive))
            {
                return true;
            }

            result = SelectDrive();

            if (result == IniErrors.E_OK)
            {
                result = await Task.Run(() => UnlockDevice());
            }

            if (result != IniErrors.E_OK)
            {
                System.Windows.MessageBox.Show(LangResources.connect_err_msg1 + Globals.CurrentDeviceSN + LangResources.connect_err_msg2);
            }

            return (result == IniErrors.E_OK);

        }

        /// <summary>
        /// Accepts only a selected path that equals a drive's root name, using an exact,
        /// case-sensitive string comparison. For example, "E:\" matches DriveInfo.Name "E:\", while
        /// "E:\data" gives E_NOT_A_DRIVE. Cancel gives E_MUST_SELECT_DRIVE, and any other dialog
        /// result leaves E_UNKNOWN. Globals.TorvaniaDrive changes only on a match.
        /// </summary>
        private IniErrors SelectDrive()
        {
            IniErrors result = IniErrors.E_UNKNOWN;

            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                DialogResult diagResult = dialog.ShowDialog();
                if (diagResult == DialogResult.OK)
                {
                    DriveInfo[] allDrives = DriveInfo.GetDrives();
                    result = IniErrors.E_NOT_A_DRIVE;

                    foreach (DriveInfo d in allDrives)
                    {

                        if (d.Name == dialog.SelectedPath)
                        {
                            Globals.TorvaniaDrive = dialog.SelectedPath;
                            result = IniErrors.E_OK;

                            break;
                        }
                    }
                }
                else if (diagResult == DialogResult.Cancel)
                {
                    result = IniErrors.E_MUST_SELECT_DRIVE;
                }
            }
            return result;
        }

        private async Task<IniErrors> UnlockDevice()
        {
            IniErrors result = IniErrors.E_UNKNOWN;

            // ConfigureAwait(false) lets the rest of the method resume on a pool thread. That is
            // possible because the method touches no UI.
            if(await UnlockDeviceTasks.Unlock().ConfigureAwait(false)== UnlockDeviceTasks.UnlockErrors.E_OK)
            {
                result = IniErrors.E_OK;
            }
            else
            {
                result = IniErrors.E_UNLOCKING;
            }

            return result;

        }

        /// <summary>
        /// Verifies that each allowed, needed and compatible update left its result on the drive.
        /// The software update needs a non-empty firmware.srec in the drive root, and the
        /// configuration update a non-empty R100.cfg. Audio goes through
        /// ValidateTasks.ValidateAudios. Null capabilities allow all three checks.
        /// </summary>
        private async Task<bool> CheckFiles(int pos, RenlaRio.Utils.WebClient.Objects.SyncCapabilitiesResponse capabilities)
        {
            bool result = true;

            list_steps[pos].WaitingVisibility = Visibility.Collapsed;
            list_steps[pos].IsEnabled = true;
            list_steps[pos].CircleProgress = true;

            try
            {
                if (capabilities == null || capabilities.can_sync_software)
                {
                    if (Globals.PendingUpdates?.update_soft != null &&
                        Globals.PendingUpdates.update_soft.IsNeccesary &&
                        !Globals.PendingUpdates.update_soft.NotCompatible)
                    {
                        string firmware_path = System.IO.Path.Combine(Globals.TorvaniaDrive, "firmware.srec");

                        if (!File.Exists(firmware_path) || new FileInfo(firmware_path).Length == 0)
                            result = false;
                    }
                }

                // Each later check runs only while result is still true, so the first failure
                // decides the outcome.
                if (result && (capabilities == null || capabilities.can_sync_configuration))
                {
                    if (Globals.PendingUpdates?.ConfigSoft != null &&
                        Globals.PendingUpdates.ConfigSoft.IsNeccesary &&
                        !Globals.PendingUpdates.ConfigSoft.NotCompatible)
                    {
                        string cfg_path = System.IO.Path.Combine(Globals.TorvaniaDrive, "R100.cfg");

                        if (!File.Exists(cfg_path) || new FileInfo(cfg_path).Length == 0)
                            result = false;
                    }
                }

                if (result && (capabilities == null || capabilities.can_sync_audio))
                {
                    if (Globals.PendingUpdates?.AudioS != null &&
                        Globals.PendingUpdates.AudioS.IsNeccesary &&
                        !Globals.PendingUpdates.AudioS.NotCompatible)
                    {
                        result = await ValidateTasks.ValidateAudios() == ValidateTasks.ValidationErrors.E_OK;
                    }
                }
            }
            catch (Exception)
            {
                result = false;
            }

            // The spinner always stops, and exactly one of the OK or error icons is added.
            list_steps[pos].CircleProgress = false;

            if (result)
            {
                list_steps[pos].OkVisibility = Visibility.Visible;
            }
            else
            {
                list_steps[pos].ErrorVisibility = Visibility.Visible;
            }



            return result;
        }

        /// <summary>
        /// The upload runs on the thread pool, and the row updates after the await run back on the
        /// UI context. E_NOT_FILES_FOUND shows the skip icon but still returns true. Every other
        /// code except E_OK shows an error and returns false.
        /// </summary>
        private async Task<bool> SyncEpisodes(int pos)
        {
            bool result = false;

            list_steps[pos].CircleProgress = true;
            list_steps[pos].IsEnabled = true;
            list_steps[pos].WaitingVisibility = Visibility.Collapsed;

            UploadEpisodeTasks.EpisodesErrors resultado = await Task.Run(() => UploadEpisodeTasks.UploadEpisodes());

           BravoLin.Utils.Log.AddInfo(
            $"[SYNC_EPISODES_RESULT] sn={Globals.CurrentDeviceSN} result={resultado}");

            if (resultado == UploadEpisodeTasks.EpisodesErrors.E_OK)
            {
                list_steps[pos].CircleProgress = false;
                list_steps[pos].OkVisibility = Visibility.Visible;
                result = true;
            }
            else if (resultado == UploadEpisodeTasks.EpisodesErrors.E_NOT_FILES_FOUND)
            {
                list_steps[pos].CircleProgress = false;
                list_steps[pos].SkipVisibility = Visibility.Visible;

                result = true;
            }
            else
            {
                list_steps[pos].CircleProgress = false;
                list_steps[pos].ErrorVisibility = Visibility.Visible;
            }

            return result;
        }
        /// <summary>
        /// Same pattern as SyncEpisodes for the test upload. No-files is a skipped success, and any
        /// other non-OK code is an error.
        /// </summary>
        private async Task<bool> SyncTest(int pos)
        {
            bool result = false;

            list_steps[pos].CircleProgress = true;
            list_steps[pos].IsEnabled = true;
            list_steps[pos].WaitingVisibility = Visibility.Collapsed;

            UploadTestTasks.TestErrors resultado = await Task.Run(() => UploadTestTasks.UploadTests(true));

            if (resultado == UploadTestTasks.TestErrors.E_OK)
            {
                list_steps[pos].CircleProgress = false;
                list_steps[pos].OkVisibility = Visibility.Visible;
                result = true;
            }
            else if (resultado == UploadTestTasks.TestErrors.E_NOT_FILES_FOUND)
            {
                list_steps[pos].CircleProgress = false;
                list_steps[pos].SkipVisibility = Visibility.Visible;

                result = true;
            }
            else
            {
                list_steps[pos].CircleProgress = false;
                list_steps[pos].ErrorVisibility = Visibility.Visible;
            }

            return result;
        }

        /// <summary>
        /// Only E_OK counts as success here; this step has no skip outcome. The waiting icon is
        /// hidden rather than collapsed, so it keeps its layout space.
        /// </summary>
        private async Task<bool> SyncConfiguration(int pos)
        {
            bool result = false;

            list_steps[pos].CircleProgress = true;
            list_steps[pos].IsEnabled = true;
            list_steps[pos].WaitingVisibility = Visibility.Hidden;


            if (await Task.Run(() => UploadConfigurationTask.UploadConfiguration()) == UploadConfigurationTask.ConfigurationErrors.E_OK)
            {
                list_steps[pos].CircleProgress = false;
                list_steps[pos].OkVisibility = Visibility.Visible;
                result = true;
            }
            else
            {
                list_steps[pos].CircleProgress = false;
                list_steps[pos].ErrorVisibility = Visibility.Visible;
            }

            return result;
        }

        /// <summary>
        /// Success or failure of this step alone decides whether RunTasks goes on to the update
        /// steps.
        /// </summary>
        private async Task<bool> CheckUpdate(int pos)
        {
            bool result = false;

            list_steps[pos].CircleProgress = true;
            list_steps[pos].IsEnabled = true;
            list_steps[pos].WaitingVisibility = Visibility.Collapsed;

            if (await Task.Run(() => UpdateTasks.CheckPendingUpdates()) == UpdateTasks.UpdateErrors.E_OK)
            {
                list_steps[pos].CircleProgress = false;
                list_steps[pos].OkVisibility = Visibility.Visible;
                result = true;
            }
            else
            {
                list_steps[pos].CircleProgress = false;
                list_steps[pos].ErrorVisibility = Visibility.Visible;
            }

            return result;
        }
        /// <summary>
        /// Treated as a skipped success unless a needed, compatible software update is still
        /// pending after filtering and firmware reconcile. The spinner starts only when there is
        /// work to do.
        /// </summary>
        private async Task<bool> UpdateSoftware(int pos)
        {
            bool result = false;

            list_steps[pos].IsEnabled = true;
            list_steps[pos].WaitingVisibility = Visibility.Collapsed;
            if (Globals.PendingUpdates == null || Globals.PendingUpdates.update_soft == null || !Globals.PendingUpdates.update_soft.IsNeccesary || Globals.PendingUpdates.update_soft.NotCompatible)
            {
                list_steps[pos].SkipVisibility = Visibility.Visible;

                return true;
            }
            list_steps[pos].CircleProgress = true;


            if (await Task.Run(() => UpdateTasks.UpdateSoftware()) == UpdateTasks.UpdateErrors.E_OK)
            {
                list_steps[pos].CircleProgress = false;
                list_steps[pos].OkVisibility = Visibility.Visible;
                result = true;
            }
            else
            {
                list_steps[pos].CircleProgress = false;
                list_steps[pos].ErrorVisibility = Visibility.Visible;
            }

            return result;
        }
        /// <summary>
        /// Audio goes through a local check before download. With no pending audio entry, or an
        /// incompatible one, the row is skipped. If the local audio is correct, a download happens
        /// only when IsNeccesary is already set. If the local audio is not correct, IsNeccesary is
        /// forced on, so the download runs even if the update check did not request it.
        /// </summary>
        private async Task<bool> UpdateAudios(int pos)
        {
            bool result = false;

            list_steps[pos].IsEnabled = true;
            list_steps[pos].WaitingVisibility = Visibility.Collapsed;

            if (Globals.PendingUpdates == null || Globals.PendingUpdates.AudioS == null)
            {
                Log.AddInfo(
                    $"[AUDIO_SKIP] sn={Globals.CurrentDeviceSN} reason=pending_audio_null");

                list_steps[pos].SkipVisibility = Visibility.Visible;
                return true;
            }

            Log.AddInfo(
                $"[AUDIO_DECISION_BEFORE_LOCAL_CHECK] " +
                $"sn={Globals.CurrentDeviceSN} " +
                $"rdn_audio_needed={Globals.PendingUpdates.AudioS.IsNeccesary} " +
                $"audio_notCompatible={Globals.PendingUpdates.AudioS.NotCompatible}");

            if (Globals.PendingUpdates.AudioS.NotCompatible)
            {
                Log.AddInfo(
                    $"[AUDIO_SKIP] sn={Globals.CurrentDeviceSN} reason=audio_not_compatible");

                list_steps[pos].SkipVisibility = Visibility.Visible;
                return true;
            }

            ValidateTasks.AudiosValidationResult localAudioValidation = await Task.Run(() => ValidateTasks.CheckAudios(UpdateTasks._audioName));

            Log.AddInfo(
                $"[AUDIO_LOCAL_CHECK] sn={Globals.CurrentDeviceSN} result={localAudioValidation}");

            if (localAudioValidation == ValidateTasks.AudiosValidationResult.CORRECT)
            {
                if (!Globals.PendingUpdates.AudioS.IsNeccesary)
                {
                    Log.AddInfo(
                        $"[AUDIO_SKIP] sn={Globals.CurrentDeviceSN} " +
                        $"reason=rdn_not_needed_and_local_audio_correct");

                    list_steps[pos].SkipVisibility = Visibility.Visible;
                    return true;
                }

                Log.AddInfo(
                    $"[AUDIO_DOWNLOAD_REQUIRED] sn={Globals.CurrentDeviceSN} " +
                    $"reason=rdn_audio_needed_and_local_audio_correct");
            }
            else
            {
                // Forcing the flag also makes HasPendingUpdate and the audio part of CheckFiles
                // treat audio as pending.
                Globals.PendingUpdates.AudioS.IsNeccesary = true;

                Log.AddInfo(
                    $"[AUDIO_FORCE_DOWNLOAD] sn={Globals.CurrentDeviceSN} " +
                    $"reason=local_audio_invalid localResult={localAudioValidation}");
            }

            list_steps[pos].CircleProgress = true;
            list_steps[pos].ProgressBarVisibility = Visibility.Visible;

            // The row itself is passed to UpdateTasks.UpdateAudios, and its progress bar is shown
            // only for the length of this call.
            UpdateTasks.UpdateErrors updateAudiosResult = await Task.Run(() => UpdateTasks.UpdateAudios(list_steps[pos]));

            list_steps[pos].ProgressBarVisibility = Visibility.Hidden;

            if (updateAudiosResult == UpdateTasks.UpdateErrors.E_OK)
            {
                list_steps[pos].CircleProgress = false;
                list_steps[pos].OkVisibility = Visibility.Visible;

                result = true;

                Log.AddInfo(
                    $"[AUDIO_UPDATE_RESULT] sn={Globals.CurrentDeviceSN} result=OK");
            }
            else
            {
                list_steps[pos].CircleProgress = false;
                list_steps[pos].ErrorVisibility = Visibility.Visible;

                result = false;

                Log.AddInfo(
                    $"[AUDIO_UPDATE_RESULT] sn={Globals.CurrentDeviceSN} result={updateAudiosResult}");
            }

            return result;
        }
         /// <summary>
         /// Same gating as UpdateSoftware, but for the pending configuration update: without one
         /// that is needed and compatible, the row is skipped and counts as success.
         /// </summary>
         private async Task<bool> UpdateConfig(int pos)
        {
            bool result = false;

            list_steps[pos].IsEnabled = true;
            list_steps[pos].WaitingVisibility = Visibility.Collapsed;
            if (Globals.PendingUpdates == null || Globals.PendingUpdates.ConfigSoft == null || !Globals.PendingUpdates.ConfigSoft.IsNeccesary || Globals.PendingUpdates.ConfigSoft.NotCompatible)
            {
                list_steps[pos].SkipVisibility = Visibility.Visible;
                return true;
            }
            list_steps[pos].CircleProgress = true;
            if (await Task.Run(() => UpdateTasks.UpdateConfig()) == UpdateTasks.UpdateErrors.E_OK)
            {
                list_steps[pos].CircleProgress = false;
                list_steps[pos].OkVisibility = Visibility.Visible;
                result = true;
            }
            else
            {
                list_steps[pos].CircleProgress = false;
                list_steps[pos].ErrorVisibility = Visibility.Visible;
            }

            return result;
        }


        /// <summary>
        /// Starts a silent eject on the thread pool without waiting for it, then navigates. If the
        /// software row is not skipped, it goes to UpdateInfoPage. Otherwise, if the configuration
        /// or audio row is not skipped, it goes to ConfInfoPage. If all three rows are skipped, the
        /// page stays where it is.
        /// </summary>
        private void StartUpdateClick(object sender, RoutedEventArgs e)
        {
            _ = System.Threading.Tasks.Task.Run(() => BravoLin.Utils.UsbEjectorHelper.SafeEjectSilent());

            if (this.list_steps[(int)StepsNums.UPDATE_SOFT].SkipVisibility != Visibility.Visible)
            {
                System.Console.WriteLine("UPDATE_SOFT");
                NavigationService.Navigate(new UpdateInfoPage());
            }
            else if (this.list_steps[(int)StepsNums.UPDATE_CONF].SkipVisibility != Visibility.Visible || this.list_steps[(int)StepsNums.UPDATE_AUDIO].SkipVisibility != Visibility.Visible)
            {
                System.Console.WriteLine("UPDATE_CONF");
                NavigationService.Navigate(new ConfInfoPage());
            }

        }

        private void GoHomeClick(object sender, RoutedEventArgs e)
        {
            // The eject is started without waiting for it, so navigation happens at once.
            _ = System.Threading.Tasks.Task.Run(() => BravoLin.Utils.UsbEjectorHelper.SafeEjectSilent());
            NavigationService?.Navigate(new DevicesMultiSelectorPage());
        }

        private void ReplayEmptyClick(object sender, RoutedEventArgs e)
        {
            this.Retry(sender, e);
        }

        private void ReplaySyncClick(object sender, RoutedEventArgs e)
        {
            // The dialog host is hidden through the view-model, so its bindings stay in place.
            msg_status.IsSyncStatusVisible = Visibility.Hidden;
            msg_status.IsSyncStatusOpen = false;

            this.Retry(sender, e);
        }

        /// <summary>
        /// Resets only the icons of every row to waiting. Spinner, enabled state and progress bar
        /// keep their last values until the step methods set them again. After a successful unlock,
        /// RunTasks runs again from the first step with a new session id. A failed unlock sends the
        /// user to ConnectDevicePage.
        /// </summary>
        private async Task Retry(object sender, RoutedEventArgs e)
        {
            foreach (var step in this.list_steps)
            {
                step.ErrorVisibility = Visibility.Collapsed;
                step.OkVisibility = Visibility.Collapsed;
                step.WaitingVisibility = Visibility.Visible;
                step.SkipVisibility = Visibility.Collapsed;
            }

            // Task.Run unwraps the task returned by Unlock, so the comparison is on the unlock
            // result itself.
            if (await Task.Run(() => UnlockDeviceTasks.Unlock()) == UnlockDeviceTasks.UnlockErrors.E_OK)
            {
                msg_status.IsError = Visibility.Collapsed;
                msg_status.InProccess = Visibility.Visible;
                await this.RunTasks();
            }
            else
            {
                try
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        NavigationService?.Navigate(new ConnectDevicePage(true));
                    });
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("Error: " + ex.Message);
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        NavigationService?.Navigate(new DevicesMultiSelectorPage());
                    });
                }
            }

        }
    }
}
