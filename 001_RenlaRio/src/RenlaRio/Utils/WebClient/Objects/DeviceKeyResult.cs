namespace RenlaRio.Utils.WebClient.Objects
{
    /// <summary>
    /// Outcome of asking the cloud for a device's unlock key.
    /// </summary>
    public class DeviceKeyResult : BaseResult
    {
        public bool Succeeded { get; protected set; }
        public bool Denied { get; protected set; }
        public string UnlockKey { get; protected set; }

        private static readonly DeviceKeyResult _failed = new DeviceKeyResult();
        public static DeviceKeyResult Failed
        {
            get { return _failed; }
        }

        /// <summary>
        /// The cloud refuses to unlock this device (HTTP 405).
        /// </summary>
        private static readonly DeviceKeyResult _notAllowed = new DeviceKeyResult
        {
            Denied = true,
            ErrorMessage = "ERROR: Unlocking this device is not allowed"
        };
        public static DeviceKeyResult NotAllowed
        {
            get { return _notAllowed; }
        }

        public static DeviceKeyResult Success(string unlockKey)
        {
            return new DeviceKeyResult
            {
                Succeeded = true,
                UnlockKey = unlockKey
            };
        }
    }
}
