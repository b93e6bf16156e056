/*
 * Request body that pairs a configuration id and a device serial with raw file bytes. The
 * constructor fills all three, and the JsonProperty attributes give the snake_case keys.
 */
using Newtonsoft.Json;

namespace RenlaRio.Utils.WebClient.Objects.Requests
{
    /// <summary>
    /// A device's USB.cfg; Newtonsoft writes the bytes as base64.
    /// </summary>
    public class ConfigurationData
    {
        public ConfigurationData(string configurationId, string serial, byte[] data)
        {
            ConfigurationId = configurationId;
            Serial = serial;
            Data = data;
        }

        [JsonProperty("configuration_id")]
        public string ConfigurationId { get; set; }
        [JsonProperty("serial")]
        public string Serial { get; set; }
        [JsonProperty("data")]
        public byte[] Data { get; set; }
    }
}
