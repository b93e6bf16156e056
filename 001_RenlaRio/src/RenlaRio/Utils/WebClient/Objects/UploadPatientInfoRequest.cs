/*
 * JSON body pairing a device serial with a list of patient entries, each sending a name under
 * "name_surname" and an integer "device_id".
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RenlaRio.Utils.WebClient.Objects
{
    public class UploadPatientInfoRequest
    {
        [JsonProperty("serial")]
        public string Serial { get; set; }
        [JsonProperty("patientData")]
        public List<PatientData> PatientData { get; set; }
    }

    public class PatientData
    {
        [JsonProperty("name_surname")]
        public  string Name { get; set; }
        [JsonProperty("device_id")]
        public int DeviceId { get; set; }
    }

}
