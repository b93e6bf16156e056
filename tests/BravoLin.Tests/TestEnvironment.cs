using System;
using System.IO;

namespace BravoLin.Tests
{
    /// <summary>
    /// Points the user's application-data folder (logs, outbox) at a temp folder for the whole test
    /// run, and removes it when the run ends.
    /// </summary>
    internal static class TestEnvironment
    {
        internal static readonly string AppData = Path.Combine(Path.GetTempPath(), "bravolin-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            Directory.CreateDirectory(AppData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(AppData, true); } catch (IOException) { } };
        }

        internal static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(AppData, Guid.NewGuid().ToString("N"))).FullName;
        }
    }
}
