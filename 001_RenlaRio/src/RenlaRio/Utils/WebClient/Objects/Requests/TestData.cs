using Newtonsoft.Json;

namespace RenlaRio.Utils.WebClient.Objects.Requests
{
    /// <summary>
    /// A device's monthly test file; Newtonsoft writes the bytes as base64.
    /// </summary>
    public class TestData
    {
        public TestData(string testId, string serial, byte[] data)
        {
            TestId = testId;
            Serial = serial;
            Data = data;
        }

        [JsonProperty("test_id")]
        public string TestId { get; set; }
        [JsonProperty("serial")]
        public string Serial { get; set; }
        [JsonProperty("data")]
        public byte[] Data { get; set; }
    }
}
