/*
 * Collects .EPI files from the EPISODES folder on Globals.TorvaniaDrive that belong to this
 * device, and uploads them one by one with a fresh GUID each. The first unreadable file or
 * rejected upload stops the loop, and files already sent stay sent. Only when every selected file
 * was read and uploaded are the .WEE files in that folder deleted.
 */
using Newtonsoft.Json;
using RenlaRio.Utils.Logging;
using RenlaRio.Utils.WebClient.Objects;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RenlaRio.Tasks
{
	public class UploadEpisodeTasks
	{
		private static string _episodeFolderName { get; } = "EPISODES";

		public enum EpisodesErrors
		{
			E_UNKONW = 0,
			E_OK = 1,
			E_CONNECT = 2,
			E_READING_FILE = 3,
			E_NOT_FILES_FOUND = 4
		}

		public static async Task<EpisodesErrors> UploadEpisodes()
		{
			EpisodesErrors e = EpisodesErrors.E_UNKONW;
			string[] episodes = TryGetEpisodeCollection(Globals.TorvaniaDrive);
			// An empty array covers both a missing folder and no matching files, and
			// TryGetEpisodeCollection also returns it after an error.
			if (episodes != null && episodes.Length != 0)
			{
				foreach (string episodeFile in episodes)
				{
					byte[] episodeData = TryReadEpisode(episodeFile);
					if (episodeData != null)
					{
						Guid id = Guid.NewGuid();
						int level = 0;
						bool overwriteTest = false;
						UploadResult up = await Globals.Client.TryUploadEpisodeDataAsync(id.ToString(), Globals.CurrentDeviceSN, episodeData, level, overwriteTest).ConfigureAwait(false);
						// E_OK is set after each successful upload, so it survives only if the
						// loop finishes without a break.
						e = EpisodesErrors.E_OK;
						if (!up.Succeeded)
						{
							e = EpisodesErrors.E_CONNECT;
							Log.Error(up.ErrorLog("UploadEpisodeTasks", "UploadEpisodes"));
							BravoLin.Utils.Log.AddInfo("Error em ña subida !" + Globals.CurrentDeviceSN);
							break;
						}
						continue;
					}
					e = EpisodesErrors.E_READING_FILE;
					Log.Error(StringExtensions.ArgumentNullLog("episode", "UploadEpisodeTasks", "UploadEpisodes"));
					BravoLin.Utils.Log.AddInfo("Error leyendo fichero de episodios " + Globals.CurrentDeviceSN);
					break;
				}
			}
			else
			{
				e = EpisodesErrors.E_NOT_FILES_FOUND;
				BravoLin.Utils.Log.AddInfo("No Episode File Found!" + Globals.CurrentDeviceSN);
				Log.Information(StringExtensions.InformationLog("No Episode File Found!", "UploadEpisodeTasks", "UploadEpisodes"));
			}
			if (e == EpisodesErrors.E_OK)
			{
				DeleteWifiEpisodeFiles(Globals.TorvaniaDrive);
			}
			return e;
		}

		private static string[] TryGetEpisodeCollection(string drivePath)
		{
			List<string> episodeFiles = new List<string>();
			try
			{
				string searchFolder = Path.Combine(drivePath, _episodeFolderName);
				if (Directory.Exists(searchFolder))
				{
					string[] epis = Directory.GetFiles(searchFolder);
					// The comparison key is the serial from its fifth character onward. Substring
					// throws for serials shorter than four characters, and that error is caught
					// below, giving an empty result.
					string deviceEpisodeNumber = Globals.CurrentDeviceSN.Substring(4);
					string[] epiFields = new string[0];
					string re = "_|~";
					foreach (string epi in epis)
					{
						FileInfo fi = new FileInfo(epi);
						// The extension comparison is case-sensitive, so ".epi" files are skipped.
						if (fi.Extension != ".EPI")
						{
							continue;
						}
						// The name still includes its extension when split. For example,
						// "R10_123.EPI" splits into "R10" and "123.EPI", and "A_7_B.EPI" splits
						// into "A", "7" and "B.EPI".
						epiFields = Regex.Split(fi.Name, re);
						if (epiFields.Length < 2)
						{
							continue;
						}
						string episodeNumber = epiFields[1].PadLeft(5, '0');
						// Files of 15728640 bytes or more are skipped. A file under that size is
						// kept if its padded second field equals the device key, or if its name
						// has exactly two fields with "R10" first. For example, "A_7_B.EPI" is
						// kept only when the key is "00007".
						if (fi.Length >= 15728640 || (!(deviceEpisodeNumber == episodeNumber) && (epiFields.Length != 2 || !(epiFields[0] == "R10"))))
						{
							continue;
						}
						episodeFiles.Add(epi);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex.FormatToLog("UploadEpisodeTasks", "TryGetEpisodeCollection"));
			}
			return episodeFiles.ToArray();
		}

		private static byte[] TryReadEpisode(string episodeFileName)
		{
			byte[] episodeData = null;
			try
			{
				if (File.Exists(episodeFileName))
				{
					using (Stream sfs = File.OpenRead(episodeFileName))
					{
						using (BinaryReader breader = new BinaryReader(sfs))
						{
							episodeData = breader.ReadBytes((int)sfs.Length);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex.FormatToLog("UploadEpisodeTasks", "TryReadEpisode"));
			}
			return episodeData;
		}

		/// <summary>
		/// Only *.WEE files are removed, and a failure on one file is logged without stopping the
		/// others.
		/// </summary>
		private static void DeleteWifiEpisodeFiles(string drivePath)
		{
			try
			{
				string searchFolder = Path.Combine(drivePath, _episodeFolderName);
				if (!Directory.Exists(searchFolder))
				{
					return;
				}
				string[] weeFiles = Directory.GetFiles(searchFolder, "*.WEE");
				foreach (string file in weeFiles)
				{
					try
					{
						File.Delete(file);
						BravoLin.Utils.Log.AddInfo("Archivo .WEE eliminado tras sincronización correcta: " + file);
					}
					catch (Exception exDel)
					{
						Log.Error(exDel.FormatToLog("UploadEpisodeTasks", "DeleteWifiEpisodeFiles"));
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex.FormatToLog("UploadEpisodeTasks", "DeleteWifiEpisodeFiles"));
			}
		}
	}
}
