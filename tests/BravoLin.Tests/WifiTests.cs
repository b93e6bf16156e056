/*
 * Tests the WifiLibNet Scanner against an adapter description file named by the
 * WLANAPI_STANDIN_FILE environment variable. They also test the client's wifi setup upload and its
 * confirmation against TestCloud. The constructor writes that file and sets the variable before
 * each test, and Dispose removes both.
 */
using RenlaRio.Tasks;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using WifiLibNet;
using Xunit;

namespace BravoLin.Tests
{
    public class WifiTests : IDisposable
    {
        private static readonly Guid Adapter = new Guid("3f2504e0-4f89-11d3-9a0c-0305e82c3301");
        private readonly string _adapterFile = Path.Combine(TestEnvironment.AppData, "wlan.txt");

        public WifiTests()
        {
            // Tab-separated lines: an "interface" line gives a GUID, a state number and a
            // description, and the "network" lines after it start with SSID and signal quality.
            // The first test expects all three networks under the first adapter and state 1 as
            // connected.
            File.WriteAllText(_adapterFile,
                "interface\t" + Adapter + "\t1\tStand-in Wireless Adapter\n" +
                "network\tOffice Net\t90\t7\t4\t1\n" +
                "network\tOldWEP\t40\t2\t1\t1\n" +
                "network\tCorp Ñ\t65\t4\t2\t1\n" +
                "interface\t8d4a3b2c-1111-2222-3333-444455556666\t4\tSecond Adapter\n");
            Environment.SetEnvironmentVariable("WLANAPI_STANDIN_FILE", _adapterFile);
        }

        public void Dispose()
        {
            // The variable is cleared before the file is deleted, so nothing reads a path that no
            // longer exists.
            Environment.SetEnvironmentVariable("WLANAPI_STANDIN_FILE", null);
            File.Delete(_adapterFile);
        }

        [Fact]
        public void ScannerListsTheAdaptersAndTheNetworksOfOne()
        {
            var scanner = new Scanner();

            // A return value of 0 means success; the adapters come back in file order.
            Assert.Equal(0, scanner.EnumerateInterfaces(out var interfaces));
            Assert.Equal(new[] { Adapter, new Guid("8d4a3b2c-1111-2222-3333-444455556666") }, interfaces.Select(i => i.InterfaceGuid));
            Assert.Equal("Stand-in Wireless Adapter", interfaces[0].strInterfaceDescription);
            Assert.Equal(WifiInterfaces.WLAN_INTERFACE_STATE.wlan_interface_state_connected, interfaces[0].isState);

            Assert.Equal(0, scanner.ListAvailableNetWorks(out var networks, interfaces[0].InterfaceGuid));
            // The non-ASCII SSID must come back unchanged.
            Assert.Equal(new[] { "Office Net", "OldWEP", "Corp Ñ" }, networks.Select(n => n.dot11Ssid.ucSSID));
            Assert.Equal(90u, networks[0].wlanSignalQuality);
            Assert.Equal(new[] { "WPA2 PSK", "WEP", "WPA PSK" }, networks.Select(n => Constants.GetAuthAlg(n.dot11DefaultAuthAlgorithm)));
        }

        [Fact]
        public void WithoutAWlanServiceTheScannerReportsItsErrorCodes()
        {
            // The variable points at a file that does not exist. Both calls then return
            // E_OPENNIG_HANDLE with empty lists instead of throwing.
            Environment.SetEnvironmentVariable("WLANAPI_STANDIN_FILE", Path.Combine(TestEnvironment.AppData, "missing.txt"));
            var scanner = new Scanner();

            Assert.Equal((int)Constants.IError.E_OPENNIG_HANDLE, scanner.EnumerateInterfaces(out var interfaces));
            Assert.Empty(interfaces);
            Assert.Equal((int)Constants.IError.E_OPENNIG_HANDLE, scanner.ListAvailableNetWorks(out var networks, Adapter));
            Assert.Empty(networks);
        }

        [Fact]
        public async Task TheSetupUploadIsConfirmedOnlyOnceTheDeviceReports()
        {
            // The using block makes sure the server is stopped and the data folder is deleted even
            // when an assertion fails.
            using (var cloud = new TestCloud())
            {
                await cloud.LogIn();

                var stored = await Globals.Client.TryWifiSetupUpload(TestCloud.Serial, "AA:BB:CC:DD:EE:FF", "Office Net");
                Assert.Equal("Office Net", stored.SSID);
                Assert.Equal("AA:BB:CC:DD:EE:FF", stored.MAC);

                // Before the device reports, validation returns a fixed initial sync time and
                // is_waitting true.
                var waiting = await Globals.Client.TryValidateWifiConfigurationResult(TestCloud.Serial);
                Assert.Equal(new DateTime(2010, 1, 1), waiting.last_wifi_synchronization);
                Assert.True(waiting.comms.wifi.is_waitting);

                // One second is taken off to allow for clock resolution between the test and the
                // server's timestamp.
                var before = DateTime.UtcNow.AddSeconds(-1);
                using (var device = new HttpClient())
                {
                    // Posts the report directly, as the device would, to
                    // device-report/wifi/{serial} under the same base URL.
                    var report = await device.PostAsync(cloud.BaseUrl + "device-report/wifi/" + TestCloud.Serial,
                        new StringContent("{\"ssid\":\"Office Net\"}", Encoding.UTF8, "application/json"));
                    Assert.True(report.IsSuccessStatusCode);
                }

                // After the report, the sync time is at or after the report time, the SSID is set
                // and waiting is cleared.
                var joined = await Globals.Client.TryValidateWifiConfigurationResult(TestCloud.Serial);
                Assert.True(joined.last_wifi_synchronization >= before);
                Assert.Equal("Office Net", joined.comms.wifi.ssid);
                Assert.False(joined.comms.wifi.is_waitting);
            }
        }
    }
}
