/*
 * Newtonsoft-mapped reply holding an integer success flag and the DeviceEpisodeData list under
 * "episodes".
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BravoLin.Utils.WebClient.Objects.Response
{
    public class DeviceEpisodesListResponse
    {
        [JsonProperty("success")]
        public int success { get; set; }
        [JsonProperty("episodes")]
        public List<DeviceEpisodeData> episodes { get; set; }
    }
}
