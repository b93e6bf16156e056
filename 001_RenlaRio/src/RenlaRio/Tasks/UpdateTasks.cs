/*
 * Brings the device files on the drive named by Globals.TorvaniaDrive up to date from
 * Globals.Client, keyed by Globals.CurrentDeviceSN. CheckPendingUpdates must run first, because it
 * stores the server's answer in Globals.PendingUpdates. The config, firmware and audio updates
 * each return E_UPDATE_NOT_NEDDED when that answer is missing or does not mark their part as
 * necessary and compatible. Config and firmware are downloaded whole and written to the drive
 * root. Audios arrive as a zip that is unpacked into AUDIO_new, validated, and swapped in through
 * AUDIO_aux, with CleanDownloadedFiles undoing partial work on failure.
 */
using Newtonsoft.Json;
using RenlaRio.Utils.Logging;
using RenlaRio.Utils.WebClient.Objects;
using RenlaRio.ViewModels;
using Serilog;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenlaRio.Tasks
{
	public class UpdateTasks
	{
		/// <summary>
		/// These names start with a backslash because they are appended to Globals.TorvaniaDrive by
		/// plain string concatenation.
		/// </summary>
		private static readonly string _cfgName = @"\R100.cfg";
		private static readonly string _firmwareName = @"\firmware.srec";
		public static readonly string _audioName = @"\AUDIO";
		private static readonly string _audioLangPath = $@"{_audioName}\lang";
		/// <summary>
		/// A 1-based language index from BuildLanguageMap is appended to this, giving folders such
		/// as AUDIO_new\lang1.
		/// </summary>
		private static readonly string _audioNewLangPath = $@"{_audioName}_new\lang";

		public enum UpdateErrors
		{
			E_UNKNOW = 0,
			E_OK = 1,
			E_CONNECT = 2,
			E_WRONG_FOLDER = 5,
			E_UPDATE_NOT_NEDDED = 6
		}

		public static async Task<UpdateErrors> CheckPendingUpdates()
		{
			UpdateErrors e = UpdateErrors.E_UNKNOW;
			try
			{
				// The answer is stored even when it is null, so later Update calls see no pending
				// updates and return E_UPDATE_NOT_NEDDED.
				Globals.PendingUpdates = await Globals.Client.TryCheckUpdateRequiredAsync(Globals.CurrentDeviceSN).ConfigureAwait(false);
				if (Globals.PendingUpdates == null || Globals.PendingUpdates.Succes == -1)
				{
					e = UpdateErrors.E_CONNECT;
					return e;
				}
				e = UpdateErrors.E_OK;
			}
			catch (Exception ex)
			{
				e = UpdateErrors.E_CONNECT; 
				Log.Error(ex.FormatToLog("UpdateTasks", "CheckPendingUpdates"));
			}
			return e;
		}

		public static async Task<UpdateErrors> UpdateConfig()
		{
			UpdateErrors e = UpdateErrors.E_UNKNOW;
			string cfgFolderPath = Globals.TorvaniaDrive + _cfgName;
			if (Globals.PendingUpdates == null || Globals.PendingUpdates.ConfigSoft == null)
			{
				return UpdateErrors.E_UPDATE_NOT_NEDDED;
			}
			if (!Globals.PendingUpdates.ConfigSoft.IsNeccesary || Globals.PendingUpdates.ConfigSoft.NotCompatible)
			{
				return UpdateErrors.E_UPDATE_NOT_NEDDED;
			}
			// The download sits outside the try, so only failures while writing become
			// E_WRONG_FOLDER. A null or empty download becomes E_CONNECT, and FileMode.Create
			// overwrites any existing R100.cfg.
			byte[] configFileData = await Globals.Client.TryGetConfigurationAsync(Globals.CurrentDeviceSN).ConfigureAwait(false);
			try
			{
				if (configFileData != null && configFileData.Length >= 1)
				{
					using (FileStream fs = new FileStream(cfgFolderPath, FileMode.Create, FileAccess.Write))
					{
						fs.Write(configFileData, 0, configFileData.Length);
						fs.Flush();
					}
					e = UpdateErrors.E_OK;
					return e;
				}
				e = UpdateErrors.E_CONNECT;
			}
			catch (Exception ex)
			{
				e = UpdateErrors.E_WRONG_FOLDER;
				Log.Error(ex.FormatToLog("UpdateTasks", "UpdateConfig"));
			}
			return e;
		}

		public static async Task<UpdateErrors> UpdateSoftware()
		{
			UpdateErrors e = UpdateErrors.E_UNKNOW;
			string softwarePath = Globals.TorvaniaDrive + _firmwareName;
			if (Globals.PendingUpdates == null || Globals.PendingUpdates.update_soft == null)
			{
				return UpdateErrors.E_UPDATE_NOT_NEDDED;
			}
			if (!Globals.PendingUpdates.update_soft.IsNeccesary || Globals.PendingUpdates.update_soft.NotCompatible)
			{
				return UpdateErrors.E_UPDATE_NOT_NEDDED;
			}
			// Same flow as UpdateConfig: a null or empty download gives E_CONNECT, a failed write
			// gives E_WRONG_FOLDER, and an existing firmware.srec is replaced.
			byte[] software = await Globals.Client.TryGetSoftwareAsync(Globals.CurrentDeviceSN).ConfigureAwait(false);
			try
			{
				if (software != null && software.Length >= 1)
				{
					using (FileStream fs = new FileStream(softwarePath, FileMode.Create, FileAccess.Write))
					{
						fs.Write(software, 0, software.Length);
						fs.Flush();
					}
					e = UpdateErrors.E_OK;
					return e;
				}
				e = UpdateErrors.E_CONNECT;
			}
			catch (Exception ex)
			{
				e = UpdateErrors.E_WRONG_FOLDER;
				Log.Error(ex.FormatToLog("UpdateTasks", "UpdateSoftware"));
			}
			return e;
		}

		/// <summary>
		/// Runs the audio update with a fresh Step whose progress is not observed by the caller.
		/// </summary>
		public static async Task<UpdateErrors> UpdateAudios() => await UpdateAudios(new Step()).ConfigureAwait(false);

		/// <summary>
		/// An IOException on the first attempt gets one more try after 200 ms. If the retry also
		/// fails, the exception is rethrown. Other exception types from the first attempt are not
		/// caught and propagate at once.
		/// </summary>
		private static void SafeCreateDirectory(string path)
		{
			try
			{
				if (!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}
			}
			catch (IOException ex)
			{
				Log.Logger.Warning(ex, "[UpdateAudios] IOException al crear carpeta {Path}. Reintentando...", path);
				Thread.Sleep(200);
				try
				{
					if (!Directory.Exists(path))
					{
						Directory.CreateDirectory(path);
					}
				}
				catch (Exception ex2)
				{
					Log.Logger.Error(ex2, "[UpdateAudios] Error persistente creando carpeta {Path}", path);
					throw;
				}
			}
		}

		/// <summary>
		/// Steps run in this order: check the pending flags, test write access, download the zip,
		/// map languages, clear leftovers, extract into AUDIO_new, validate, then swap folders.
		/// Progress starts as the small values 1 and 2 and then becomes a percentage capped at 100.
		/// </summary>
		public static async Task<UpdateErrors> UpdateAudios(Step step)
		{
			string audioFolderPath = Globals.TorvaniaDrive + _audioName;
			UpdateErrors e = UpdateErrors.E_UNKNOW;
			step.ProgressValue = 1;
			if (Globals.PendingUpdates == null || Globals.PendingUpdates.AudioS == null)
			{
				return UpdateErrors.E_UPDATE_NOT_NEDDED;
			}
			if (!Globals.PendingUpdates.AudioS.IsNeccesary || Globals.PendingUpdates.AudioS.NotCompatible)
			{
				return UpdateErrors.E_UPDATE_NOT_NEDDED;
			}

			Log.Logger.Information("[UpdateAudios] Iniciando proceso de actualización de audios. Unidad detectada: {Drive}", Globals.TorvaniaDrive);

			// Write access is probed before downloading, so an unreachable or locked drive fails
			// with E_WRONG_FOLDER without a network request.
			UpdateErrors accessResult = TestAccess();
			if (accessResult != UpdateErrors.E_OK)
			{
				return accessResult;
			}
			
			byte[] data = await Globals.Client.TryGetAudioAsync(Globals.CurrentDeviceSN).ConfigureAwait(false);
			if (data != null && data.Length >= 1)
			{
				try
				{
					step.ProgressValue = 2;
					Log.Logger.Information("[UpdateAudios] Archivo de audio descargado correctamente ({Bytes} bytes).", data.Length);

					using (Stream compressedStream = new MemoryStream(data))
					using (ZipArchive archive = new ZipArchive(compressedStream))
					{
						ReadOnlyCollection<ZipArchiveEntry> entries = archive.Entries;
						int cont = 1;
						// Expected entry count plus 2. Example: NumAudios 10 with 2 listed
						// languages gives 22, and after 9 extracted entries cont is 11, giving
						// progress 50.
						int total = Globals.PendingUpdates.AudioS.NumAudios * Globals.PendingUpdates.AudioS.AudiosOpts.AudiosList.Count() + 2;

						var languages = BuildLanguageMap();

						cont = 2;
						step.ProgressValue = cont;

						// This only logs whether every entry fits the expected layout. Extraction
						// still runs when it does not, and entries that do not fit are skipped
						// there.
						CheckEntries(entries, languages);
						// Clears what a previous interrupted run left behind, restoring AUDIO from
						// AUDIO_aux if needed. It also deletes R100.cfg and firmware.srec from the
						// drive root if they exist.
						CleanDownloadedFiles(audioFolderPath);
						UncompressAudiosInNewFolder(languages, ref cont, total, step, entries);
						ValidateTasks.AudiosValidationResult check = await ValidateTasks.CheckAudios(_audioName + "_new").ConfigureAwait(false);
						Log.Logger.Information("[UpdateAudios] Resultado validación audios: {Result}", check);
						e = SaveToAudiosFolder(check, audioFolderPath, step);
					}
				}
				catch (Exception ex)
				{
					// Any exception from extraction, validation or the swap lands here. Cleanup
					// then moves AUDIO_aux back to AUDIO if the swap stopped after renaming the
					// original folder.
					Log.Logger.Error(ex, "[UpdateAudios] Excepción general durante la actualización de audios.");
					CleanDownloadedFiles(audioFolderPath);
					e = UpdateErrors.E_UNKNOW;
				}
			}
			else
			{	
				Log.Logger.Error("[UpdateAudios] Error: la descarga de audios devolvió un array vacío o nulo.");
				BravoLin.Utils.Log.AddError("Error durante la descarga de audios");
				CleanDownloadedFiles(audioFolderPath);
				e = UpdateErrors.E_CONNECT;
			}
			return e;
		}

		/// <summary>
		/// Every step goes through RetryIo. The first step that still fails is logged and
		/// swallowed, and the steps after it are skipped.
		/// </summary>
		private static void CleanDownloadedFiles(string audioFolderPath)
		{
			try
			{
				if (File.Exists(Globals.TorvaniaDrive + _firmwareName))
				{
					RetryIo(() => File.Delete(Globals.TorvaniaDrive + _firmwareName), "Delete firmware file");
				}
				if (File.Exists(Globals.TorvaniaDrive + _cfgName))
				{
					RetryIo(() => File.Delete(Globals.TorvaniaDrive + _cfgName), "Delete config file");
				}
				if (Directory.Exists(audioFolderPath + "_new"))
				{
					RetryIo(() => Directory.Delete(audioFolderPath + "_new", recursive: true), "Delete new audio folder");
				}
				// The original audios wait in aux while AUDIO is replaced; they go back when no
				// AUDIO folder took their place.
				if (Directory.Exists(audioFolderPath + "_aux") && !Directory.Exists(audioFolderPath))
				{
					RetryIo(() => Directory.Move(audioFolderPath + "_aux", audioFolderPath), "Restore audio folder from aux");
				}
				if (Directory.Exists(audioFolderPath + "_aux"))
				{
					RetryIo(() => Directory.Delete(audioFolderPath + "_aux", recursive: true), "Delete aux audio folder");
				}
			}
			catch (Exception ex)
			{ 
				Log.Logger.Error(ex, "[CleanDownloadedFiles] Error limpiando archivos descargados.");
			}
		}

		/// <summary>
		/// Only IOException and UnauthorizedAccessException are retried, and any other exception
		/// escapes on its first occurrence. The thread sleeps after every failure, including the
		/// last. With the defaults that means five attempts and about 1.25 s of waiting before an
		/// IOException wrapping the last error is thrown.
		/// </summary>
		private static void RetryIo(Action action, string op, int attempts = 5, int delayMs = 250)
		{
			Exception last = null;
			for (int i = 1; i <= attempts; i++)
			{
				try
				{
					action();
					return;
				}
				catch (IOException ex)
				{
					last = ex;
				}
				catch (UnauthorizedAccessException ex2)
				{
					last = ex2;
				}
				Thread.Sleep(delayMs);
			}
			throw new IOException($"{op} failed after {attempts} attempts.", last);
		}

		/// <summary>
		/// Polls every pollMs until the folder appears or timeoutMs passes, then checks once more.
		/// A folder that is absent therefore blocks the caller for the full timeout.
		/// </summary>
		private static bool WaitForDirectory(string path, int timeoutMs = 2000, int pollMs = 50)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (sw.ElapsedMilliseconds < timeoutMs)
			{
				if (Directory.Exists(path))
				{
					return true;
				}
				Thread.Sleep(pollMs);
			}
			return Directory.Exists(path);
		}

		/// <summary>
		/// The rule is that a name split on '/' must have exactly two parts, and its first part
		/// must be a language key. For example, "es/" (a folder) and "es/a.wav" pass, while
		/// "es/sub/a.wav" and "a.wav" fail.
		/// </summary>
		private static void CheckEntries(ReadOnlyCollection<ZipArchiveEntry> entries, Dictionary<string, List<int>> languages)
		{
			Log.Logger.Information("[UpdateAudios] Verificando estructura de archivos...");

			bool isValid = entries.All(delegate (ZipArchiveEntry entry)
			{
				string[] partsPath = entry.FullName.Split('/');
				return (partsPath.Length == 2 && string.IsNullOrEmpty(partsPath[1])) ? languages.ContainsKey(partsPath[0]) : (partsPath.Length == 2 && languages.ContainsKey(partsPath[0]));
			});
			Log.Logger.Information("[UpdateAudios] Estructura ZIP válida: {IsValid}", isValid);
		}

		/// <summary>
		/// Returns E_WRONG_FOLDER when the drive folder is missing or a temporary test file cannot
		/// be written and deleted, and E_OK otherwise.
		/// </summary>
		private static UpdateErrors TestAccess()
		{
			if (!Directory.Exists(Globals.TorvaniaDrive))
			{
				Log.Logger.Warning("[UpdateAudios] La unidad {Drive} no está accesible o no existe.", Globals.TorvaniaDrive);
				return UpdateErrors.E_WRONG_FOLDER;
			}
			return TestWriteAccess();
		}

		private static UpdateErrors TestWriteAccess()
		{
			try
			{
				string testFile = Path.Combine(Globals.TorvaniaDrive, "test.tmp");
				File.WriteAllText(testFile, "TEST");
				File.Delete(testFile);
			}
			catch (Exception ex)
			{
				Log.Logger.Error(ex, "[UpdateAudios] Error de escritura en unidad {Drive}. Probablemente SD inaccesible o bloqueada.", Globals.TorvaniaDrive);
				return UpdateErrors.E_WRONG_FOLDER;
			}
			return UpdateErrors.E_OK;
		}

		private static void CleanOldAudioFolders()
		{
			string oldPath = Globals.TorvaniaDrive + _audioNewLangPath;
			if (Directory.Exists(oldPath))
			{
				Log.Logger.Warning("[UpdateAudios] Carpeta previa encontrada en {Path}, eliminando...", oldPath);
				Directory.Delete(oldPath, recursive: true);
			}
		}

		/// <summary>
		/// Each top-level entry is written once for every language index its folder maps to.
		/// Example: map es→[1,3] puts "es/a.wav" into both lang1 and lang3.
		/// </summary>
		private static void UncompressAudiosInNewFolder(Dictionary<string, List<int>> languages, ref int cont, int total, Step step, ReadOnlyCollection<ZipArchiveEntry> entries)
		{
			foreach (ZipArchiveEntry entry in entries)
			{
				try
				{
					string[] pathParts = entry.FullName.Split('/');
					if (pathParts.Length != 2 || !languages.ContainsKey(pathParts[0]))
					{
						continue;
					}

					foreach (int language in languages[pathParts[0]])
					{
						string langPath = Globals.TorvaniaDrive + _audioNewLangPath + language;
						string fullFileName = Path.Combine(langPath, pathParts[1]);

						// A folder entry such as "es/" splits into "es" and an empty name, so it
						// only creates the language folders.
						if (pathParts[1].Length == 0)
						{
							if (!Directory.Exists(langPath))
							{
								SafeCreateDirectory(langPath);
								Log.Logger.Information("[UpdateAudios] Creada carpeta idioma: {LangPath}", langPath);
							}
						}
						else
						{
							// This continue moves on to the next language index, not the next
							// entry. An entry whose name would resolve outside langPath is never
							// written.
							if (!IsInsideFolder(langPath, fullFileName))
							{
								Log.Logger.Warning("[UpdateAudios] Entrada omitida, ruta fuera de la carpeta de idioma: {Entry}", entry.FullName);
								continue;
							}
							SafeCreateDirectory(langPath);
							using (Stream input = entry.Open())
							using (FileStream output = new FileStream(fullFileName, FileMode.Create, FileAccess.Write, FileShare.None, 8192))
							{
								input.CopyTo(output);
							}
							Log.Logger.Debug("[UpdateAudios] Archivo extraído: {File} -> lang{LangIndex}", entry.FullName, language);
						}
					}

					// Only entries that pass the layout check advance the progress count.
					cont++;
					step.ProgressValue = Math.Min(100, cont * 100 / total);
				}
				catch (Exception ex)
				{
					Log.Logger.Error(ex, "[UpdateAudios] Error extrayendo fichero {Entry}", entry.FullName);
					// Rethrowing stops extraction at the first failed entry and hands the error to
					// the cleanup in UpdateAudios.
					throw;
				}
			}
			Log.Logger.Information("[UpdateAudios] Descompresión completada. Iniciando validación...");
		}

		/// <summary>
		/// The trailing separator stops a sibling that shares a prefix from matching. For example,
		/// a target inside lang10 is not inside lang1. The comparison ignores case.
		/// </summary>
		private static bool IsInsideFolder(string folder, string filePath)
		{
			string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string target = Path.GetFullPath(filePath);
			return target.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Only a CORRECT validation swaps folders. Any other result deletes AUDIO_new and the
		/// other downloaded files and returns E_UNKNOW.
		/// </summary>
		private static UpdateErrors SaveToAudiosFolder(ValidateTasks.AudiosValidationResult audio_check_result, string audioFolderPath, Step step)
		{
			UpdateErrors e = UpdateErrors.E_UNKNOW;
			switch (audio_check_result)
			{
				case ValidateTasks.AudiosValidationResult.CORRECT:
					Log.Logger.Information("[UpdateAudios] Validación correcta. Actualizando carpetas de audio...");
					// A stale AUDIO_aux from an earlier run is removed first, so the rename of
					// AUDIO below has a free target.
					if (WaitForDirectory(audioFolderPath + "_aux", 3000))
					{
						RetryIo(() => Directory.Delete(audioFolderPath + "_aux", true), "Delete aux audio folder");
					}
					if (WaitForDirectory(audioFolderPath, 3000))
					{
						// The current audios are kept in AUDIO_aux until the new folder is in
						// place, so a failure after this point can still restore them.
						RetryIo(() => Directory.Move(audioFolderPath, audioFolderPath + "_aux"), "Move to aux audio folder");
						Log.Logger.Information("[UpdateAudios] Carpeta AUDIO renombrada temporalmente.");
					}
					if (WaitForDirectory(audioFolderPath + "_new", 3000))
					{
						RetryIo(() => Directory.Move(audioFolderPath + "_new", audioFolderPath), "Move from new audio folder");
						Log.Logger.Information("[UpdateAudios] Carpeta AUDIO_new movida correctamente a AUDIO.");
					}
					else
					{
						Log.Logger.Warning("[UpdateAudios] Audios_nes does not exists and could not be deleted...");
						// With AUDIO already renamed and no new folder, cleanup moves AUDIO_aux
						// back to AUDIO.
						CleanDownloadedFiles(audioFolderPath);
						return UpdateErrors.E_UNKNOW;
					}
					if (WaitForDirectory(audioFolderPath + "_aux", 3000))
					{
						RetryIo(() => Directory.Delete(audioFolderPath + "_aux", true), "Delete aux audio folder");       
					}
					e = UpdateErrors.E_OK;
					Log.Logger.Information("[UpdateAudios] Actualización de audios finalizada correctamente.");
					break;
				default:
					Log.Logger.Warning("[UpdateAudios] Validación fallida. Eliminando archivos temporales...");
					CleanDownloadedFiles(audioFolderPath);
					e = UpdateErrors.E_UNKNOW;
					break;
			}
			return e;
		}

		/// <summary>
		/// Indices follow the order of AudiosList and start at 1. Keys ignore case, so a repeated
		/// language collects several indices. Example: ["es","en","ES"] gives es→[1,3] and en→[2].
		/// </summary>
		private static Dictionary<string, List<int>> BuildLanguageMap()
		{
			int lang = 1;
			Dictionary<string, List<int>> langMap = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
			foreach (string language in Globals.PendingUpdates.AudioS.AudiosOpts.AudiosList)
			{
				if (!langMap.ContainsKey(language))
				{
					langMap[language] = new List<int>();
				}

				langMap[language].Add(lang);
				Log.Logger.Information("[UpdateAudios] Idioma detectado: {Lang} -> lang{LangIndex}", language, lang);
				lang++;
			}
			return langMap;
		}
	}
}
