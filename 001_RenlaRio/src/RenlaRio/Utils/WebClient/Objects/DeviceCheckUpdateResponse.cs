using System.Collections.Generic;

namespace RenlaRio.Utils.WebClient.Objects
{
    /// <summary>
    /// The updates pending for a device. Succes is -1 when the check failed.
    /// </summary>
    public class DeviceCheckUpdateResponse
    {
        public int Succes { get; set; }
        public PendingUpdate update_soft { get; set; }
        public PendingUpdate ConfigSoft { get; set; }
        public PendingAudioUpdate AudioS { get; set; }
    }

    public class PendingUpdate
    {
        public bool IsNeccesary { get; set; }
        public bool NotCompatible { get; set; }
        public string Version { get; set; }
        public string OldVersion { get; set; }
    }

    public class PendingAudioUpdate : PendingUpdate
    {
        /// <summary>
        /// Audio files each language folder must hold.
        /// </summary>
        public int NumAudios { get; set; }
        public AudiosOptions AudiosOpts { get; set; }
    }

    public class AudiosOptions
    {
        /// <summary>
        /// Language folder names, such as "ENG".
        /// </summary>
        public List<string> AudiosList { get; set; }
    }
}
