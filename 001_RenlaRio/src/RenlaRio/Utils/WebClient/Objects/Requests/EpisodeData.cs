/*
 * Request body for one chunk of an episode: its id, the serial, the chunk's bytes, a part number
 * and a last flag. The constructor sets all of them together, and they are written under
 * snake_case keys.
 */
using Newtonsoft.Json;

namespace RenlaRio.Utils.WebClient.Objects.Requests
{
    /// <summary>
    /// One part of an episode file; Newtonsoft writes the bytes as base64.
    /// </summary>
    public class EpisodeData
    {
        /// <summary>
        /// No checks are made here; part and last are kept exactly as passed.
        /// </summary>
        public EpisodeData(string episodeId, string serial, byte[] data, int part, bool last)
        {
            EpisodeId = episodeId;
            Serial = serial;
            Data = data;
            Part = part;
            Last = last;
        }

        [JsonProperty("episode_id")]
        public string EpisodeId { get; set; }
        [JsonProperty("serial")]
        public string Serial { get; set; }
        [JsonProperty("data")]
        public byte[] Data { get; set; }
        [JsonProperty("part")]
        public int Part { get; set; }
        [JsonProperty("last")]
        public bool Last { get; set; }
    }
}
