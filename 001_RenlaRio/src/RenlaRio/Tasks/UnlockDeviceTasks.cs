/*
 * Fetches the unlock key for Globals.CurrentDeviceSN from the server and writes an empty file
 * named after that key, with a .dat extension, onto the drive chosen earlier in
 * Globals.TorvaniaDrive. The outcome is returned as an UnlockErrors value rather than thrown.
 */
using RenlaRio.Utils.Logging;
using RenlaRio.Utils.WebClient;
using RenlaRio.Utils.WebClient.Objects;
using System;
using System.IO;
using System.Threading.Tasks;

namespace RenlaRio.Tasks
{
     public static class UnlockDeviceTasks
    { 
        public enum UnlockErrors
        {
            E_UNKONW,
            E_OK,
            E_WRONG_KEY,
            E_PERMISSIONS
        }

        public async static Task<UnlockErrors> Unlock()
        {
            UnlockErrors result = UnlockErrors.E_UNKONW;

            DeviceKeyResult devRes = await Globals.Client.TryGetDeviceUnlockKeyAsync(Globals.CurrentDeviceSN).ConfigureAwait(false);

            if (devRes.Succeeded)
            {
                string keyPath = Path.Combine(Globals.TorvaniaDrive.Replace("\\", "//"), devRes.UnlockKey + ".dat");

                try
                {
                    // The file is created and closed at once with no content, so its name alone
                    // carries the key; an existing file of that name is truncated.
                    using (var keyFile = File.Create(keyPath))
                    {
                        result = UnlockErrors.E_OK;
                    }
                }
                catch (Exception ex)
                {
                    BravoLin.Utils.Log.AddInfo("Excepción al generar la clave sn:" + Globals.CurrentDeviceSN + " " + ex);

                    Serilog.Log.Logger.Error(ex.FormatToLog(nameof(UnlockDeviceTasks), nameof(Unlock)));
                    result = UnlockErrors.E_WRONG_KEY;
                }
            }
            else if (devRes.Denied)
            {
                result = UnlockErrors.E_PERMISSIONS;
            }

            return result;
        }
    }
}
