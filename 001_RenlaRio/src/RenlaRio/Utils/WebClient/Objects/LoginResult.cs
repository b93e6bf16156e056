namespace RenlaRio.Utils.WebClient.Objects
{
    /// <summary>
    /// Outcome of a login; each static property hands out one shared instance, as VersionResult
    /// does.
    /// </summary>
    public class LoginResult : BaseResult
    {
        public bool Succeeded { get; protected set; }
        public bool FirstLoginIn { get; protected set; }
        public bool ErrorOnConnect { get; protected set; }
        public bool ErrorOnModel { get; protected set; }

        private static readonly LoginResult _success = new LoginResult { Succeeded = true };
        public static LoginResult Success
        {
            get { return _success; }
        }

        private static readonly LoginResult _failed = new LoginResult();
        public static LoginResult Failed
        {
            get { return _failed; }
        }

        /// <summary>
        /// The account must complete its first login before it can use this program (HTTP 412).
        /// </summary>
        private static readonly LoginResult _firstLogin = new LoginResult { FirstLoginIn = true };
        public static LoginResult FirstLogin
        {
            get { return _firstLogin; }
        }

        private static readonly LoginResult _connectError = new LoginResult
        {
            ErrorOnConnect = true,
            ErrorMessage = "ERROR: Can't connect with server or something go wrong, check logs..."
        };
        public static LoginResult ConnectError
        {
            get { return _connectError; }
        }
    }
}
