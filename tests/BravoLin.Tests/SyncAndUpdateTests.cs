/*
 * Runs the device sync tasks end to end against a TestCloud and a fresh temporary drive: uploading
 * episodes, monthly tests and USB.cfg, loading pending updates into Globals.PendingUpdates,
 * writing configuration and firmware to the drive, validating audio folders and confirming the
 * update with the cloud. Connect sets Globals.CurrentDeviceSN and Globals.CurrentDevice, which the
 * static tasks read, so it must run before any task call. Uploaded shows what reached the server.
 * Dispose clears Globals.PendingUpdates, which is static and would otherwise carry into the next
 * test.
 */
using RenlaRio.Tasks;
using RenlaRio.Utils.WebClient.Objects;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BravoLin.Tests
{
    public class SyncAndUpdateTests : IDisposable
    {
        private readonly TestCloud _cloud = new TestCloud();
        /// <summary>
        /// It is set in the constructor, so every test starts with an empty drive of its own.
        /// </summary>
        private readonly string _drive;

        public SyncAndUpdateTests()
        {
            _drive = _cloud.NewDrive();
        }

        public void Dispose()
        {
            Globals.PendingUpdates = null;
            _cloud.Dispose();
        }

        /// <summary>
        /// Logs in and makes the test device current, as the device list and ProgressTasksPage do.
        /// </summary>
        private async Task Connect()
        {
            await _cloud.LogIn();
            Globals.CurrentDeviceSN = TestCloud.Serial;
            // The device object comes from the served list, so the tasks see its soft_version and
            // update flags. First throws if TestCloud.Serial is missing.
            Globals.CurrentDevice = (await Globals.Client.TryListDevices()).First(d => d.serial == TestCloud.Serial);
        }

        private string Uploaded(string kind)
        {
            string folder = Path.Combine(_cloud.DataFolder, "uploads", TestCloud.Serial, kind);
            // Joins the contents of every file the cloud stored under that kind, sorted and
            // separated by '|', so tests compare the set without depending on upload order. A
            // missing folder gives an empty string.
            return Directory.Exists(folder) ? string.Join("|", Directory.GetFiles(folder).Select(File.ReadAllText).OrderBy(t => t)) : "";
        }

        private static byte[] UsbCfg(string version)
        {
            // Puts 128 filler bytes before the four-character version, the offset
            // DeviceVersionResolver reads, so UsbCfg("0213") makes 0213 the version found on the
            // drive.
            return Encoding.ASCII.GetBytes(new string('c', 128) + version + "rest");
        }

        [Fact]
        public async Task UploadEpisodesSendsTheDeviceEpisodesAndDeletesWifiEpisodes()
        {
            await Connect();
            string episodes = Directory.CreateDirectory(Path.Combine(_drive, "EPISODES")).FullName;
            // An empty EPISODES folder gives E_NOT_FILES_FOUND rather than E_OK.
            Assert.Equal(UploadEpisodeTasks.EpisodesErrors.E_NOT_FILES_FOUND, await UploadEpisodeTasks.UploadEpisodes());

            // Only .EPI files are sent: this device's file and the R10_ name go up, while the
            // other device's file and the .TXT file stay behind and the .WEE file is deleted from
            // the drive.
            File.WriteAllText(Path.Combine(episodes, "R100_A12345_001.EPI"), "first");
            File.WriteAllText(Path.Combine(episodes, "R10_0007.EPI"), "legacy");
            File.WriteAllText(Path.Combine(episodes, "R100_B99999_001.EPI"), "other device");
            File.WriteAllText(Path.Combine(episodes, "R100_A12345_002.TXT"), "not an episode");
            File.WriteAllText(Path.Combine(episodes, "R100_A12345_003.WEE"), "wifi episode");

            Assert.Equal(UploadEpisodeTasks.EpisodesErrors.E_OK, await UploadEpisodeTasks.UploadEpisodes());
            // "first" sorts before "legacy", so the joined string lists both sent files.
            Assert.Equal("first|legacy", Uploaded("episodes"));
            Assert.False(File.Exists(Path.Combine(episodes, "R100_A12345_003.WEE")));
        }

        /// <summary>
        /// With firmware 0209 the tests lie directly under TEST and carry the numeric serial part.
        /// With 0213 they sit in a folder for the current year and carry the full serial part.
        /// </summary>
        [Theory]
        [InlineData("0209", "", "12345")]
        [InlineData("0213", "year", "A12345")]
        public async Task UploadTestsSendsOnlyTheDeviceMonthlyTestFiles(string softVersion, string folder, string sn)
        {
            await Connect();
            Globals.CurrentDevice.soft_version = softVersion;
            string tests = Directory.CreateDirectory(Path.Combine(_drive, "TEST", folder == "year" ? DateTime.Now.Year.ToString() : "")).FullName;
            string month = DateTime.Now.Month.ToString("00");
            File.WriteAllText(Path.Combine(tests, $"R100_{sn}_{month}.TXT"), "this month");
            // Month 13 never matches the current month, and 99999 names another device, so only
            // the first file qualifies.
            File.WriteAllText(Path.Combine(tests, $"R100_{sn}_13.TXT"), "no such month");
            File.WriteAllText(Path.Combine(tests, $"R100_99999_{month}.TXT"), "other device");
            // The total is static, so it is reset here and afterwards must equal the 10 bytes of
            // "this month".
            Globals.currentMonthTestSize = 0;

            Assert.Equal(UploadTestTasks.TestErrors.E_OK, await UploadTestTasks.UploadTests(true));
            Assert.Equal("this month", Uploaded("tests"));
            Assert.Equal(10, Globals.currentMonthTestSize);
        }

        [Fact]
        public async Task UploadConfigurationSendsUsbCfg()
        {
            await Connect();
            // With no USB.cfg on the drive the task reports E_NOT_FILES_FOUND.
            Assert.Equal(UploadConfigurationTask.ConfigurationErrors.E_NOT_FILES_FOUND, await UploadConfigurationTask.UploadConfiguration());

            File.WriteAllText(Path.Combine(_drive, "USB.cfg"), "device configuration");
            Assert.Equal(UploadConfigurationTask.ConfigurationErrors.E_OK, await UploadConfigurationTask.UploadConfiguration());
            Assert.Equal("device configuration", Uploaded("configurations"));
        }

        [Fact]
        public async Task PendingConfigurationAndSoftwareAreWrittenToTheDrive()
        {
            await Connect();
            // These cloud files are what UpdateConfig and UpdateSoftware must write onto the drive
            // under the same names.
            _cloud.WriteDeviceFile(TestCloud.Serial, "R100.cfg", Encoding.ASCII.GetBytes("new configuration"));
            _cloud.WriteDeviceFile(TestCloud.Serial, "firmware.srec", Encoding.ASCII.GetBytes("S0 firmware"));

            var capabilities = await Globals.Client.TryGetSyncCapabilitiesAsync(TestCloud.Serial);
            Assert.True(capabilities.can_sync_software && capabilities.can_sync_configuration);
            Assert.False(capabilities.can_sync_audio);

            // CheckPendingUpdates fills Globals.PendingUpdates, which UpdateConfig and
            // UpdateSoftware read, so it has to come first.
            Assert.Equal(UpdateTasks.UpdateErrors.E_OK, await UpdateTasks.CheckPendingUpdates());
            Assert.Equal("0213", Globals.PendingUpdates.update_soft.Version);
            Assert.Equal(new[] { "ENG", "ESP" }, Globals.PendingUpdates.AudioS.AudiosOpts.AudiosList);

            Assert.Equal(UpdateTasks.UpdateErrors.E_OK, await UpdateTasks.UpdateConfig());
            Assert.Equal(UpdateTasks.UpdateErrors.E_OK, await UpdateTasks.UpdateSoftware());
            Assert.Equal("new configuration", File.ReadAllText(Path.Combine(_drive, "R100.cfg")));
            Assert.Equal("S0 firmware", File.ReadAllText(Path.Combine(_drive, "firmware.srec")));

            // Marking the configuration incompatible and the software update unneeded makes both
            // tasks return E_UPDATE_NOT_NEDDED.
            Globals.PendingUpdates.ConfigSoft.NotCompatible = true;
            Globals.PendingUpdates.update_soft.IsNeccesary = false;
            Assert.Equal(UpdateTasks.UpdateErrors.E_UPDATE_NOT_NEDDED, await UpdateTasks.UpdateConfig());
            Assert.Equal(UpdateTasks.UpdateErrors.E_UPDATE_NOT_NEDDED, await UpdateTasks.UpdateSoftware());
        }

        [Fact]
        public async Task AnUnknownDeviceHasNoCapabilitiesAndItsUpdateCheckFails()
        {
            await _cloud.LogIn();
            Globals.CurrentDeviceSN = "R100UNKNOWN";

            // An unknown serial has no capabilities, so the call returns null. The update check
            // still stores a result with Succes -1 and reports E_CONNECT.
            Assert.Null(await Globals.Client.TryGetSyncCapabilitiesAsync(Globals.CurrentDeviceSN));
            Assert.Equal(UpdateTasks.UpdateErrors.E_CONNECT, await UpdateTasks.CheckPendingUpdates());
            Assert.Equal(-1, Globals.PendingUpdates.Succes);
        }

        private void WriteAudios(string folder, int languages, int audios)
        {
            // Creates lang1 to langN under the folder, each holding aud_01.wav upward, and every
            // file has four bytes so none is empty.
            for (int lang = 1; lang <= languages; lang++)
            {
                string langFolder = Directory.CreateDirectory(Path.Combine(_drive, folder, "lang" + lang)).FullName;
                for (int audio = 1; audio <= audios; audio++)
                    File.WriteAllText(Path.Combine(langFolder, $"aud_{audio:00}.wav"), "RIFF");
            }
        }

        [Fact]
        public async Task AudioChecksAcceptOnlyCompleteLanguageFolders()
        {
            await Connect();
            await UpdateTasks.CheckPendingUpdates();
            Globals.PendingUpdates.AudioS.IsNeccesary = true;
            WriteAudios("AUDIO", 2, 2);

            // Two language folders with two non-empty files each pass both the folder check and
            // ValidateAudios.
            Assert.Equal(ValidateTasks.AudiosValidationResult.CORRECT, await ValidateTasks.CheckAudios("\\AUDIO"));
            Assert.Equal(ValidateTasks.ValidationErrors.E_OK, await ValidateTasks.ValidateAudios());

            // A zero-byte aud_02.wav counts as missing and fails the check.
            File.WriteAllText(Path.Combine(_drive, "AUDIO", "lang2", "aud_02.wav"), "");
            Assert.Equal(ValidateTasks.AudiosValidationResult.ERR_NOT_ALL_AUDIOS, await ValidateTasks.CheckAudios("\\AUDIO"));

            File.WriteAllText(Path.Combine(_drive, "AUDIO", "lang2", "aud_02.wav"), "RIFF");
            // An extra file that is not audio also fails the folder, and ValidateAudios then
            // reports E_AUDIOS_WRONG.
            File.WriteAllText(Path.Combine(_drive, "AUDIO", "lang1", "readme.txt"), "x");
            Assert.Equal(ValidateTasks.AudiosValidationResult.ERR_NOT_ALL_AUDIOS, await ValidateTasks.CheckAudios("\\AUDIO"));
            Assert.Equal(ValidateTasks.ValidationErrors.E_AUDIOS_WRONG, await ValidateTasks.ValidateAudios());

            Directory.Delete(Path.Combine(_drive, "AUDIO", "lang2"), true);
            // Dropping the whole lang2 folder fails as well.
            Assert.Equal(ValidateTasks.AudiosValidationResult.ERR_NOT_ALL_AUDIOS, await ValidateTasks.CheckAudios("\\AUDIO"));

            // The update check counts each of lang1..langN against NumAudios and keeps the first failure.
            Directory.Delete(Path.Combine(_drive, "AUDIO"), true);
            // With NumAudios 3, each language folder must hold three files.
            Globals.PendingUpdates.AudioS.NumAudios = 3;
            WriteAudios("AUDIO", 2, 3);
            Assert.Equal(ValidateUpdateTasks.ValidateErrors.E_OK, await ValidateUpdateTasks.CheckAudio());
            // lang2 drops to two files and fails the count.
            File.Delete(Path.Combine(_drive, "AUDIO", "lang2", "aud_03.wav"));
            Assert.Equal(ValidateUpdateTasks.ValidateErrors.E_WRONG_NUMBER_FILES, await ValidateUpdateTasks.CheckAudio());
            // The move keeps the total at six but leaves lang1 with two, so counting per folder
            // still fails.
            File.Move(Path.Combine(_drive, "AUDIO", "lang1", "aud_03.wav"), Path.Combine(_drive, "AUDIO", "lang2", "aud_03.wav"));
            Assert.Equal(ValidateUpdateTasks.ValidateErrors.E_WRONG_NUMBER_FILES, await ValidateUpdateTasks.CheckAudio());
        }

        [Fact]
        public async Task ValidationConfirmsSoftwareAndConfigurationWithTheCloudAndReportsTheStatus()
        {
            await Connect();
            await UpdateTasks.CheckPendingUpdates();
            // The cloud's USB.cfg and the pending software version are both 0213.
            _cloud.WriteDeviceFile(TestCloud.Serial, "USB.cfg", UsbCfg("0213"));

            // While the drive reports 0209 and the downloaded files are still present, neither
            // update counts as applied.
            File.WriteAllBytes(Path.Combine(_drive, "USB.cfg"), UsbCfg("0209"));
            File.WriteAllText(Path.Combine(_drive, "firmware.srec"), "not taken yet");
            File.WriteAllText(Path.Combine(_drive, "R100.cfg"), "not taken yet");
            Assert.Equal(ValidateTasks.ValidationErrors.E_SOFTWARE_NOT_UPDATED, await ValidateTasks.ValidateSoftware());
            Assert.Equal(ValidateTasks.ValidationErrors.E_CFG_NOT_UPDATED, await ValidateTasks.ValidateCfg());

            // Even with both files gone, both checks still fail while the drive's USB.cfg holds
            // 0209.
            File.Delete(Path.Combine(_drive, "firmware.srec"));
            File.Delete(Path.Combine(_drive, "R100.cfg"));
            Assert.Equal(ValidateTasks.ValidationErrors.E_SOFTWARE_NOT_UPDATED, await ValidateTasks.ValidateSoftware());
            Assert.Equal(ValidateTasks.ValidationErrors.E_CFG_NOT_UPDATED, await ValidateTasks.ValidateCfg());

            // Once USB.cfg carries 0213, software validation passes and also sets
            // Globals.CurrentDevice.soft_version to 0213, and the configuration check passes too.
            File.WriteAllBytes(Path.Combine(_drive, "USB.cfg"), UsbCfg("0213"));
            Assert.Equal(ValidateTasks.ValidationErrors.E_OK, await ValidateTasks.ValidateSoftware());
            Assert.Equal("0213", Globals.CurrentDevice.soft_version);
            Assert.Equal(ValidateTasks.ValidationErrors.E_OK, await ValidateTasks.ValidateCfg());

            // UpdateStatus uploads the device status JSON, whose software entry records 0209 as
            // old and 0213 as new with both flags true. After that the cloud reports neither
            // update as needed.
            Assert.Equal(ValidateTasks.ValidationErrors.E_OK, await ValidateTasks.UpdateStatus());
            string status = File.ReadAllText(Path.Combine(_cloud.DataFolder, "uploads", TestCloud.Serial, "update_status.json"));
            Assert.Contains("\"software_status\":{\"new_version\":\"0213\",\"old_version\":\"0209\",\"status\":true,\"applies\":true}", status);
            Assert.Equal(UpdateTasks.UpdateErrors.E_OK, await UpdateTasks.CheckPendingUpdates());
            Assert.False(Globals.PendingUpdates.update_soft.IsNeccesary);
            Assert.False(Globals.PendingUpdates.ConfigSoft.IsNeccesary);
        }

        [Fact]
        public async Task TheAudioDownloadIsTheServedZip()
        {
            await Connect();
            // Before the cloud has an audio.zip for the device, the download returns null.
            Assert.Null(await Globals.Client.TryGetAudioAsync(TestCloud.Serial));

            using (var zip = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable after the archive is disposed, and
                // disposing the archive first writes the central directory, so ToArray returns a
                // complete zip.
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(archive.CreateEntry("ENG/aud_01.wav").Open()))
                    writer.Write("RIFF");
                _cloud.WriteDeviceFile(TestCloud.Serial, "audio.zip", zip.ToArray());

                // The returned bytes must equal the served zip exactly.
                Assert.Equal(zip.ToArray(), await Globals.Client.TryGetAudioAsync(TestCloud.Serial));
            }
            // Deletes any rdn_audio_ files for this serial from the temp folder after the test.
            foreach (string copy in Directory.GetFiles(Path.GetTempPath(), "rdn_audio_" + TestCloud.Serial + "_*.zip"))
                File.Delete(copy);
        }
    }
}
