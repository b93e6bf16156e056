/*
 * Unit tests for local helpers that need no TestCloud: the application logger and the resolver
 * that finds its newest file, firmware version reading from USB.cfg, and the mapping from HTTP
 * status codes to outbox upload outcomes. The constructor asserts that TestEnvironment.AppData is
 * set before any test runs.
 */
using BravoLin.Utils;
using BravoLin.Utils.Errors;
using BravoLin.Utils.Logging;
using BravoLin.Utils.Outbox;
using System;
using System.IO;
using System.Text;
using Xunit;

namespace BravoLin.Tests
{
    public class LoggingAndDeviceFilesTests
    {
        public LoggingAndDeviceFilesTests()
        {
            Assert.NotNull(TestEnvironment.AppData);
        }

        [Fact]
        public void ApplicationLoggerWritesTheFileThatLogFileResolverFinds()
        {
            // A unique marker shows that the text read back came from this run and not from an
            // older log file.
            var marker = "log-test-" + Guid.NewGuid();
            var logger = ILoggerExtensions.GetApplicationLogger();
            logger.Error(marker);
            ((IDisposable)logger).Dispose();

            // The logger was disposed first so its output is on disk before the resolver picks the
            // newest file.
            var path = LogFileResolver.TryGetLatestLogFilePath();

            Assert.NotNull(path);
            Assert.Contains(marker, File.ReadAllText(path));
        }

        [Fact]
        public void DeviceVersionResolverReadsFourDigitsAtOffset128()
        {
            var drive = TestEnvironment.NewFolder();
            try
            {
                var cfg = Path.Combine(drive, "USB.cfg");
                // The version is the four characters right after the first 128 bytes. Here "0213"
                // is returned and the trailing bytes are ignored.
                File.WriteAllBytes(cfg, Encoding.ASCII.GetBytes(new string('x', 128) + "0213" + "tail"));
                Assert.Equal("0213", DeviceVersionResolver.TryGetDeviceFirmwareVersion(drive));

                File.WriteAllBytes(cfg, Encoding.ASCII.GetBytes(new string('x', 128) + "02a3"));
                // A non-digit among the four characters, or fewer than four bytes after offset
                // 128, makes the resolver return null.
                Assert.Null(DeviceVersionResolver.TryGetDeviceFirmwareVersion(drive));

                File.WriteAllBytes(cfg, Encoding.ASCII.GetBytes(new string('x', 128) + "021"));
                Assert.Null(DeviceVersionResolver.TryGetDeviceFirmwareVersion(drive));
            }
            finally
            {
                Directory.Delete(drive, true);
            }
        }

        /// <summary>
        /// The columns are the status code, then the expected Success, IsTransient, IsPermanent and
        /// IsAuthError. 503 and 429 count as transient, 422 as permanent and 401 as an auth error,
        /// while 418 sets no flag at all.
        /// </summary>
        [Theory]
        [InlineData(201, true, false, false, false)]
        [InlineData(503, false, true, false, false)]
        [InlineData(429, false, true, false, false)]
        [InlineData(422, false, false, true, false)]
        [InlineData(401, false, false, false, true)]
        [InlineData(418, false, false, false, false)]
        public void UploadResponseSortsStatusesForTheOutbox(int code, bool success, bool transient, bool permanent, bool auth)
        {
            // A null body comes back as an empty ResponseBody.
            var response = UploadResponse.FromHttp(code, null);

            Assert.Equal(success, response.Success);
            Assert.Equal(transient, response.IsTransient);
            Assert.Equal(permanent, response.IsPermanent);
            Assert.Equal(auth, response.IsAuthError);
            Assert.Equal("", response.ResponseBody);
        }
    }
}
