/*
 * Version reply mapped for System.Text.Json. The version and its major and minor parts are
 * strings, while version_num binds only from a JSON number.
 */
using System.Text.Json.Serialization;

namespace BravoLin.Utils.WebClient.Objects.Response
{
    public class VersionUsbSyncResponse
    {
        [JsonPropertyName("version")]
        public string Version { get; set; }

        [JsonPropertyName("version_major")]
        public string version_major { get; set; }

        [JsonPropertyName("version_minor")]
        public string version_minor { get; set; }

        [JsonPropertyName("version_num")]
        public int version_num { get; set; }
    }
}
