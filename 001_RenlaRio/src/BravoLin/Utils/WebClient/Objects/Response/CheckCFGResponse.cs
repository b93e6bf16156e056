/*
 * Holds the configuration-check reply. Its property names map only when System.Text.Json reads it,
 * because Newtonsoft ignores JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace BravoLin.Utils.WebClient.Objects.Response
{
    public class CheckCFGResponse
    {
        [JsonPropertyName("sn")]
        public string sn { get; set; }
        [JsonPropertyName("updateCFG")]
        public bool updateCFG { get; set; }
        [JsonPropertyName("hasWifi")]
        public bool HasWifi { get; set; }
        [JsonPropertyName("priority")]
        public int Priority { get; set; }
        [JsonPropertyName("status")]
        public int Status { get; set; }
    }
}
