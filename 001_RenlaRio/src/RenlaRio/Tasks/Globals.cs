using Microsoft.AspNetCore.DataProtection;
using RenlaRio.Utils.WebClient;
using RenlaRio.Utils.WebClient.Objects;
using System;
using System.Collections.Generic;

namespace RenlaRio.Tasks
{
    /// <summary>
    /// Plain static state shared by every window and task. Unlock reads Client, CurrentDeviceSN and
    /// TorvaniaDrive from here, so these must be set before it runs.
    /// </summary>
    public static class Globals
    {
        public static string CurrentDeviceSN { get; set; }
        public static DeviceDataResponseV2 CurrentDevice { get; set; }
        public static List<DeviceDataResponseV2> AvailableDevices { get; set; }
        /// <summary>
        /// Holds a drive root such as "E:\" after a successful search, and an empty string after a
        /// failed or cancelled one.
        /// </summary>
        public static string TorvaniaDrive { get; set; }
        public static DateTime WifiSetupStartTime { get; set; }
        public static Client Client { get; set; }
        public static DeviceCheckUpdateResponse PendingUpdates { get; set; }
        public static SyncCapabilitiesResponse CurrentSyncCapabilities { get; set; } = null;
        public static bool updateProccessStart { get; set; } = false;
        /// <summary>
        /// Starts as en-US, one of the cultures in SuporteCultures.
        /// </summary>
        public static System.Globalization.CultureInfo CultureInfo { get; set; } = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        public static List<System.Globalization.CultureInfo> SuporteCultures { get; } = new List<System.Globalization.CultureInfo>() {
            System.Globalization.CultureInfo.GetCultureInfo("en-US"),
            System.Globalization.CultureInfo.GetCultureInfo("es-ES"),
            System.Globalization.CultureInfo.GetCultureInfo("it-IT"),
            System.Globalization.CultureInfo.GetCultureInfo("fr-FR")
        };

        public static bool RetySync { get; set; } = false;

        public static long currentMonthTestSize { get; set; } = 0;

        public static long currentMonthTestSize_afterTest { get; set; } = -1;

        /// <summary>
        /// If the user account has the privilege to sync the pdf`s of the exams taken by the device owneer
        /// </summary>
        public static bool hasPDFSyncRole { get; set; } = false;

        public static string CurrentSyncSessionId { get; set; } = null;
        public static DateTimeOffset? CurrentSyncStartedAt { get; set; } = null;
        public static DateTimeOffset? CurrentSyncEndedAt { get; set; } = null;
        /// <summary>
        /// Must be assigned at startup, before any SessionHelper call protects or unprotects a
        /// value.
        /// </summary>
        public static IDataProtector DataProtector { get; set; }


    }

}
