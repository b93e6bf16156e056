/*
 * Static facade over Serilog's global logger. Start must run first to install the application
 * logger, after which the Add methods write at error, warning or information level; Close does
 * nothing.
 */
using RenlaRio.Tasks;
using BravoLin.Utils.Logging;
using Serilog;
using System;

namespace BravoLin.Utils
{
    public static class Log
    {
        public static void Start()
        {
            Serilog.Log.Logger = ILoggerExtensions.GetApplicationLogger();
        }

        public static void AddError(string error)
        {
            Serilog.Log.Logger.Error(error);
        }

        public static void AddWarning(string warning)
        {
            Serilog.Log.Logger.Warning(warning);
        }

        public static void AddException(Exception ex)
        {
            Serilog.Log.Error(ex, ex.Message);
        }

        public static void AddInfo(string info)
        {
            Serilog.Log.Information(info);
        }

        public static void AddData(string format, object[] data)
        {
            // The format is a Serilog message template after the "Data: " prefix, so the array's
            // items fill its placeholders in order.
            Serilog.Log.Information("Data: " + format, data);
        }

        public static void Close()
        {

        }
    }
}
