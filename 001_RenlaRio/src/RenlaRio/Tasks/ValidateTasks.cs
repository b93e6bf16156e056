/*
 * Checks the drive at Globals.TorvaniaDrive after an update has been applied and reports the
 * outcome. Each method reads Globals.PendingUpdates to decide whether its part of the update
 * applies, and returns success at once when it does not. The software and configuration checks
 * send the bytes of USB.cfg to Globals.Client. The audio checks inspect the AUDIO/langN folders
 * locally, and UpdateStatus sends one summary of which parts applied. Exceptions are caught inside
 * each method and mapped to an enum value instead of being thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RenlaRio.Utils.Logging;
using RenlaRio.Utils.WebClient.Objects.Requests;
using Serilog;

namespace RenlaRio.Tasks
{
    public class ValidateTasks
    {
        /// <summary>
        /// Outcome of CheckAudios. Access and I/O failures map to SD_NOT_ACCESIBLE, any other
        /// exception to ERR_EXEPTION_ON_PROCCESS, and every layout mismatch to ERR_NOT_ALL_AUDIOS.
        /// </summary>
        public enum AudiosValidationResult
        {
            CORRECT,
            SD_NOT_ACCESIBLE,
            ERR_NOT_ALL_AUDIOS,
            ERR_EXEPTION_ON_PROCCESS,
        }

        /// <summary>
        /// Shared result of ValidateSoftware, ValidateCfg, ValidateAudios and UpdateStatus. Each of
        /// them returns E_CONNECT for any caught exception, including file errors, not only network
        /// failures.
        /// </summary>
        public enum ValidationErrors
        {
            E_UNKNOW,
            E_OK,
            E_CONNECT,
            E_AUDIOS_WRONG,
            E_SOFTWARE_WRONG,
            E_SOFTWARE_NOT_UPDATED,
            E_CFG_WRONG,
            E_CFG_NOT_UPDATED,
            E_UPDATING_STATE,
        }

        /// <summary>
        /// Its bytes are what ValidateSoftware and ValidateCfg send to the server.
        /// </summary>
        private static readonly string _configName = "USB.cfg";
        private static readonly string _audioFolder = "AUDIO";

        /// <summary>
        /// Strict layout check with L languages and A audios each. For every language 1 to L,
        /// folder langN must exist and hold only .wav files, exactly A of them, named aud_01.wav up
        /// to the A-th, with none empty. The method has no await, so it runs to completion before
        /// its task is returned.
        /// </summary>
        public static async Task<AudiosValidationResult> CheckAudios(string AUDIO_FOLDER_TO_CHECK)
        {
            try
            {
                // Leading slashes are trimmed because Path.Combine returns a rooted second
                // argument unchanged, which would drop the drive path.
                string AUDIO =
                    Path.Combine(Globals.TorvaniaDrive, AUDIO_FOLDER_TO_CHECK.TrimStart('\\', '/'));
                // L and A fall back to 6 and 55 when any link of the PendingUpdates chain is null,
                // which gives an expected total of 6 × 55 = 330 files.
                int numLangs_origin = (Globals.PendingUpdates?.AudioS
                                          ?.AudiosOpts?.AudiosList?.Count).GetValueOrDefault(6);
                int numAudios_origin = (Globals.PendingUpdates?.AudioS?.NumAudios).GetValueOrDefault(55);
                Log.Logger.Information(
                    "[CheckAudios] Validando audios basePath={BasePath} expectedLangs={ExpectedLangs} expectedAudios={ExpectedAudios}",
                    AUDIO, numLangs_origin, numAudios_origin);

                if (!Directory.Exists(AUDIO))
                {
                    BravoLin.Utils.Log.AddInfo("No existe la carpeta de audios");
                    Log.Logger.Warning("[CheckAudios] No existe carpeta {BasePath}", AUDIO);
                    return AudiosValidationResult.ERR_NOT_ALL_AUDIOS;
                }

                int totalWavFiles = 0;

                // Folders are numbered from lang1. With L equal to 0 the loop is skipped, the
                // expected total is 0 and the result is CORRECT.
                for (int i = 1; i <= numLangs_origin; i++)
                {
                    string langPath = Path.Combine(AUDIO, $"lang{i}");
                    if (!Directory.Exists(langPath))
                    {
                        BravoLin.Utils.Log.AddInfo("No existe carpeta de idioma " + langPath);
                        Log.Logger.Warning("[CheckAudios] No existe carpeta idioma {LangPath}", langPath);
                        return AudiosValidationResult.ERR_NOT_ALL_AUDIOS;
                    }

                    var allFiles = Directory.GetFiles(langPath);
                    var wavFiles = allFiles
                        .Where(fileName => fileName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                        .ToArray();

                    // Any file that is not a .wav in a language folder fails the check, even when
                    // all expected audios are present.
                    if (wavFiles.Length != allFiles.Length)
                    {
                        Log.Logger.Warning(
                            "[CheckAudios] Hay ficheros no WAV en {LangPath}. total={Total} wav={Wav}",
                            langPath, allFiles.Length, wavFiles.Length);
                        return AudiosValidationResult.ERR_NOT_ALL_AUDIOS;
                    }

                    // This count rules out extra wav files; the name loop below then makes sure
                    // the right ones are there.
                    if (wavFiles.Length != numAudios_origin)
                    {
                        Log.Logger.Warning(
                            "[CheckAudios] Número incorrecto de audios en {LangPath}. expected={Expected} real={Real}",
                            langPath, numAudios_origin, wavFiles.Length);
                        return AudiosValidationResult.ERR_NOT_ALL_AUDIOS;
                    }

                    for (int j = 1; j <= numAudios_origin; j++)
                    {
                        // The :00 format pads to two digits, so j = 5 gives aud_05.wav and j = 12
                        // gives aud_12.wav.
                        string expectedFile = Path.Combine(langPath, $"aud_{j:00}.wav");

                        if (!File.Exists(expectedFile))
                        {
                            Log.Logger.Warning("[CheckAudios] Falta audio {File}", expectedFile);
                            return AudiosValidationResult.ERR_NOT_ALL_AUDIOS;
                        }

                        FileInfo info = new FileInfo(expectedFile);
                        // A zero-byte file counts the same as a missing one.
                        if (info.Length == 0)
                        {
                            Log.Logger.Warning("[CheckAudios] Audio vacío {File}", expectedFile);
                            return AudiosValidationResult.ERR_NOT_ALL_AUDIOS;
                        }
                    }

                    totalWavFiles += wavFiles.Length;
                    Log.Logger.Information(
                        "[CheckAudios] Lang validado lang{LangIndex} expected={Expected} real={Real}",
                        i, numAudios_origin, wavFiles.Length);
                }

                // Every folder has already matched A exactly, so this total re-checks the same
                // per-folder sums.
                int expectedTotal = numLangs_origin * numAudios_origin;

                if (totalWavFiles != expectedTotal)
                {
                    Log.Logger.Warning(
                        "[CheckAudios] Total incorrecto. expected={ExpectedTotal} real={TotalWavFiles}",
                        expectedTotal, totalWavFiles);
                    return AudiosValidationResult.ERR_NOT_ALL_AUDIOS;
                }

                BravoLin.Utils.Log.AddInfo("Todos los audios comprobados");
                Log.Logger.Information(
                    "[CheckAudios] Todos los audios comprobados expectedTotal={ExpectedTotal} real={TotalWavFiles}",
                    expectedTotal, totalWavFiles);

                return AudiosValidationResult.CORRECT;
            }
            catch (UnauthorizedAccessException ex)
            {
                BravoLin.Utils.Log.AddInfo("No tienes permisos para acceder al archivo." + ex.Message);
                Log.Logger.Error(ex, "[CheckAudios] Sin permisos");
                return AudiosValidationResult.SD_NOT_ACCESIBLE;
            }
            catch (FileNotFoundException ex)
            {
                // FileNotFoundException derives from IOException, so its catch has to come before
                // the IOException one; both map to SD_NOT_ACCESIBLE.
                BravoLin.Utils.Log.AddInfo("El archivo no fue encontrado." + ex.Message);
                Log.Logger.Error(ex, "[CheckAudios] Archivo no encontrado");
                return AudiosValidationResult.SD_NOT_ACCESIBLE;
            }
            catch (IOException ex)
            {
                BravoLin.Utils.Log.AddInfo("Ocurrió un error de E/S al acceder al archivo." + ex.Message);
                Log.Logger.Error(ex, "[CheckAudios] Error de E/S");
                return AudiosValidationResult.SD_NOT_ACCESIBLE;
            }
            catch (Exception ex)
            {
                // Any other exception type is reported as a processing failure rather than an
                // access problem.
                BravoLin.Utils.Log.AddInfo("Excepción durante la comprobación de errores" + ex.Message);
                Log.Logger.Error(ex, "[CheckAudios] Excepción general");
                return AudiosValidationResult.ERR_EXEPTION_ON_PROCCESS;
            }
        }


        /// <summary>
        /// Confirms that a pending software update took effect. No pending update, one not marked
        /// necessary or one flagged incompatible gives E_OK. firmware.srec still on the drive gives
        /// E_SOFTWARE_NOT_UPDATED. Otherwise the server's verdict on USB.cfg decides. Any
        /// exception, including a missing USB.cfg, gives E_CONNECT.
        /// </summary>
        public static async Task<ValidationErrors> ValidateSoftware()
        {
            ValidationErrors _estate = ValidationErrors.E_UNKNOW;
            //If not need any update just return OK
            if (
                Globals.PendingUpdates == null
                || Globals.PendingUpdates.update_soft == null
                || Globals.PendingUpdates.update_soft.IsNeccesary == false
                || Globals.PendingUpdates.update_soft.NotCompatible == true
            )
                return ValidationErrors.E_OK;

            try
            {
                // The presence of this file alone decides the result; the server is not asked.
                if (File.Exists(Path.Combine(Globals.TorvaniaDrive, "firmware.srec")))
                {
                    return ValidationErrors.E_SOFTWARE_NOT_UPDATED;
                }
                string file = Path.Combine(Globals.TorvaniaDrive, _configName);
                using (Stream stream = File.OpenRead(file))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    byte[] _contents = reader.ReadBytes((int)stream.Length);
                    bool _result = await Globals.Client.TryCheckSoftware("", Globals.CurrentDeviceSN, _contents).ConfigureAwait(false);
                    if (_result)
                    {
                        _estate = ValidationErrors.E_OK;
                        // On success soft_version takes the new version, which switches the
                        // below-210 branches in UploadTestTasks on their next call.
                        Globals.CurrentDevice.soft_version = Globals.PendingUpdates.update_soft.Version;
                    }
                    else
                    {
                        _estate = ValidationErrors.E_SOFTWARE_NOT_UPDATED;
                    }
                }
            }
            catch (Exception ex)
            {
                _estate = ValidationErrors.E_CONNECT;
                Log.Logger.Error(ex.FormatToLog(
                    nameof(ValidateTasks), nameof(ValidateSoftware)
                ));
            }
            return _estate;
            
            
        }


        /// <summary>
        /// Follows the same pattern as ValidateSoftware for the configuration update, with R100.cfg
        /// as the file whose presence means it was not applied. Unlike the software check, an
        /// update that is not needed or not compatible is logged before E_OK is returned.
        /// </summary>
        public static async Task<ValidationErrors> ValidateCfg() {
            ValidationErrors _estate = ValidationErrors.E_UNKNOW;
            //If not need any update just return OK
            if (
                Globals.PendingUpdates == null
                || Globals.PendingUpdates.ConfigSoft == null
            ) {
                return ValidationErrors.E_OK;
            }
            if (
                Globals.PendingUpdates.ConfigSoft.IsNeccesary == false
                || Globals.PendingUpdates.ConfigSoft.NotCompatible == true
            ) {
                BravoLin.Utils.Log.AddError("No tiene cambio de CFG o no es compatible " + Globals.CurrentDeviceSN);
                return ValidationErrors.E_OK;
            }

            try
            {
                if (File.Exists(Path.Combine(Globals.TorvaniaDrive, "R100.cfg"))) {
                    BravoLin.Utils.Log.AddError("Se ha encontrado el R100.cfg en la SD, el equipo no lo ha tragado o no se ha desconectado antes de validar " + Globals.CurrentDeviceSN);
                    return ValidationErrors.E_CFG_NOT_UPDATED;
                }
                string file = Path.Combine(Globals.TorvaniaDrive, _configName);
                using (Stream stream = File.OpenRead(file))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    byte[] _contents = reader.ReadBytes((int)stream.Length);
                    // Sends the whole USB.cfg. False means the service rejected it or failed, and
                    // both cases become E_CFG_NOT_UPDATED.
                    bool _result = await Globals.Client.TryCheckConfig("", Globals.CurrentDeviceSN, _contents).ConfigureAwait(false);


                    if (_result)
                    {
                        _estate = ValidationErrors.E_OK;
                        BravoLin.Utils.Log.AddError("validación del cfg correcta " + Globals.CurrentDeviceSN);


                    }
                    else
                    {
                        BravoLin.Utils.Log.AddError("El servicio de verificación de cfg, ha dado error o respuesta negativa" + Globals.CurrentDeviceSN);
                        _estate = ValidationErrors.E_CFG_NOT_UPDATED;
                    }
                }
            }
            catch (Exception ex)
            {
                _estate = ValidationErrors.E_CONNECT;
                Log.Logger.Error(ex.FormatToLog(
                    nameof(ValidateTasks), nameof(ValidateCfg)
                ));
            }
            return _estate;
        }

        /// <summary>
        /// Lighter audio check than CheckAudios. Each langN folder must exist and hold exactly
        /// NumAudios files, all ending in wav; names and sizes are not checked. It returns E_OK
        /// when there is no necessary, compatible audio update that has a language list.
        /// </summary>
        public static async Task<ValidationErrors> ValidateAudios()
        {
            try
            {
                if (Globals.PendingUpdates == null ||
                      Globals.PendingUpdates.AudioS == null ||
                      Globals.PendingUpdates.AudioS.IsNeccesary == false ||
                      Globals.PendingUpdates.AudioS.NotCompatible == true ||
                      Globals.PendingUpdates.AudioS.AudiosOpts == null ||
                      Globals.PendingUpdates.AudioS.AudiosOpts.AudiosList == null
                  )
                {
                    return ValidationErrors.E_OK;
                }

                string AUDIO = Path.Combine(Globals.TorvaniaDrive, _audioFolder);
                if (!Directory.Exists(AUDIO))
                {
                    return ValidationErrors.E_AUDIOS_WRONG;
                }
                // The number of language folders comes from the length of AudiosList, counting
                // from lang1.
                for (int i = 0; i < Globals.PendingUpdates.AudioS.AudiosOpts.AudiosList.Count(); i++)
                {
                    int _lang = i + 1;
                    string lang = Path.Combine(AUDIO, "lang" + _lang);
                    if (!Directory.Exists(lang))
                    {
                        return ValidationErrors.E_AUDIOS_WRONG;
                    }

                    string[] filesInLang = Directory.GetFiles(lang);
                    // The suffix test has no dot and ignores case, so names ending in WAV also
                    // count.
                    int filesInLang_onlyWav = filesInLang.Count(fileName => fileName.EndsWith("wav", StringComparison.OrdinalIgnoreCase));
                    // Example: with NumAudios 55, a folder holding 55 wav files and one text file
                    // fails the first comparison.
                    if (filesInLang_onlyWav != filesInLang.Length || filesInLang_onlyWav != Globals.PendingUpdates.AudioS.NumAudios)
                    {
                        return ValidationErrors.E_AUDIOS_WRONG;
                    }
                }
                return ValidationErrors.E_OK;
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex.FormatToLog(
                    nameof(ValidateTasks), nameof(ValidateAudios)
                ));
                // As in the other validators, exceptions become E_CONNECT even when they come from
                // the file system.
                return ValidationErrors.E_CONNECT;
            }
        }

        /// <summary>
        /// Reports to the server, in one request, which of the three update parts applied; nothing
        /// is sent when PendingUpdates is null.
        /// </summary>
        public static async Task<ValidationErrors> UpdateStatus()
        {
            // Stays E_UPDATING_STATE when the server answers false.
            ValidationErrors _estate = ValidationErrors.E_UPDATING_STATE;
            try
            {
                if (Globals.PendingUpdates == null)
                {
                    return ValidationErrors.E_OK;
                }

                UpdateStatusRequest _updateRequest = new UpdateStatusRequest();
                _updateRequest.Serial = Globals.CurrentDeviceSN;
                _updateRequest.SoftwareStatus = new StatusInfo();
                _updateRequest.SoftwareStatus.Status = true; //Always true can be updated if optional
                // Applies is true only when the part exists, is marked necessary and is not
                // flagged incompatible.
                _updateRequest.SoftwareStatus.Applies = Globals.PendingUpdates.update_soft != null && Globals.PendingUpdates.update_soft.IsNeccesary == true && Globals.PendingUpdates.update_soft.NotCompatible == false;
                // The null-conditional access leaves both versions null when the part is missing.
                _updateRequest.SoftwareStatus.NewVersion = Globals.PendingUpdates.update_soft?.Version;
                _updateRequest.SoftwareStatus.OldVersion = Globals.PendingUpdates.update_soft?.OldVersion;

                _updateRequest.ConfigStatus = new StatusInfo();
                _updateRequest.ConfigStatus.Status = true; //Always true can be updated if optional
                _updateRequest.ConfigStatus.Applies = Globals.PendingUpdates.ConfigSoft != null && Globals.PendingUpdates.ConfigSoft.IsNeccesary == true && Globals.PendingUpdates.ConfigSoft.NotCompatible == false;
                _updateRequest.ConfigStatus.NewVersion = Globals.PendingUpdates.ConfigSoft?.Version;
                _updateRequest.ConfigStatus.OldVersion = Globals.PendingUpdates.ConfigSoft?.OldVersion;

                _updateRequest.AudioStatus = new StatusInfo();
                _updateRequest.AudioStatus.Status = true; //Always true can be updated if optional
                _updateRequest.AudioStatus.Applies = Globals.PendingUpdates.AudioS != null && Globals.PendingUpdates.AudioS.IsNeccesary == true && Globals.PendingUpdates.AudioS.NotCompatible == false;
                _updateRequest.AudioStatus.NewVersion = Globals.PendingUpdates.AudioS?.Version;
                _updateRequest.AudioStatus.OldVersion = Globals.PendingUpdates.AudioS?.OldVersion;

                _estate = (await Globals.Client.TryUpdateStatus(_updateRequest).ConfigureAwait(false)) ? ValidationErrors.E_OK : ValidationErrors.E_UPDATING_STATE;
            }
            catch (Exception ex)
            {
                // A failure while building or sending the request ends as E_CONNECT.
                _estate = ValidationErrors.E_CONNECT;
                Log.Logger.Error(ex.FormatToLog(
                    nameof(ValidateTasks), nameof(UpdateStatus)
                ));
            }
            return _estate;
        }

    }
}
