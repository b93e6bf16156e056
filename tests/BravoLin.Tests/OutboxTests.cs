/*
 * Tests the outbox, which keeps event reports as files under the app data folder and uploads them
 * later. Records move between the pending, sending, sent, dead and failed_auth subfolders, and
 * each test reads those folders to see where a record ended up. The constructor and Dispose both
 * delete the Outbox folder, so no test sees records from another. Service builds an OutboxService
 * whose client takes its auth token from SessionHelper and can log in again through
 * Globals.Client.
 */
using BravoLin.Utils.Errors;
using BravoLin.Utils.Outbox;
using RenlaRio.Tasks;
using RenlaRio.Utils.Session;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BravoLin.Tests
{
    public class OutboxTests : IDisposable
    {
        private readonly TestCloud _cloud = new TestCloud();
        /// <summary>
        /// The tests read this folder directly, so it must be where OutboxWriter and the service
        /// keep their records.
        /// </summary>
        private readonly string _outbox = Path.Combine(TestEnvironment.AppData, "GaldaTo", "Outbox");

        public OutboxTests()
        {
            if (Directory.Exists(_outbox))
                Directory.Delete(_outbox, true);
        }

        public void Dispose()
        {
            _cloud.Dispose();
            Directory.Delete(_outbox, true);
        }

        private string[] Files(string folder)
        {
            string path = Path.Combine(_outbox, folder);
            // A folder the service has not created yet counts as empty instead of throwing.
            return Directory.Exists(path) ? Directory.GetFiles(path) : new string[0];
        }

        private OutboxService Service(string endpoint, OutboxCountCleanupPolicy policy = null)
        {
            // The last argument is the refresh callback: it retries the stored-token login and
            // reports whether it worked, which the expired-token test depends on.
            var client = new HttpIngestClient(new Uri(endpoint), TimeSpan.FromSeconds(10), "1", "test", SessionHelper.TryGetAuthToken,
                async ct => (await Globals.Client.TryLoginAsync()).Succeeded);
            // Without a policy argument, the default OutboxCountCleanupPolicy limits apply.
            return new OutboxService(client, policy ?? new OutboxCountCleanupPolicy(), Serilog.Log.Logger);
        }

        [Fact]
        public async Task ASyncErrorIsReportedQueuedAndDelivered()
        {
            BravoLin.Utils.Log.Start();
            var quietStart = DateTimeOffset.Now;
            BravoLin.Utils.Log.AddInfo("nothing wrong");
            var quietEnd = DateTimeOffset.Now;
            // The short delay keeps the quiet window and the error window from sharing timestamps.
            await Task.Delay(20);
            var started = DateTimeOffset.Now;
            BravoLin.Utils.Log.AddError("device did not answer");
            var ended = DateTimeOffset.Now;
            Serilog.Log.CloseAndFlush();

            // A window that holds only an info entry builds an empty string, so there is nothing
            // to queue. Only the error logged inside the second window appears in its report.
            Assert.Equal("", SessionPackageBuilder.BuildMinimal(TestCloud.Serial, "s0", quietStart, quietEnd, "0213"));
            string report = SessionPackageBuilder.BuildMinimal(TestCloud.Serial, "s1", started, ended, "0213");
            Assert.Contains("device did not answer", report);
            Assert.Contains("\"session_id\":\"s1\"", report);

            // WritePending returns the path of the new record, which must be the only file in
            // pending.
            string queued = OutboxWriter.WritePending(TestCloud.Serial, "s1", report);
            Assert.Equal(queued, Files("pending").Single());

            await _cloud.LogIn();
            OutboxRuntime.Init(Serilog.Log.Logger);
            // After the upload the record must be in sent, and the copy the cloud stored must
            // equal the report exactly.
            await OutboxRuntime.Service.TriggerUpload();

            Assert.Empty(Files("pending"));
            Assert.Single(Files("sent"));
            string delivered = Directory.GetFiles(Path.Combine(_cloud.DataFolder, "uploads", "outbox")).Single();
            Assert.Equal(report, File.ReadAllText(delivered));
        }

        [Fact]
        public async Task RecordsStayPendingWithoutServerAndGoDeadWhenRejected()
        {
            await _cloud.LogIn();
            OutboxWriter.WritePending(TestCloud.Serial, "s1", "{\"a\":1}");
            // With no listener on port 1 the upload cannot connect, so the record goes back to
            // pending and nothing is left in sending.
            await Service("http://127.0.0.1:1/events").TriggerUpload();
            Assert.Single(Files("pending"));
            Assert.Empty(Files("sending"));

            // Invalid JSON makes the real endpoint reject the record, and a rejected record goes
            // to dead instead of being retried.
            File.WriteAllText(Files("pending").Single(), "not json");
            await Service(_cloud.BaseUrl + "events").TriggerUpload();
            Assert.Empty(Files("pending"));
            Assert.Single(Files("dead"));
        }

        [Fact]
        public async Task AnExpiredTokenIsRefreshedOnceElseTheRecordFailsAuth()
        {
            await _cloud.LogIn();
            // The bad token makes the first attempt fail with an auth error. The refresh callback
            // then logs in again from the stored session, and the retry succeeds.
            SessionHelper.TryStoreAuthTokenSettings("expired");
            OutboxWriter.WritePending(TestCloud.Serial, "s1", "{\"a\":1}");
            await Service(_cloud.BaseUrl + "events").TriggerUpload();
            Assert.Single(Files("sent"));

            // With the session cleared the refresh login fails too, so the record ends in
            // failed_auth.
            SessionHelper.TryClearSessionSettings();
            OutboxWriter.WritePending(TestCloud.Serial, "s2", "{\"a\":2}");
            await Service(_cloud.BaseUrl + "events").TriggerUpload();
            Assert.Single(Files("failed_auth"));
        }

        [Fact]
        public void RecoverMovesRecordsLeftInSendingBackToPending()
        {
            string left = Path.Combine(Directory.CreateDirectory(Path.Combine(_outbox, "sending")).FullName, "1_a.json");
            File.WriteAllText(left, "{}");

            // Files left in sending move back to pending with their names unchanged, ready for the
            // next upload.
            OutboxRecover.RecoverSendingToPending(Serilog.Log.Logger);

            Assert.Equal(new[] { "1_a.json" }, Files("pending").Select(Path.GetFileName));
            Assert.Empty(Files("sending"));
        }

        [Fact]
        public async Task CleanupTrimsAFolderOverItsCapOldestFirst()
        {
            string sent = Directory.CreateDirectory(Path.Combine(_outbox, "sent")).FullName;
            for (int i = 1; i <= 5; i++)
                File.WriteAllText(Path.Combine(sent, i + ".json"), "{}");

            // Cleanup runs in TriggerUpload even with nothing pending. Five files exceed the cap
            // of 4, so the folder is trimmed to 4 × 0.5 = 2 files, and the three written first are
            // removed.
            await Service(_cloud.BaseUrl + "events", new OutboxCountCleanupPolicy { SentMaxFiles = 4, TrimToRatio = 0.5 }).TriggerUpload();

            Assert.Equal(new[] { "4.json", "5.json" }, Files("sent").Select(Path.GetFileName).OrderBy(n => n));
        }
    }
}
