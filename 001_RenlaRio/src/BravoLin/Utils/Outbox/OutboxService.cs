using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BravoLin.Utils.Outbox
{
    /// <summary>
    /// Posts the pending records, one pass at a time, and files each by its outcome.
    /// </summary>
    public sealed class OutboxService
    {
        private readonly HttpIngestClient _client;
        private readonly OutboxCountCleanupPolicy _policy;
        private readonly ILogger _logger;
        private readonly object _gate = new object();
        private bool _again;
        private Task _pass;

        public OutboxService(HttpIngestClient client, OutboxCountCleanupPolicy policy, ILogger logger)
        {
            _client = client;
            _policy = policy;
            _logger = logger;
        }

        /// <summary>
        /// Returns at once with the background pass that will cover this trigger. Passes never
        /// overlap: a trigger during a pass makes it run one more pass when it ends.
        /// </summary>
        public Task TriggerUpload()
        {
            lock (_gate)
            {
                _again = true;
                if (_pass == null || _pass.IsCompleted)
                {
                    _pass = Task.Run(RunPassesAsync);
                }
                return _pass;
            }
        }

        private async Task RunPassesAsync()
        {
            while (true)
            {
                lock (_gate)
                {
                    if (!_again)
                        return;
                    _again = false;
                }
                try
                {
                    await UploadPassAsync().ConfigureAwait(false);
                    Cleanup();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[OUTBOX] upload pass failed");
                }
            }
        }

        private async Task UploadPassAsync()
        {
            string sendingFolder = OutboxWriter.Folder(OutboxWriter.Sending);
            foreach (string file in Directory.GetFiles(OutboxWriter.Folder(OutboxWriter.Pending), "*.json").OrderBy(f => f))
            {
                string name = Path.GetFileName(file);
                string sending = Path.Combine(sendingFolder, name);
                File.Move(file, sending);
                string body = File.ReadAllText(sending);

                UploadResponse response = await _client.UploadAsync(body, CancellationToken.None).ConfigureAwait(false);
                if (response.IsAuthError && await _client.TryRefreshAuthAsync(CancellationToken.None).ConfigureAwait(false))
                {
                    response = await _client.UploadAsync(body, CancellationToken.None).ConfigureAwait(false);
                }

                string target = response.Success ? OutboxWriter.Sent
                    : response.IsPermanent ? OutboxWriter.Dead
                    : response.IsAuthError ? OutboxWriter.FailedAuth
                    : OutboxWriter.Pending;
                File.Move(sending, Path.Combine(OutboxWriter.Folder(target), name));
                _logger.Information("[OUTBOX] {File} http={Status} -> {Folder} {Error}", name, response.StatusCode, target, response.Error);

                // The endpoint is unreachable or busy: the rest waits for a later pass.
                if (target == OutboxWriter.Pending)
                    break;
            }
        }

        /// <summary>
        /// Trims sent, dead and failed_auth, oldest first, to TrimToRatio of their cap once they
        /// hold more files than the cap.
        /// </summary>
        private void Cleanup()
        {
            Trim(OutboxWriter.Sent, _policy.SentMaxFiles);
            Trim(OutboxWriter.Dead, _policy.DeadMaxFiles);
            Trim(OutboxWriter.FailedAuth, _policy.FailedAuthMaxFiles);
        }

        private void Trim(string folder, int maxFiles)
        {
            var files = Directory.GetFiles(OutboxWriter.Folder(folder), "*.json").OrderBy(f => f).ToList();
            if (files.Count <= maxFiles)
                return;

            int keep = (int)(maxFiles * _policy.TrimToRatio);
            foreach (string file in files.Take(files.Count - keep))
            {
                File.Delete(file);
            }
            _logger.Information("[OUTBOX] trimmed {Folder} from {Count} to {Keep} files", folder, files.Count, keep);
        }
    }
}
