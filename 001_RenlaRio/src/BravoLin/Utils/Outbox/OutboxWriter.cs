using System;
using System.IO;

namespace BravoLin.Utils.Outbox
{
    /// <summary>
    /// The outbox is a folder store under %APPDATA%\GaldaTo\Outbox: one JSON file per record, moved
    /// between the folders pending, sending, sent, dead and failed_auth. The file's text is the
    /// body posted.
    /// </summary>
    public static class OutboxWriter
    {
        internal const string Pending = "pending";
        internal const string Sending = "sending";
        internal const string Sent = "sent";
        internal const string Dead = "dead";
        internal const string FailedAuth = "failed_auth";

        internal static string Folder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GaldaTo", "Outbox", name)).FullName;
        }

        /// <summary>
        /// Queues one record in pending under a unique, time-ordered name and returns its path.
        /// The file appears whole: it is written under a temporary name and then renamed.
        /// </summary>
        public static string WritePending(string serial, string sessionId, string json)
        {
            string name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}.json";
            string path = Path.Combine(Folder(Pending), name);
            File.WriteAllText(path + ".tmp", json);
            File.Move(path + ".tmp", path);
            Serilog.Log.Information("[OUTBOX] queued sn={Serial} sessionId={SessionId} file={File}", serial, sessionId, name);
            return path;
        }
    }
}
