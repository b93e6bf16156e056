/*
 * Newtonsoft model binding the "ssid" and "mac" reply fields to SSID and MAC.
 */
using Newtonsoft.Json;

namespace BravoLin.Utils.WebClient.Objects.Response
{
    public class WifiUpdateResponse
    {
        [JsonProperty("ssid")]
        public string SSID { get; set; }
        [JsonProperty("mac")]
        public string MAC { get; set; }
    }
}
