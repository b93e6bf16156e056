/*
 * Hands out ready-made results through static properties. Success has Succeeded set. The others
 * leave it false and differ only in the ErrorMessage, inherited from BaseResult, that they set.
 */
namespace RenlaRio.Utils.WebClient.Objects
{
    /// <summary>
    /// Outcome of an episode, test or configuration upload.
    /// </summary>
    public class UploadResult : BaseResult
    {
        /// <summary>
        /// The setter is protected, so only this class or a subclass can mark success; other code
        /// uses the shared static results.
        /// </summary>
        public bool Succeeded { get; protected set; }

        /// <summary>
        /// Each outcome is one instance built once and returned on every call, so results can be
        /// compared by reference with these properties.
        /// </summary>
        private static readonly UploadResult _success = new UploadResult { Succeeded = true };
        public static UploadResult Success
        {
            get { return _success; }
        }

        /// <summary>
        /// Failed sets no ErrorMessage, unlike the three error results below.
        /// </summary>
        private static readonly UploadResult _failed = new UploadResult();
        public static UploadResult Failed
        {
            get { return _failed; }
        }

        private static readonly UploadResult _connectError = new UploadResult
        {
            ErrorMessage = "ERROR: The server did not accept the upload"
        };
        public static UploadResult ConnectError
        {
            get { return _connectError; }
        }

        private static readonly UploadResult _createError = new UploadResult
        {
            ErrorMessage = "ERROR: The upload request could not be built"
        };
        public static UploadResult CreateError
        {
            get { return _createError; }
        }

        private static readonly UploadResult _processError = new UploadResult
        {
            ErrorMessage = "ERROR: Can't connect with server or something go wrong, check logs..."
        };
        public static UploadResult ProcessError
        {
            get { return _processError; }
        }
    }
}
