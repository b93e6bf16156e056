/*
 * Describes the shape a device listing is read into: flat fields at the root, plus nested objects
 * for the group and program references, the update flags and the Wi-Fi state. A nested object is
 * left null when its JSON key is missing.
 */
using System;

namespace RenlaRio.Utils.WebClient.Objects
{
    /// <summary>
    /// A device as the cloud lists it; the member names mirror the JSON.
    /// </summary>
    public class DeviceDataResponseV2
    {
        public string serial { get; set; }
        public string identifier { get; set; }
        public NamedReference group { get; set; }
        public NamedReference program { get; set; }
        public DeviceUpdatesStatus updates_status { get; set; }
        /// <summary>
        /// These fields are nullable, so a null or missing value in the JSON stays null instead of
        /// becoming a default date or number.
        /// </summary>
        public DateTime? last_wifi_synchronization { get; set; }
        public DateTime? last_full_update_usb { get; set; }
        public int? update_source { get; set; }
        public string soft_version { get; set; }
        public DeviceComms comms { get; set; }
    }

    /// <summary>
    /// Used for both group and program: an id paired with a display name.
    /// </summary>
    public class NamedReference
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public class DeviceUpdatesStatus
    {
        public bool has_new_audio { get; set; }
        public bool has_new_cfg { get; set; }
        public bool has_new_soft { get; set; }
    }

    public class DeviceComms
    {
        public DeviceWifi wifi { get; set; }
    }

    public class DeviceWifi
    {
        public string ssid { get; set; }
        public bool is_waitting { get; set; }
    }
}
