/*
 * Newtonsoft request body carrying an SSID and a MAC. GetWifiDataRequest copies both arguments
 * unchanged, so null values pass straight through.
 */
using Newtonsoft.Json;

namespace BravoLin.Utils.WebClient.Objects
{
    public class WifiRequest
    {
        public static WifiRequest GetWifiDataRequest(string ssid, string mac)
        {
            return new WifiRequest
            {
                Ssid = ssid,
                Mac = mac
            };
        }

        [JsonProperty("ssid")]
        public string Ssid { get; set; }
        [JsonProperty("mac")]
        public string Mac { get; set; }
    }
}
