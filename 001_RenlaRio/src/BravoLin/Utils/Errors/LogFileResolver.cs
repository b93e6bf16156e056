using BravoLin.Utils.Logging;
using System.IO;
using System.Linq;

namespace BravoLin.Utils.Errors
{
    public static class LogFileResolver
    {
        /// <summary>
        /// The most recently written file of the log folder, or null when there is none or the
        /// folder cannot be read.
        /// </summary>
        public static string TryGetLatestLogFilePath()
        {
            try
            {
                var folder = new DirectoryInfo(ILoggerExtensions.LogDirectory);
                if (!folder.Exists)
                    return null;

                return folder.GetFiles()
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .Select(f => f.FullName)
                    .FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }
    }
}
