namespace RenlaRio.Utils.WebClient.Objects
{
    /// <summary>
    /// What the device's program lets this sync do.
    /// </summary>
    public class SyncCapabilitiesResponse
    {
        public bool is_emt_program { get; set; }
        public bool can_sync_configuration { get; set; }
        public bool can_sync_software { get; set; }
        public bool can_sync_audio { get; set; }
    }
}
