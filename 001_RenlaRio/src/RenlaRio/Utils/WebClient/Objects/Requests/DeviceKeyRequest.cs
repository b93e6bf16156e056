/*
 * Request body carrying only a device serial, written under the JSON key serial.
 */
using Newtonsoft.Json;

namespace RenlaRio.Utils.WebClient.Objects.Requests
{
    public class DeviceKeyRequest
    {
        public DeviceKeyRequest(string deviceSerial)
        {
            Serial = deviceSerial;
        }

        [JsonProperty("serial")]
        public string Serial { get; set; }
    }
}
