using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace BravoLin.Utils.Errors
{
    public static class SessionPackageBuilder
    {
        /// <summary>
        /// Each log entry starts with Serilog's default timestamp, then the level, e.g.
        /// "2026-03-01 10:15:02.123 +01:00 [ERR] message"; the lines after it up to the next entry
        /// belong to it.
        /// </summary>
        private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff zzz";
        private const int TimestampLength = 30;

        /// <summary>
        /// Returns "" when the application log holds no Error entry between startedAt and endedAt;
        /// otherwise the JSON record of the sync session with those entries.
        /// </summary>
        public static string BuildMinimal(string serial, string sessionId, DateTimeOffset? startedAt, DateTimeOffset? endedAt, string deviceFirmware)
        {
            string logFile = LogFileResolver.TryGetLatestLogFilePath();
            if (logFile == null)
                return "";

            var errors = new List<string>();
            bool inError = false;
            using (var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    DateTimeOffset time;
                    if (line.Length > TimestampLength
                        && DateTimeOffset.TryParseExact(line.Substring(0, TimestampLength), TimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                    {
                        inError = line.Substring(TimestampLength).StartsWith(" [ERR]")
                            && (startedAt == null || time >= startedAt.Value.AddMilliseconds(-1))
                            && (endedAt == null || time <= endedAt.Value.AddMilliseconds(1));
                        if (inError)
                            errors.Add(line);
                    }
                    else if (inError)
                    {
                        errors[errors.Count - 1] += Environment.NewLine + line;
                    }
                }
            }

            if (errors.Count == 0)
                return "";

            return new JObject
            {
                ["serial"] = serial,
                ["session_id"] = sessionId,
                ["started_at"] = startedAt,
                ["ended_at"] = endedAt,
                ["device_firmware"] = deviceFirmware,
                ["app_version"] = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                ["errors"] = new JArray(errors)
            }.ToString(Formatting.None);
        }
    }
}
