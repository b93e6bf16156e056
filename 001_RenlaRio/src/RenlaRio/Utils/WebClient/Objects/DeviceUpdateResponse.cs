/*
 * Two booleans, bound by name, spelling included, to same-named JSON fields.
 */
namespace RenlaRio.Utils.WebClient.Objects
{
    public class DeviceUpdateResponse
    {
        public bool ConfiguratonUpdate { get; set; }
        public bool SoftwareUpdate { get; set; }
    }
}
