/*
 * Reads USB.cfg from the root of Globals.TorvaniaDrive and uploads its bytes under a new GUID and
 * the current device serial. Any read failure counts as E_NOT_FILES_FOUND, and a rejected upload
 * counts as E_CONNECT.
 */
using Newtonsoft.Json;
using RenlaRio.Utils.Logging;
using RenlaRio.Utils.WebClient.Objects;
using Serilog;
using System;
using System.IO;
using System.Threading.Tasks;

namespace RenlaRio.Tasks
{
	public class UploadConfigurationTask
	{
		private static string _configFileName { get;} = "USB.cfg";

		public enum ConfigurationErrors
		{
			E_UNKONW = 0,
			E_OK = 1,
			E_CONNECT = 2,
			E_READING_FILE = 3,
			E_NOT_FILES_FOUND = 4
		}

		public static async Task<ConfigurationErrors> UploadConfiguration()
		{
			ConfigurationErrors e = ConfigurationErrors.E_UNKONW;
			string path = Globals.TorvaniaDrive;

			byte[] configData = TryReadConfiguration(path);
			// TryReadConfiguration returns null for a missing file and for any read error alike,
			// so both are reported as E_NOT_FILES_FOUND.
			if (configData != null)
			{
				Guid id = Guid.NewGuid();
				UploadResult up = await Globals.Client.TryUploadConfigurationAsync(id.ToString(), Globals.CurrentDeviceSN, configData).ConfigureAwait(false);
				e = ConfigurationErrors.E_OK;
				if (!up.Succeeded)
				{
					e = ConfigurationErrors.E_CONNECT;
					Log.Error(up.ErrorLog("UploadConfigurationTask", "UploadConfiguration"));
				}
			}
			else
			{
				e = ConfigurationErrors.E_NOT_FILES_FOUND;
				Log.Error(StringExtensions.ArgumentNullLog("configuration", "UploadConfigurationTask", "UploadConfiguration"));
			}
			return e;
		}

		/// <summary>
		/// The whole file is read into memory at once. Exceptions are logged and turned into a null
		/// result.
		/// </summary>
		public static byte[] TryReadConfiguration(string drivePath)
		{
			byte[] configData = null;
			try
			{
				using (Stream sfs = File.OpenRead(Path.Combine(drivePath, _configFileName)))
				{
					using (BinaryReader breader = new BinaryReader(sfs))
					{
						configData = breader.ReadBytes((int)sfs.Length);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex.FormatToLog("UploadConfigurationTask", "TryReadConfiguration"));
			}
			return configData;
		}
	}
}
