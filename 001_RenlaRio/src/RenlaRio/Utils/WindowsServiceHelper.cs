/*
 * Changes the start mode of two Windows services and stops or starts them, each identified by a
 * fixed service name. Start-mode changes build a hidden cmd.exe process that runs "sc config
 * <name> start=disabled" or "start=auto", wait for it to finish and turn its exit code into a
 * ServiceDisableResult. Stopping and starting create a ServiceController, request the state
 * change, then poll the status once a second for at most _serviceStopMarginTime rounds, returning
 * a ServiceStopResult. The public methods come in search/storage pairs that differ only in the
 * service name and share the private helpers. Errors are logged through Serilog's static
 * Log.Logger instead of being thrown, so callers see only the enum value.
 */
using RenlaRio.Utils.Logging;
using Serilog;
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace RenlaRio.Utils
{
    public static class WindowsServiceHelper
    {
        #region Public Enums
        /// <summary>
        /// Outcome of a start-mode change: StartInfoError when no ProcessStartInfo was built,
        /// RunError when Process.Start returns false, ProcessError when launching or waiting
        /// throws, AccessError for exit code 5, Success for exit code 0, and Failed for any other
        /// exit code.
        /// </summary>
        public enum ServiceDisableResult
        {
            Failed,
            Success,
            StartInfoError,
            AccessError,
            RunError,
            ProcessError
        }
        /// <summary>
        /// Outcome of a stop or a start, since the start methods return this type too; TimeoutError
        /// means the polling rounds ran out before the target status was reached.
        /// </summary>
        public enum ServiceStopResult
        {
            Failed,
            Success,
            ControllerError,
            TimeoutError
        }
        #endregion

        #region Private Properties
        private static string _windowsSearchServiceName { get; } = "WSearch";
        private static string _storageServiceName { get; } = "StorSvc";
        /// <summary>
        /// Number of one-second polling rounds in StopService and StartService; with 30, a state
        /// change that never completes returns TimeoutError after about 30 seconds plus the time
        /// spent in each Refresh.
        /// </summary>
        private static int _serviceStopMarginTime { get; set; } = 30;
        #endregion

        #region Public Methods

        /// <summary>
        /// Changes only the configured start mode to Disabled; a running instance keeps running
        /// until TryStopSearchService is called.
        /// </summary>
        public static ServiceDisableResult TryDisableSearchService()
        {
            var result = ServiceDisableResult.Failed;

            var startInfo = TryGetProcessStartInfo(_windowsSearchServiceName, ServiceStartMode.Disabled);
            if (startInfo != null)
            {
                result = TryRunProcessStartInfo(startInfo);
            }
            else
            {
                result = ServiceDisableResult.StartInfoError;
            }

            return result;
        }
        /// <summary>
        /// Same sequence as TryDisableSearchService, applied to the storage service name.
        /// </summary>
        public static ServiceDisableResult TryDisableStorageService()
        {
            var result = ServiceDisableResult.Failed;

            var startInfo = TryGetProcessStartInfo(_storageServiceName, ServiceStartMode.Disabled);
            if (startInfo != null)
            {
                result = TryRunProcessStartInfo(startInfo);
            }
            else
            {
                result = ServiceDisableResult.StartInfoError;
            }

            return result;
        }
        /// <summary>
        /// Any exception from creating the controller or from Stop is caught and logged here, so
        /// the method returns Failed instead of throwing.
        /// </summary>
        public static ServiceStopResult TryStopSearchService()
        {
            var result = ServiceStopResult.Failed;

            try
            {
                var serviceController = new ServiceController(_windowsSearchServiceName);

                if (serviceController != null)
                {
                    result = StopService(serviceController);
                }
                else
                {
                    result = ServiceStopResult.ControllerError;
                    Log.Logger.Error("serviceController"
                                                .ArgumentNullLog("WindowsServiceHelper", "TryStopSearchService"));
                }

                // Close releases the controller's handle to the service once the stop attempt has
                // returned.
                serviceController.Close();

            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex.FormatToLog("WindowsServiceHelper", "TryStopSearchService"));
            }

            return result;
        }

        /// <summary>
        /// Same sequence as TryStopSearchService, applied to the storage service name and logged
        /// under its own method name.
        /// </summary>
        public static ServiceStopResult TryStopStorageService()
        {
            var result = ServiceStopResult.Failed;

            try
            {
                var serviceController = new ServiceController(_storageServiceName);

                if (serviceController != null)
                {
                    result = StopService(serviceController);
                }
                else
                {
                    result = ServiceStopResult.ControllerError;
                    Log.Logger.Error("serviceController"
                                                .ArgumentNullLog("WindowsServiceHelper", "TryStopStorageService"));
                }

                serviceController.Close();

            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex.FormatToLog("WindowsServiceHelper", "TryStopStorageService"));
            }

            return result;
        }

        /// <summary>
        /// Sets the start mode to Automatic but does not start the service; TryStartSearchService
        /// does that, and the result still uses ServiceDisableResult.
        /// </summary>
        public static ServiceDisableResult TryEnableSearchService()
        {
            var result = ServiceDisableResult.Failed;

            var startInfo = TryGetProcessStartInfo(_windowsSearchServiceName, ServiceStartMode.Automatic);
            if (startInfo != null)
            {
                result = TryRunProcessStartInfo(startInfo);
            }
            else
            {
                result = ServiceDisableResult.StartInfoError;
            }

            return result;
        }

        /// <summary>
        /// Storage-service counterpart of TryEnableSearchService, sharing the same helpers and
        /// result codes.
        /// </summary>
        public static ServiceDisableResult TryEnableStorageService()
        {
            var result = ServiceDisableResult.Failed;

            var startInfo = TryGetProcessStartInfo(_storageServiceName, ServiceStartMode.Automatic);
            if (startInfo != null)
            {
                result = TryRunProcessStartInfo(startInfo);
            }
            else
            {
                result = ServiceDisableResult.StartInfoError;
            }

            return result;
        }
        /// <summary>
        /// Starts the service now, whatever its configured start mode, and reports the outcome
        /// through ServiceStopResult.
        /// </summary>
        public static ServiceStopResult TryStartSearchService()
        {
            var result = ServiceStopResult.Failed;

            try
            {
                var serviceController = new ServiceController(_windowsSearchServiceName);

                if (serviceController != null)
                {
                    result = StartService(serviceController);
                }
                else
                {
                    result = ServiceStopResult.ControllerError;
                    Log.Logger.Error("serviceController"
                                                .ArgumentNullLog("WindowsServiceHelper", "TryStartSearchService"));
                }

                serviceController.Close();

            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex.FormatToLog("WindowsServiceHelper", "TryStartSearchService"));
            }

            return result;
        }
        public static ServiceStopResult TryStartStorageService()
        {
            var result = ServiceStopResult.Failed;

            try
            {
                var serviceController = new ServiceController(_storageServiceName);

                if (serviceController != null)
                {
                    result = StartService(serviceController);
                }
                else
                {
                    result = ServiceStopResult.ControllerError;
                    Log.Logger.Error("serviceController"
                                                .ArgumentNullLog("WindowsServiceHelper", "TryStartStorageService"));
                }

                serviceController.Close();

            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex.FormatToLog("WindowsServiceHelper", "TryStartStorageService"));
            }

            return result;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Only Disabled and Automatic are accepted; any other mode throws NotSupportedException,
        /// which is caught and logged, so null is returned and the caller reports StartInfoError.
        /// For example, ("StorSvc", Automatic) produces Arguments "/C sc config StorSvc
        /// start=auto".
        /// </summary>
        private static ProcessStartInfo TryGetProcessStartInfo(string serviceName, ServiceStartMode startMode)
        {
            ProcessStartInfo startInfo = null;

            try
            {
                if (startMode == ServiceStartMode.Disabled)
                {
                    // /C makes cmd exit as soon as sc finishes, so the later WaitForExit returns
                    // and ExitCode holds the exit code of the sc command.
                    startInfo = new ProcessStartInfo
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = "CMD.EXE",
                        Arguments = $"/C sc config {serviceName} start=disabled"
                    };
                }
                else if (startMode == ServiceStartMode.Automatic)
                {
                    startInfo = new ProcessStartInfo
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = "CMD.EXE",
                        Arguments = $"/C sc config {serviceName} start=auto"
                    };
                }
                else
                {
                    throw new NotSupportedException($"NOT SUPPORTED EXCEPTION | " +
                                                    $"ServiceStartMode: {startMode.ToString()} Not Allowed! ");
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex.FormatToLog("WindowsServiceHelper", "TryGetProcessStartInfo"));
            }

            return startInfo;
        }

        /// <summary>
        /// Runs the prepared command synchronously; the exit code is read only after the process
        /// has ended.
        /// </summary>
        private static ServiceDisableResult TryRunProcessStartInfo(ProcessStartInfo startInfo)
        {
            var result = ServiceDisableResult.Failed;

            try
            {
                using (Process process = new Process { StartInfo = startInfo })
                {
                    if (process.Start())
                    {
                        // WaitForExit has no timeout, so a sc command that hangs would also block
                        // the caller here.
                        process.WaitForExit();

                        // Exit code 0 maps to Success and 5 to AccessError; any other nonzero code
                        // leaves the result at Failed.
                        if (process.ExitCode == 0)
                        {
                            result = ServiceDisableResult.Success;
                        }
                        else if (process.ExitCode == 5)
                        {
                            result = ServiceDisableResult.AccessError;
                        }
                    }
                    else
                    {
                        result = ServiceDisableResult.RunError;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex.FormatToLog("WindowsServiceHelper", "TryDisableSearchService"));
                result = ServiceDisableResult.ProcessError;
            }

            return result;
        }
        /// <summary>
        /// If the service is already Stopped, Stop is never called and the final check returns
        /// Success at once. Otherwise, a service that stops after three rounds leaves count at 3
        /// and returns Success, while one that never stops reaches count 30, logs, and returns
        /// TimeoutError.
        /// </summary>
        private static ServiceStopResult StopService(ServiceController serviceController)
        {
            var result = ServiceStopResult.Failed;

            if (serviceController.Status != ServiceControllerStatus.Stopped)
            {
                int count = 0;

                serviceController.Stop();

                while (serviceController.Status != ServiceControllerStatus.Stopped)
                {
                    if (count < _serviceStopMarginTime)
                    {
                        Thread.Sleep(1000);
                        // ServiceController caches Status, so without Refresh the loop would keep
                        // reading the old value and only leave through the timeout.
                        serviceController.Refresh();
                        count++;
                    }
                    else
                    {
                        result = ServiceStopResult.TimeoutError;
                        Log.Logger.Error("_windowsSearchServiceName"
                                                .StopTimeoutLog("WindowsServiceHelper", "TryStopSearchService"));
                        break;
                    }
                }

            }

            // This check covers both ways of reaching Stopped: already stopped before the call, or
            // stopped during the loop.
            if (serviceController.Status == ServiceControllerStatus.Stopped)
            {
                result = ServiceStopResult.Success;
            }

            return result;
        }
        /// <summary>
        /// Mirrors StopService with Running as the target: it skips Start when the service already
        /// runs, polls with the same round limit, and returns Success only if the final status is
        /// Running.
        /// </summary>
        private static ServiceStopResult StartService(ServiceController serviceController)
        {
            var result = ServiceStopResult.Failed;

            if (serviceController.Status != ServiceControllerStatus.Running)
            {
                int count = 0;

                serviceController.Start();

                while (serviceController.Status != ServiceControllerStatus.Running)
                {
                    if (count < _serviceStopMarginTime)
                    {
                        // Refresh is needed here for the same reason as in StopService, because
                        // Status is cached between reads.
                        Thread.Sleep(1000);
                        serviceController.Refresh();
                        count++;
                    }
                    else
                    {
                        result = ServiceStopResult.TimeoutError;
                        Log.Logger.Error("_windowsSearchServiceName"
                                                .StopTimeoutLog("WindowsServiceHelper", "TryStopSearchService"));
                        break;
                    }
                }

            }

            if (serviceController.Status == ServiceControllerStatus.Running)
            {
                result = ServiceStopResult.Success;
            }

            return result;
        }


        #endregion

    }

}
