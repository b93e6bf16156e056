/*
 * JSON request body, serialized with Newtonsoft.Json, that sends a device serial together with a
 * status entry for each of software, config and audio; each entry holds old and new version
 * strings plus two flags, status and applies.
 */
using Newtonsoft.Json;

namespace RenlaRio.Utils.WebClient.Objects.Requests
{
    public class UpdateStatusRequest
    {
        [JsonProperty("serial")]
        public string Serial { get; set; }

        [JsonProperty("software_status")]
        public StatusInfo SoftwareStatus { get; set; }

        [JsonProperty("config_status")]
        public StatusInfo ConfigStatus { get; set; }

        [JsonProperty("audio_status")]
        public StatusInfo AudioStatus { get; set; }

    }

    public class StatusInfo
    {
        [JsonProperty("new_version")]
        public string NewVersion { get; set; }

        [JsonProperty("old_version")]
        public string OldVersion { get; set; }

        /// <summary>
        /// Both flags serialize as JSON true or false and are false when left unset.
        /// </summary>
        [JsonProperty("status")]
        public bool Status { get; set; }

        [JsonProperty("applies")]
        public bool Applies { get; set; }
    }

}
