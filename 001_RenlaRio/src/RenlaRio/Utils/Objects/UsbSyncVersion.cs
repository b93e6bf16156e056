/*
 * Holds a version string paired with its VERSION_STATUS value.
 */
namespace RenlaRio.Utils.Objects
{
    class UsbSyncVersion
    {
        public string version { get; set; }
        public VERSION_STATUS status { get; set; }
    }
}
