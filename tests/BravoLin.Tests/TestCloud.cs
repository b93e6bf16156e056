/*
 * Sets up a test fixture that seeds JSON files for users, the version and devices into a fresh
 * data folder, starts CloudStandIn over that folder on a loopback port, and then points
 * Settings.Default and Globals (data protector, session, client) at it. Tests create one inside a
 * using block and call LogIn before any call that needs a session. Dispose stops the server,
 * clears the session settings and deletes the folder. Globals and Settings.Default are shared by
 * the whole process, so parallel test execution is turned off for the assembly.
 */
using BravoLin.Properties;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using RenlaRio.Tasks;
using RenlaRio.Utils.Session;
using RenlaRio.Utils.WebClient;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BravoLin.Tests
{
    /// <summary>
    /// The cloud stand-in started on a free loopback port over a data folder that the test owns,
    /// with the settings and Globals pointed at it as the program sets them.
    /// </summary>
    internal sealed class TestCloud : IDisposable
    {
        /// <summary>
        /// Role id given to the "tech" user in users.json, exposed so tests can compare against the
        /// same value.
        /// </summary>
        internal const string PdfRoleId = "db4992b8-d648-4af8-92e6-5e94acdeb4d7";
        /// <summary>
        /// Serial of the fully populated device record; the second record has only serial,
        /// identifier and unlock fields.
        /// </summary>
        internal const string Serial = "R100A12345";

        private readonly CloudStandIn.CloudStandIn _server;

        internal TestCloud()
        {
            // Each instance gets its own folder, which Dispose deletes with everything written
            // into it.
            DataFolder = TestEnvironment.NewFolder();
            // The "tech" user, the one LogIn uses, has one role; "new" has no roles and has
            // first_login_pending set.
            Write("users.json", new object[]
            {
                new { username = "tech", password = "pw", first_name = "Ada", last_name = "Lovelace", roles = new[] { new { id = PdfRoleId, name = "PDF sync" } } },
                new { username = "new", password = "pw", first_name = "New", last_name = "User", roles = new object[0], first_login_pending = true }
            });
            Write("version.json", new { version = "1.4", version_major = "1", version_minor = "4", version_num = 104, release_notes = "notes" });
            Write("devices.json", new object[]
            {
                new
                {
                    serial = Serial, identifier = "Front desk", model = "R100",
                    group = new { id = "g1", name = "North" }, program = new { id = "p1", name = "Schools" },
                    updates_status = new { has_new_audio = false, has_new_cfg = true, has_new_soft = true },
                    soft_version = "0209", unlock_key = "5A3F9C", unlock_allowed = true,
                    sync_capabilities = new { is_emt_program = false, can_sync_configuration = true, can_sync_software = true, can_sync_audio = false },
                    pending_updates = new
                    {
                        Succes = 1,
                        update_soft = new { IsNeccesary = true, NotCompatible = false, Version = "0213", OldVersion = "0209" },
                        ConfigSoft = new { IsNeccesary = true, NotCompatible = false, Version = "2", OldVersion = "1" },
                        AudioS = new { IsNeccesary = false, NotCompatible = false, Version = "1", OldVersion = "1", NumAudios = 2, AudiosOpts = new { AudiosList = new[] { "ENG", "ESP" } } }
                    },
                    viewer_info = new { last_test_datetime = "2026-12-01T08:30:00", last_test_type = "Monthly", battery_percent = 87, pads_expiration_date = "2027-06-30T00:00:00" },
                    wifi_check = new { hasWifi = true, priority = 2, status = 1 }
                },
                new { serial = "R100B00001", identifier = "Gym", unlock_key = "77", unlock_allowed = false }
            });

            // Binding to port 0 makes the OS pick an unused port. The listener is stopped right
            // after the port is read so that CloudStandIn can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The trailing slash lets relative paths such as "events" or
            // "device-report/wifi/{serial}" be appended directly.
            BaseUrl = "http://127.0.0.1:" + port + "/api/usb-sync/";
            _server = new CloudStandIn.CloudStandIn(DataFolder, BaseUrl);
            _server.Start();

            PointSettingsAt(BaseUrl);
            // Keys are kept in a "keys" subfolder of the data folder, so they are deleted with it;
            // the protector's purpose string is "BravoLin".
            Globals.DataProtector = new ServiceCollection()
                .AddDataProtection()
                .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(DataFolder, "keys")))
                .Services.BuildServiceProvider()
                .GetDataProtector("BravoLin");
            // Clears any session left by an earlier test before a new Client is installed in
            // Globals.
            SessionHelper.TryClearSessionSettings();
            Globals.Client = new Client();
        }

        internal string DataFolder { get; }

        internal string BaseUrl { get; }

        internal static void PointSettingsAt(string baseUrl)
        {
            Settings.Default.ApiBaseUrl = baseUrl;
            Settings.Default.OutboxEndpointUrl = baseUrl + "events";
        }

        /// <summary>
        /// Serializes any object with Json.NET into a file named relative to the data folder,
        /// creating subfolders named in the path and overwriting an existing file.
        /// </summary>
        internal void Write(string name, object json)
        {
            string path = Path.Combine(DataFolder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(json));
        }

        /// <summary>
        /// Stores raw bytes under devices/{serial}/{name} in the data folder, creating that folder
        /// if needed.
        /// </summary>
        internal void WriteDeviceFile(string serial, string name, byte[] data)
        {
            Directory.CreateDirectory(Path.Combine(DataFolder, "devices", serial));
            File.WriteAllBytes(Path.Combine(DataFolder, "devices", serial, name), data);
        }

        /// <summary>
        /// A folder inside the data folder that stands for the device's drive, set as the page
        /// sets it after finding the drive.
        /// </summary>
        internal string NewDrive()
        {
            // CreateDirectory also succeeds when the folder exists, so repeated calls return the
            // same path.
            Globals.TorvaniaDrive = Directory.CreateDirectory(Path.Combine(DataFolder, "drive")).FullName;
            return Globals.TorvaniaDrive;
        }

        internal async Task LogIn()
        {
            // A failed login fails the calling test here, before it reaches its own assertions.
            Assert.True((await Globals.Client.TryLoginAsync("tech", "pw")).Succeeded);
        }

        public void Dispose()
        {
            // The server is stopped before the folder it serves is deleted.
            _server.Stop();
            SessionHelper.TryClearSessionSettings();
            Directory.Delete(DataFolder, true);
        }
    }
}
