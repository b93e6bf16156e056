/*
 * Prepares the WPF app before any window opens: it picks the UI culture, builds a data protector,
 * makes sure a shared client exists, starts logging and the outbox, then tries to disable and stop
 * the Windows Search and Storage Sense services. Culture is set first, so resource strings shown
 * later, such as the compatibility message, use the chosen language. Outbox initialisation and
 * recovery get Serilog.Log.Logger only after Utils.Log.Start has run. Items left in a sending
 * state are moved back to pending before an upload is triggered, so the first upload can pick them
 * up.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using RenlaRio;
using RenlaRio.Tasks;
using RenlaRio.Utils;
using RenlaRio.Utils.WebClient;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using static RenlaRio.Tasks.Globals;

using BravoLin.Properties;
using BravoLin.Utils;
using BravoLin.Utils.Outbox;
using Serilog;

namespace BravoLin
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            SetCurrentLanguage();
            CreateServices();

            if (Globals.Client == null)
            {
                Globals.Client = new Client();
            }

            Utils.Log.Start();

            // Arrancar Outbox runtime
            Utils.Outbox.OutboxRuntime.Init(Serilog.Log.Logger);
            Utils.Outbox.OutboxRecover.RecoverSendingToPending(Serilog.Log.Logger);

            // Intentar vaciar outbox al abrir la app
            Utils.Outbox.OutboxRuntime.Service.TriggerUpload();

            DisableWindowsServices();
            StopWindowsServices();
            base.OnStartup(e);
        }

        private static void CreateServices()
        {
            var serviceCollection = new ServiceCollection();
            // Keys are kept under the roaming AppData folder in GaldaTo\Keys and encrypted with
            // DPAPI. The protector's purpose string is the executing assembly's name, so data can
            // only be unprotected through a protector created with that same name.
            serviceCollection.AddDataProtection()
                .ProtectKeysWithDpapi()
                .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GaldaTo\\Keys\\")));
            DataProtector = serviceCollection
            .BuildServiceProvider()
            .GetDataProtector(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
        }

        private static void SetCurrentLanguage()
        {
            // The stored index is used only if it lies between 0 and the number of supported
            // cultures minus 1. Otherwise the thread culture is used when it is supported, or else
            // the first entry, and that choice is saved. For example, with three cultures, a
            // stored 5 and a thread culture at index 1, index 1 is saved.
            int defaultLang = Settings.Default.defaultLang;
            //.. set default lang.
            if (defaultLang >= SuporteCultures.Count() || defaultLang < 0)
            {
                if (SuporteCultures.Contains(System.Threading.Thread.CurrentThread.CurrentCulture))
                {
                    var cultIndex = SuporteCultures.IndexOf(System.Threading.Thread.CurrentThread.CurrentCulture);
                    if (cultIndex >= 0 && cultIndex < SuporteCultures.Count)
                    {
                        CultureInfo = SuporteCultures.ElementAt(cultIndex);
                        Settings.Default.defaultLang = cultIndex;
                        Settings.Default.Save();
                    }
                }
                else
                {
                    CultureInfo = SuporteCultures.ElementAt(0);
                    Settings.Default.defaultLang = 0;
                    Settings.Default.Save();
                }
            }
            else
            {
                CultureInfo = SuporteCultures.ElementAt(defaultLang);
            }

            // Setting both culture and UI culture makes formatting and resource lookup on this
            // thread follow the chosen language.
            System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo;
            System.Threading.Thread.CurrentThread.CurrentUICulture = CultureInfo;
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Open Login window.
            LoginWindow window = new LoginWindow();
            window.Show();
        }


        /// <summary>
        /// Disables Windows Search and Storage Sense services
        /// </summary>
        private static void DisableWindowsServices()
        {
            // Both disable attempts run before the OS version check, so they happen on every
            // version.
            var searchResult = WindowsServiceHelper.TryDisableSearchService();
            var storeResult = WindowsServiceHelper.TryDisableStorageService();

            // At version 6.2 or lower, only the compatibility message is shown and disable
            // failures are not reported.
            if (Environment.OSVersion.Version <= new Version(6, 2))
            {
                MessageBox.Show(LangResources.win10_compatibility);
                return;
            }

            if (searchResult != WindowsServiceHelper.ServiceDisableResult.Success
                || storeResult != WindowsServiceHelper.ServiceDisableResult.Success)
            {
                MessageBox.Show("Can't Stop Required Windows Services for correct application workflow. Please restart the application. If the problem persists, please contact with support.");
            }
        }

        private static void StopWindowsServices()
        {
            var searchResult = WindowsServiceHelper.TryStopSearchService();
            var storeResult = WindowsServiceHelper.TryStopStorageService();

            // Stop failures are reported only at version 6.2 or higher, but both stop attempts
            // have already run.
            if (Environment.OSVersion.Version >= new Version(6, 2))
            {
                if (searchResult != WindowsServiceHelper.ServiceStopResult.Success
                    || storeResult != WindowsServiceHelper.ServiceStopResult.Success)
                {
                    MessageBox.Show("Can't Stop Required Windows Services for correct application workflow. Please restart the application. If the problem persists, please contact with support.");
                }
            }
        }
    }
}
