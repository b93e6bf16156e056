/*
 * Holds the single unlock_key string from a JSON reply.
 */
namespace RenlaRio.Utils.WebClient.Objects
{
    public class DeviceKeyResponse
    {
        public string unlock_key { get; set; }
    }
}
