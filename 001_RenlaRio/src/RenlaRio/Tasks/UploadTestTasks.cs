/*
 * Gathers the device's monthly test files from the TEST folder on Globals.TorvaniaDrive and
 * uploads each one through Globals.Client. UploadTests drives the flow. TryGetTestCollection lists
 * the candidate files, using one layout when soft_version is below 210 and another from 210 up.
 * filteronlyCorrectTestFiles keeps only names built from the serial and a month from 01 to 12, and
 * TryReadTest loads each kept file into memory before it is uploaded. Collecting the files also
 * stores the size of the current month's file in one of two Globals fields, chosen by isOnlySync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using RenlaRio.Utils.Logging;
using Serilog;

namespace RenlaRio.Tasks
{
    class UploadTestTasks
    {
        /// <summary>
        /// Outcome of UploadTests; it reflects the last file processed, not a summary over all
        /// files.
        /// </summary>
        public enum TestErrors
        {
            E_UNKONW,
            E_OK,
            E_CONNECT,
            E_READING_FILE,
            E_NOT_FILES_FOUND
        }



        public static async Task<TestErrors> UploadTests(bool isOnlySync)
        {
            TestErrors _estate = TestErrors.E_UNKONW;
            string[] _tests = TryGetTestCollection(Globals.TorvaniaDrive, isOnlySync);
            // A failed upload stops the loop with E_CONNECT, while an unreadable file sets
            // E_READING_FILE and the loop moves on, so a later successful upload overwrites it
            // with E_OK.
            if (_tests != null && _tests.Length > 0)
            {
                foreach (string test in _tests)
                {
                    byte[] _content = TryReadTest(test);
                    if (_content != null)
                    {
                        // Each upload gets a fresh Guid as its identifier, so uploading the same
                        // file twice sends it under different ids.
                        Guid id = Guid.NewGuid();
                        RenlaRio.Utils.WebClient.Objects.UploadResult _result = await Globals.Client
                            .TryUploadTestAsync(id.ToString(), Globals.CurrentDeviceSN, _content).ConfigureAwait(false);


                        _estate = TestErrors.E_OK;
                        if (!_result.Succeeded)
                        {
                            _estate = TestErrors.E_CONNECT;
                            Log.Error(_result.ErrorLog(nameof(UploadTestTasks), nameof(UploadTests)));
                            BravoLin.Utils.Log.AddError( "ERROR Subiendo los TEST" + _result.ErrorLog(nameof(UploadTestTasks), nameof(UploadTests)));
                            break;
                        }
                        else
                        {
                            Log.Error(_result.ErrorLog(nameof(UploadTestTasks), nameof(UploadTests)));
                            BravoLin.Utils.Log.AddInfo("Test subidos correctamente");

                        }
                    }
                    else
                    {
                        _estate = TestErrors.E_READING_FILE;
                        Log.Error(StringExtensions.ArgumentNullLog("test", nameof(UploadTestTasks), nameof(UploadTests)));

                        BravoLin.Utils.Log.AddError("Error en lectura de fichero" + StringExtensions.ArgumentNullLog("test", nameof(UploadTestTasks), nameof(UploadTests)));
                    }
                }
            }
            else if (Globals.CurrentDevice.updates_status.has_new_soft == false)
            {
                // Reached only when no file matched; with has_new_soft false the empty result
                // counts as success.
                _estate = TestErrors.E_OK;
            }
            else
            {
                // Otherwise an empty collection is reported as E_NOT_FILES_FOUND.
                _estate = TestErrors.E_NOT_FILES_FOUND;
                Log.Logger.Information(StringExtensions.InformationLog("No Test File Found!", nameof(UploadTestTasks), nameof(UploadTests)));
                
            }
            return _estate;
        }

        /// <summary>
        /// Keeps only paths whose file name is exactly R100_&lt;serial tail&gt;_&lt;MM&gt;.TXT,
        /// with MM from 01 to 12 and a case-sensitive match. Example: serial ABCD1234 with
        /// soft_version 215 gives tail 1234, so R100_1234_07.TXT passes while R100_1234_13.TXT and
        /// r100_1234_07.txt do not. soft_version must parse as an integer or Int32.Parse throws.
        /// </summary>
        public static string[] filteronlyCorrectTestFiles(string[] files)
        {
            
            // Obtiene el serial desde globales

            string sn = Globals.CurrentDeviceSN.Substring(4); // Ignorar los primeros 4 caracteres del serial

            // Below version 210 the tail starts one character later, so ABCD1234 gives 234.
            if (Int32.Parse(Globals.CurrentDevice.soft_version) < 210) {
                sn = Globals.CurrentDeviceSN.Substring(5); // Ignorar los primeros 5 caracteres del serial
            }
            // Define el patrón basado en los últimos caracteres del serial
            string pattern = $@"^R100_{sn}_(0[1-9]|1[0-2])\.TXT$";

            string[] _tests = new string[] { };  // Lista filtrada final

            List<string> _filesToFilter = new List<string>(files);

            _ = Regex.IsMatch(Path.GetFileName(files[0]), pattern);

            // Path.GetFileName drops the folder part so the anchored pattern tests only the name.
            _tests = _filesToFilter
                .Where(f => Regex.IsMatch(Path.GetFileName(f), pattern))
                .ToArray();

            // Retorna la colección filtrada
            return _tests;
        }

        /// <summary>
        /// Returns the files to upload. Any exception is logged and the array is returned as it
        /// stood at that point, which is still empty if the failure came before filtering, as with
        /// a non-numeric soft_version or a missing TEST folder.
        /// </summary>
        public static string[] TryGetTestCollection(string drivePath, bool isOnlySync)
        {
            // pillamos el mes actual
            int month = DateTime.Now.Month;
            // Two-digit month, so July gives 07, matching the MM part of the file name.
            string currentMonth = month.ToString("00");
            // pillamos el ano actual
            int year = DateTime.Now.Year;
            string[] _tests = new string[] { };

            string testFolderPath = Path.Combine(drivePath, _testFolderName, year.ToString());


            try
            {
                 // Ruta base donde buscar los test
                string testBaseFolderPath = Path.Combine(drivePath, _testFolderName);
                testFolderPath = testBaseFolderPath; // Inicializar testFolderPath con la ruta base

                // Below 210, test files sit directly in TEST; from 210 on, they sit in subfolders,
                // and every subfolder whose path does not contain 2000 is read, not only the
                // current year's.
                if (Int32.Parse(Globals.CurrentDevice.soft_version) < 210) {
                    _tests = Directory.GetFiles(testBaseFolderPath);
                } else {
                    // Buscar la subcarpeta del año actual
                     testFolderPath = Path.Combine(testBaseFolderPath, year.ToString());

                    // Eliminar la carpeta "2000" si existe
                    var folder2000Path = Path.Combine(testBaseFolderPath, "2000");
                    // The 2000 folder is deleted with all its contents before listing.
                    if (Directory.Exists(folder2000Path))
                    {
                        Directory.Delete(folder2000Path, true); // Eliminar la carpeta y su contenido
                    }


                    // Obtener solo carpetas (excluyendo archivos) y descartar las que contienen "2000"
                    foreach (var directory in Directory.GetDirectories(testBaseFolderPath)
                                .Where(path => !path.Contains("2000"))
                                .ToArray())
                    {
                        // Acceder a cada directorio permitido
                        if (Directory.Exists(directory)) // Comprobar si el directorio existe
                        {
                            // Unificar los archivos de cada subcarpeta
                            _tests = _tests.Concat(Directory.GetFiles(directory)).ToArray();
                        }
                    }

                }


                _tests = filteronlyCorrectTestFiles(_tests);  // Procesar la colección para filtrar solo los archivos que cumplen el patrón

                //Obtencion del tamanio del fichero de test para saber el exacto del mes si este ha sido modificado.
                string sn = Globals.CurrentDeviceSN.Substring(4); // Ignorar los primeros 4 caracteres del serial
                // As in filteronlyCorrectTestFiles, versions below 210 drop five characters.
                if (Int32.Parse(Globals.CurrentDevice.soft_version) < 210) {
                    sn = Globals.CurrentDeviceSN.Substring(5);
                }
                string testName = $"R100_{sn}_{currentMonth}.TXT";
                // The size lookup uses testFolderPath: the TEST folder below 210 and the current
                // year's subfolder otherwise. A current-month file kept in another year's folder
                // is therefore not measured.
                if (File.Exists(Path.Combine(testFolderPath, testName))) // cojo el byte concreto del test
                {
                    FileInfo fileinfo = new FileInfo(Path.Combine(testFolderPath, testName));
                    // isOnlySync chooses which Globals field receives the size; if the file is
                    // absent, neither field changes.
                    if (isOnlySync)
                    {
                        Globals.currentMonthTestSize = fileinfo.Length;
                    } else
                    {
                        Globals.currentMonthTestSize_afterTest = fileinfo.Length;
                    }
                    
                }
            }
            catch (Exception exception)
            {
                Log.Logger.Error(exception.FormatToLog(nameof(UploadTestTasks), nameof(TryGetTestCollection)));
            }

            return _tests;
        }

        /// <summary>
        /// Returns the whole file as a byte array, or null when the file does not exist or reading
        /// throws; UploadTests turns null into E_READING_FILE.
        /// </summary>
        public static byte[] TryReadTest(string testFileName)
        {
            byte[] _content = null;
            try
            {
                if (File.Exists(testFileName))
                {
                    using (Stream stream = File.OpenRead(testFileName))
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        _content = reader.ReadBytes((int)stream.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex.FormatToLog(nameof(UploadTestTasks), nameof(TryReadTest)));
            }
            return _content;
        }


        /// <summary>
        /// Name of the folder under the drive root that holds the test files.
        /// </summary>
        private static string _testFolderName { get; } = "TEST";
    }
}
