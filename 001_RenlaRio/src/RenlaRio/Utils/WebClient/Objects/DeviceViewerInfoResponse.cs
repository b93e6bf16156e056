using System;

namespace RenlaRio.Utils.WebClient.Objects
{
    /// <summary>
    /// A device's last test, battery and pads; success is 1 when the cloud knows the device.
    /// </summary>
    public class DeviceViewerInfoResponse
    {
        public int success { get; set; }
        public string serial { get; set; }
        public DateTime? last_test_datetime { get; set; }
        public string last_test_type { get; set; }
        public int? battery_percent { get; set; }
        public DateTime? pads_expiration_date { get; set; }
    }
}
