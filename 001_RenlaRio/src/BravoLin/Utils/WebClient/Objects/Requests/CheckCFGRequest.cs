/*
 * Builds the JSON body pairing a raw configuration byte array with a device serial. The factory
 * always sends an empty configuration string, and Newtonsoft writes the byte array under "data" as
 * Base64.
 */
using Newtonsoft.Json;

namespace BravoLin.Utils.WebClient.Objects.Requests
{
    internal class CheckCFGRequest
    {        
        public static CheckCFGRequest GetcfgCheckDataRequest(byte[] data, string serial)
        {
            return new CheckCFGRequest
            {
                CFG = data,
                Serial = serial,
                Configuration = ""
            };
        }

        [JsonProperty("data")]
        public byte[] CFG { get; set; }
        [JsonProperty("serial")]
        public string Serial { get; set; }
        [JsonProperty("configuration")]
        public string Configuration { get; set; }
    }
}
