using Serilog;
using System;
using System.IO;

namespace BravoLin.Utils.Logging
{
    public static class ILoggerExtensions
    {
        /// <summary>
        /// %APPDATA%\GaldaTo\Logs, where the application log rolls over to a new file each day.
        /// </summary>
        internal static string LogDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GaldaTo", "Logs"); }
        }

        public static ILogger GetApplicationLogger()
        {
            return new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(LogDirectory, "log-.txt"), rollingInterval: RollingInterval.Day, shared: true)
                .CreateLogger();
        }
    }
}
