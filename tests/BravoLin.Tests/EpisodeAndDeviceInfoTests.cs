/*
 * Checks what the cloud returns after a device has uploaded data: the episode list, the PDF for
 * each episode, and the viewer details for known and unknown serial numbers. Episodes are uploaded
 * with UploadEpisodeTasks from a temporary drive, so the list must hold exactly the one file
 * written there.
 */
using RenlaRio.Tasks;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BravoLin.Tests
{
    public class EpisodeAndDeviceInfoTests : IDisposable
    {
        private readonly TestCloud _cloud = new TestCloud();

        public void Dispose()
        {
            _cloud.Dispose();
        }

        [Fact]
        public async Task UploadedEpisodesAreListedAndTheirPdfsServed()
        {
            string episodes = Directory.CreateDirectory(Path.Combine(_cloud.NewDrive(), "EPISODES")).FullName;
            File.WriteAllText(Path.Combine(episodes, "R100_A12345_001.EPI"), "episode bytes");
            await _cloud.LogIn();
            Globals.CurrentDeviceSN = TestCloud.Serial;
            // The upload must succeed before listing, because the list and PDF calls see only what
            // the cloud has stored.
            Assert.Equal(UploadEpisodeTasks.EpisodesErrors.E_OK, await UploadEpisodeTasks.UploadEpisodes());

            var list = await Globals.Client.TryGetEpisodeListAsync(TestCloud.Serial);

            Assert.Equal(1, list.success);
            var episode = list.episodes.Single();
            Assert.Equal(TestCloud.Serial, episode.serial);
            // dataLength is the byte count of the uploaded text: 13 for "episode bytes". The
            // generated PDF quotes the same figure.
            Assert.Equal(13, episode.dataLength);

            byte[] pdf = await Globals.Client.TryGetEpisodePDFAsync(episode.episodeID);
            string text = Encoding.ASCII.GetString(pdf);
            Assert.StartsWith("%PDF-", text);
            Assert.Contains(episode.episodeID, text);
            Assert.Contains("13 bytes", text);
            // An ID the cloud never issued gives null rather than an empty array or an exception.
            Assert.Null(await Globals.Client.TryGetEpisodePDFAsync(Guid.NewGuid().ToString()));
        }

        [Fact]
        public async Task DeviceViewerInfoIsTheKnownDeviceDetails()
        {
            await _cloud.LogIn();

            var known = await Globals.Client.TryGetDeviceViewerInfoAsync(TestCloud.Serial);
            var unknown = await Globals.Client.TryGetDeviceViewerInfoAsync("R100UNKNOWN");

            Assert.Equal(1, known.success);
            Assert.Equal(new DateTime(2026, 12, 1, 8, 30, 0), known.last_test_datetime);
            Assert.Equal("Monthly", known.last_test_type);
            Assert.Equal(87, known.battery_percent);
            Assert.Equal("2027-06", known.pads_expiration_date.Value.ToString("yyyy-MM"));
            // An unknown serial gives success -1 but still echoes the requested serial back.
            Assert.Equal(-1, unknown.success);
            Assert.Equal("R100UNKNOWN", unknown.serial);
        }
    }
}
