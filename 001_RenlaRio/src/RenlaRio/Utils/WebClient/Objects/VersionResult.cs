/*
 * Result of a version check, built through static members: four shared instances for success,
 * plain failure, processing error and connection error, plus NewVersion, which builds a fresh
 * result carrying the newer version and its release notes. Callers tell the cases apart by the
 * boolean flags; ErrorMessage is inherited from BaseResult.
 */
using System;

namespace RenlaRio.Utils.WebClient.Objects
{
    public class VersionResult : BaseResult
    {
        public bool Succeeded { get; protected set; }
        public bool ErrorOnProcess { get; protected set; }
        public bool ErrorOnConnect { get; protected set; }
        public bool NewVersionAvailable { get; protected set; }
        public Version Version { get; set; }
        public string ReleaseNotes { get; set; }

        private static readonly VersionResult _success = new VersionResult { Succeeded = true };
        public static VersionResult Success
        {
            get { return _success; }
        }

        /// <summary>
        /// Sets no flag and no message, so every boolean reads false.
        /// </summary>
        private static readonly VersionResult _failed = new VersionResult();
        public static VersionResult Failed
        {
            get { return _failed; }
        }

        /// <summary>
        /// The processing and connection errors carry the same message text; only their flags tell
        /// them apart.
        /// </summary>
        private static readonly VersionResult _processError = new VersionResult
        {
            ErrorOnProcess = true,
            ErrorMessage = "ERROR: Can't connect with server or something go wrong, check logs..."
        };
        public static VersionResult ProcessError
        {
            get { return _processError; }
        }

        private static readonly VersionResult _connectError = new VersionResult
        {
            ErrorOnConnect = true,
            ErrorMessage = "ERROR: Can't connect with server or something go wrong, check logs..."
        };
        public static VersionResult ConnectError
        {
            get { return _connectError; }
        }

        /// <summary>
        /// Succeeded stays false here, so callers must check NewVersionAvailable. Only major and
        /// minor are kept: (2, 5, notes) gives Version 2.5 with Build and Revision at -1, which
        /// compares lower than 2.5.0.0.
        /// </summary>
        public static VersionResult NewVersion(int versionMajor,int versionMinor, string releaseNotes)
        {

            return new VersionResult
            {
                NewVersionAvailable = true,
                Version = new Version(versionMajor,versionMinor),
                ReleaseNotes = releaseNotes,
                ErrorMessage = "WARINING: Current version is not the last one"
            };

        }
    }
}
