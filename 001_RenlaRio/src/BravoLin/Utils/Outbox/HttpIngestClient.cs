using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BravoLin.Utils.Outbox
{
    /// <summary>
    /// Outcome of one upload attempt, normalized for the retry + dead-letter logic.
    ///   Success     — 2xx; safe to remove the entry from the queue.
    ///   IsTransient — 5xx, 408, 429, or connectivity/timeout/DNS/TLS failure. The
    ///                 entry stays queued for a later retry.
    ///   IsPermanent — 4xx other than 408/429 (bad shape, validation, not found,
    ///                 conflict). Further identical retries will fail the same way;
    ///                 move to dead-letter so the queue doesn't stall.
    ///   IsAuthError — 401/403 specifically (token invalid / device revoked). Useful
    ///                 to surface to UI: "device not authorized".
    ///   ResponseBody — raw body, retained for diagnostics.
    /// </summary>
    public sealed class UploadResponse
    {
        public bool Success { get; }
        public int StatusCode { get; }
        public string ResponseBody { get; }
        public bool IsTransient { get; }
        public bool IsPermanent { get; }
        public bool IsAuthError { get; }
        public string Error { get; }

        public UploadResponse(bool success, int statusCode, string responseBody,
                              bool isTransient, bool isPermanent, bool isAuthError, string error = "")
        {
            Success = success;
            StatusCode = statusCode;
            // Body and error are never null, so callers can log them without checks.
            ResponseBody = responseBody ?? "";
            IsTransient = isTransient;
            IsPermanent = isPermanent;
            IsAuthError = isAuthError;
            Error = error ?? "";
        }

        public static UploadResponse FromHttp(int code, string body)
        {
            // 401 and 403 are auth errors, neither permanent nor transient. A code on no list,
            // such as 418, ends with all three flags false.
            bool ok = code >= 200 && code < 300;
            bool auth = code == 401 || code == 403;
            bool permanent = !ok && !auth && (code == 400 || code == 404 || code == 405 || code == 409 ||
                                              code == 410 || code == 411 || code == 413 || code == 415 || code == 422);
            bool transient = (code == 408 || code == 429 || (code >= 500 && code <= 599));
            // A successful response is never transient, permanent or an auth error.
            if (ok) { transient = false; permanent = false; auth = false; }
            return new UploadResponse(ok, code, body, transient, permanent, auth);
        }

        /// <summary>
        /// Status 0 marks that no HTTP response was received.
        /// </summary>
        public static UploadResponse TransientNoResponse(string error) =>
            new UploadResponse(false, 0, "", isTransient: true, isPermanent: false, isAuthError: false, error: error);
    }

    /// <summary>
    /// Thin HttpClient wrapper for the bulk-upload endpoint. Optionally attaches an Authorization: Bearer
    /// header (obtained via getBearerToken); token refresh is exposed to callers through TryRefreshAuthAsync.
    /// </summary>
    public sealed class HttpIngestClient
    {
        private readonly HttpClient _http;
        private readonly Uri _endpoint;
        private readonly string _schemaVersion;
        private readonly string _appVersion;
        private readonly Func<string> _getBearerToken;
        private readonly Func<System.Threading.CancellationToken, Task<bool>> _refreshBearerToken;

        public HttpIngestClient(Uri endpoint, TimeSpan timeout, string schemaVersion, string appVersion,
                                Func<string> getBearerToken,
                                Func<System.Threading.CancellationToken, Task<bool>> refreshBearerToken = null)
        {
            _endpoint = endpoint;
            _schemaVersion = schemaVersion ?? "";
            _appVersion = appVersion ?? "";
            // With no token there is no Authorization header; a missing refresh callback reports
            // false.
            _getBearerToken = getBearerToken ?? (() => null);
            _refreshBearerToken = refreshBearerToken ?? (_ => Task.FromResult(false));
            // Each instance owns one HttpClient; its timeout covers both sending and reading the
            // body.
            _http = new HttpClient { Timeout = timeout };
        }

        /// <summary>
        /// Lets callers refresh the access token, e.g. before retrying after a 401.
        /// </summary>
        public Task<bool> TryRefreshAuthAsync(CancellationToken ct) => _refreshBearerToken(ct);

        /// <summary>
        /// HTTP and network failures never throw; only the caller's cancellation escapes.
        /// </summary>
        public async Task<UploadResponse> UploadAsync(string jsonBody, CancellationToken ct)
        {
            string send = jsonBody ?? "{}";
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, _endpoint))
                {
                    // UTF-8 without a byte order mark.
                    req.Content = new StringContent(send, new UTF8Encoding(false), "application/json");
                    string bearer = _getBearerToken?.Invoke();
                    if (!string.IsNullOrWhiteSpace(bearer))
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                    if (!string.IsNullOrWhiteSpace(_schemaVersion))
                        req.Headers.TryAddWithoutValidation("x-schema-version", _schemaVersion);
                    if (!string.IsNullOrWhiteSpace(_appVersion))
                        req.Headers.TryAddWithoutValidation("x-app-version", _appVersion);

                    // ResponseContentRead buffers the whole body before returning, inside the
                    // timeout.
                    using (HttpResponseMessage resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false))
                    {
                        string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return UploadResponse.FromHttp((int)resp.StatusCode, body);
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A cancellation while the caller's token is not cancelled means HttpClient's
                // timeout fired.
                return UploadResponse.TransientNoResponse("timeout");
            }
            catch (HttpRequestException hre)
            {
                // Connection, DNS and TLS failures arrive here and are retried later.
                return UploadResponse.TransientNoResponse("http_request: " + hre.GetType().Name);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // OperationCanceledException is excluded so the caller's cancellation still
                // rethrows.
                return UploadResponse.TransientNoResponse("unexpected: " + ex.GetType().Name);
            }
        }
    }
}
