/*
 * Checks two device-connection calls against a TestCloud and a temporary drive.
 * UnlockDeviceTasks.Unlock decides from Globals.CurrentDeviceSN whether a key file is written.
 * Client.TryCheckDeviceCFG posts the drive's USB.cfg bytes and returns the device's status, Wi-Fi
 * flag, priority and updateCFG.
 */
using RenlaRio.Tasks;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BravoLin.Tests
{
    public class ConnectTests : IDisposable
    {
        private readonly TestCloud _cloud = new TestCloud();

        public void Dispose()
        {
            _cloud.Dispose();
        }

        [Fact]
        public async Task UnlockWritesTheKeyFileOnlyForADeviceThatMayBeUnlocked()
        {
            string drive = _cloud.NewDrive();
            await _cloud.LogIn();

            Globals.CurrentDeviceSN = TestCloud.Serial;
            // The test device may be unlocked, so Unlock returns E_OK and leaves an empty key file
            // on the drive.
            Assert.Equal(UnlockDeviceTasks.UnlockErrors.E_OK, await UnlockDeviceTasks.Unlock());
            Assert.Equal(0, new FileInfo(Path.Combine(drive, "5A3F9C.dat")).Length);

            Globals.CurrentDeviceSN = "R100B00001";
            // The second device is refused with E_PERMISSIONS, and no key file is created for it.
            Assert.Equal(UnlockDeviceTasks.UnlockErrors.E_PERMISSIONS, await UnlockDeviceTasks.Unlock());
            Assert.False(File.Exists(Path.Combine(drive, "77.dat")));
        }

        [Fact]
        public async Task CheckDeviceCfgPostsTheDriveConfiguration()
        {
            string drive = _cloud.NewDrive();
            _cloud.WriteDeviceFile(TestCloud.Serial, "USB.cfg", Encoding.ASCII.GetBytes("expected"));
            File.WriteAllText(Path.Combine(drive, "USB.cfg"), "older");
            await _cloud.LogIn();
            Globals.CurrentDeviceSN = TestCloud.Serial;

            // The backslash join relies on Windows path separators, and Globals.TorvaniaDrive must
            // point at the folder NewDrive created.
            byte[] data = File.ReadAllBytes(Globals.TorvaniaDrive + "\\USB.cfg");
            var response = await Globals.Client.TryCheckDeviceCFG(data, Globals.CurrentDeviceSN);

            Assert.Equal(TestCloud.Serial, response.sn);
            Assert.Equal(1, response.Status);
            Assert.False(response.updateCFG);
            Assert.True(response.HasWifi);
            Assert.Equal(2, response.Priority);

            // Once the drive copy holds the same bytes as the cloud's USB.cfg, the same call must
            // set updateCFG.
            File.WriteAllText(Path.Combine(drive, "USB.cfg"), "expected");
            Assert.True((await Globals.Client.TryCheckDeviceCFG(File.ReadAllBytes(Path.Combine(drive, "USB.cfg")), TestCloud.Serial)).updateCFG);
        }
    }
}
