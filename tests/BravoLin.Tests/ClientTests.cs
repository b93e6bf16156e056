/*
 * Tests Client login and data calls against a TestCloud made for each test and disposed after it.
 * Results are read back through Globals.Client and the SessionHelper store. The tests cover
 * password and stored-token login, and they separate a wrong password, a pending first login and
 * an unreachable server. They also check that device and version calls return empty results until
 * a login has succeeded.
 */
using RenlaRio.Tasks;
using RenlaRio.Utils.Session;
using RenlaRio.Utils.WebClient;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BravoLin.Tests
{
    public class ClientTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test starts with its own TestCloud,
        /// and Dispose removes it afterwards.
        /// </summary>
        private readonly TestCloud _cloud = new TestCloud();

        public void Dispose()
        {
            _cloud.Dispose();
        }

        [Fact]
        public async Task PasswordLoginStoresTheSessionAndThePdfRole()
        {
            // A successful password login must store the username, display name, session token and
            // auth token together, and set hasPDFSyncRole for this account.
            var result = await Globals.Client.TryLoginAsync("tech", "pw");

            Assert.True(result.Succeeded);
            Assert.True(Globals.Client.hasPDFSyncRole);
            Assert.Equal("tech", SessionHelper.TryGetSessionUsername());
            Assert.Equal("Lovelace, Ada", SessionHelper.TryGetSessionName());
            Assert.False(string.IsNullOrEmpty(SessionHelper.TryGetSessionToken()));
            Assert.False(string.IsNullOrEmpty(SessionHelper.TryGetAuthToken()));
        }

        [Fact]
        public async Task PasswordLoginTellsWrongPasswordFromPendingFirstLogin()
        {
            // Both logins fail, but only the account with a pending first login sets FirstLoginIn.
            // Neither counts as a connect error, and neither leaves a session token behind.
            var wrong = await Globals.Client.TryLoginAsync("tech", "bad");
            var pending = await Globals.Client.TryLoginAsync("new", "pw");

            Assert.False(wrong.Succeeded);
            Assert.False(wrong.FirstLoginIn);
            Assert.False(wrong.ErrorOnConnect);
            Assert.False(pending.Succeeded);
            Assert.True(pending.FirstLoginIn);
            Assert.Null(SessionHelper.TryGetSessionToken());
        }

        [Fact]
        public async Task WithoutServerLoginIsAConnectErrorAndAnEmptyFieldSendsNothing()
        {
            // Nothing listens on port 1 of the loopback address, so the request cannot connect and
            // must come back as ErrorOnConnect rather than as a plain failure.
            TestCloud.PointSettingsAt("http://127.0.0.1:1/api/usb-sync/");

            var noServer = await Globals.Client.TryLoginAsync("tech", "pw");
            // The empty password fails without ErrorOnConnect even though the server is
            // unreachable, so the field check runs before any request is sent.
            var emptyField = await Globals.Client.TryLoginAsync("tech", "");

            Assert.True(noServer.ErrorOnConnect);
            Assert.False(emptyField.Succeeded);
            Assert.False(emptyField.ErrorOnConnect);
        }

        [Fact]
        public async Task TokenLoginUsesTheStoredSessionUntilItIsCleared()
        {
            await _cloud.LogIn();
            // Replacing Globals.Client leaves only the stored session, so the parameterless
            // TryLoginAsync must succeed from it alone and restore the PDF role.
            Globals.Client = new Client();

            Assert.True((await Globals.Client.TryLoginAsync()).Succeeded);
            Assert.True(Globals.Client.hasPDFSyncRole);

            // Clearing the session removes what the token login needs, so a fresh Client can no
            // longer log in.
            SessionHelper.TryClearSessionSettings();
            Assert.False((await new Client().TryLoginAsync()).Succeeded);
        }

        [Fact]
        public async Task CallsBeforeLoginAreRefusedAndAfterLoginAnswerFromTheData()
        {
            // Before any login, the list call gives an empty collection and the version call gives
            // a result with a null Version, instead of throwing.
            var refusedDevices = await Globals.Client.TryListDevices();
            var refusedVersion = await Globals.Client.TryGetVersion();
            Assert.Empty(refusedDevices);
            Assert.Null(refusedVersion.Version);

            await _cloud.LogIn();
            var version = await Globals.Client.TryGetVersion();
            var devices = await Globals.Client.TryListDevices();

            Assert.Equal("1.4", version.Version);
            Assert.Equal(104, version.version_num);
            Assert.True((await Globals.Client.TryCheckVersionAsync()).NewVersionAvailable);
            // Device order follows the served data with TestCloud.Serial first, so devices[0]
            // below is the test device.
            Assert.Equal(new[] { TestCloud.Serial, "R100B00001" }, devices.Select(d => d.serial));
            var device = devices[0];
            Assert.Equal("North", device.group.name);
            Assert.Equal("Schools", device.program.name);
            Assert.True(device.updates_status.has_new_soft);
            Assert.Equal("0209", device.soft_version);
        }
    }
}
