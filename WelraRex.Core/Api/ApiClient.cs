/*
 * Wraps one HttpClient to call the server. Each verb builds its request through BuildRequest,
 * which joins BaseUrl and path, adds the bearer token, the X-Business-ID header and, on non-GET
 * calls, an idempotency key. Unwrap then turns the reply into the envelope's data or an
 * ApiException. A 401 on an authenticated call goes to TryRefreshAsync, which shares one refresh
 * among concurrent callers and stores new tokens, and the caller then resends once. BaseUrl,
 * AccessToken, RefreshToken and BusinessId are mutable state read on every request, and
 * ClearSession empties the credentials and scope.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WelraRex.Core.Models;

namespace WelraRex.Core.Api
{
    public sealed class ApiClient : IDisposable
    {
        /// <summary>
        /// Shared serializer settings with web defaults, so property names are camelCase and null
        /// properties are left out of request bodies. They are used both for outgoing bodies and
        /// for parsing envelopes.
        /// </summary>
        public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        };

        private readonly HttpClient _http;
        /// <summary>
        /// The refresh task that is currently running, or null; it is read and written only while
        /// _refreshLock is held.
        /// </summary>
        private Task<bool>? _inflightRefresh;
        /// <summary>
        /// A count of one makes this a mutex that can be awaited, guarding _inflightRefresh.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new(1, 1);

        public string BaseUrl { get; set; } = "";
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public string BusinessId { get; set; } = "";

        /// <summary>
        /// Decompression at the handler means gzip or deflate replies reach ReadAsStringAsync as
        /// plain text. The 60-second timeout shows up in SendAsync as a TaskCanceledException,
        /// which is mapped to TIMEOUT.
        /// </summary>
        public ApiClient()
        {
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            };
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("WelraRex-Desktop/1.0");
        }

        /// <summary>Raised when the session cannot be recovered (refresh failed).</summary>
        public event Action? SessionExpired;
        /// <summary>Raised with fresh tokens after a successful refresh-token exchange.</summary>
        public event Action<AuthTokens>? TokensRefreshed;

        // ---------------------------------------------------------------- basic verbs

        public Task<T?> GetAsync<T>(string path, CancellationToken ct = default)
            => SendAsync<T>(HttpMethod.Get, path, null, auth: true, businessScoped: true, ct);

        public Task<T?> PostAsync<T>(string path, object? body, CancellationToken ct = default)
            => SendAsync<T>(HttpMethod.Post, path, body, auth: true, businessScoped: true, ct);

        public Task<T?> PutAsync<T>(string path, object? body, CancellationToken ct = default)
            => SendAsync<T>(HttpMethod.Put, path, body, auth: true, businessScoped: true, ct);

        public Task<T?> DeleteAsync<T>(string path, CancellationToken ct = default)
            => SendAsync<T>(HttpMethod.Delete, path, null, auth: true, businessScoped: true, ct);

        /// <summary>
        /// The public variants send no Authorization or business header. Because SendAsync
        /// refreshes only when auth is true, a 401 from them goes straight to Unwrap.
        /// </summary>
        public Task<T?> PublicPostAsync<T>(string path, object? body, CancellationToken ct = default)
            => SendAsync<T>(HttpMethod.Post, path, body, auth: false, businessScoped: false, ct);

        public Task<T?> PublicGetAsync<T>(string path, CancellationToken ct = default)
            => SendAsync<T>(HttpMethod.Get, path, null, auth: false, businessScoped: false, ct);

        /// <summary>GET that returns the RAW response body as a string, with the same
        /// auth + 401/refresh handling as every other call.</summary>
        public async Task<string> GetRawAsync(string path, CancellationToken ct = default)
        {
            // Unlike SendAsync, this checks no status other than 401 and returns the body as it
            // is, error envelopes included. If the refresh fails, it returns the 401 body without
            // raising SessionExpired.
            using var req = BuildRequest(HttpMethod.Get, path, null, auth: true, businessScoped: true);
            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (res.StatusCode == HttpStatusCode.Unauthorized && await TryRefreshAsync(ct).ConfigureAwait(false))
            {
                // A new request is built because an HttpRequestMessage cannot be sent twice, and
                // it picks up the AccessToken the refresh just stored.
                using var retry = BuildRequest(HttpMethod.Get, path, null, auth: true, businessScoped: true);
                using var res2 = await _http.SendAsync(retry, ct).ConfigureAwait(false);
                return await res2.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            return await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }

        /// <summary>POST a single file as multipart/form-data, sharing the same auth +
        /// business-scoping + 401/refresh handling as the other verbs. The request is built
        /// fresh on each attempt so the auth-token retry never re-sends a disposed content.</summary>
        public async Task<T?> UploadAsync<T>(string path, string filePath, string field = "file", CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(BaseUrl))
                throw new ApiException("NO_SERVER", "Chưa cấu hình địa chỉ máy chủ.", 0);

            // The file is read into memory once, so each attempt can wrap the same bytes in new
            // content.
            var bytes = await File.ReadAllBytesAsync(filePath, ct).ConfigureAwait(false);
            var name = Path.GetFileName(filePath);

            // Builds the form and request anew on every call; both are disposed when Send returns,
            // after the response has been received.
            async Task<HttpResponseMessage> Send()
            {
                using var form = new MultipartFormDataContent();
                var part = new ByteArrayContent(bytes);
                part.Headers.ContentType = new MediaTypeHeaderValue(MimeOf(name));
                form.Add(part, field, name);
                using var req = BuildRequest(HttpMethod.Post, path, null, auth: true, businessScoped: true);
                req.Content = form;
                return await _http.SendAsync(req, ct).ConfigureAwait(false);
            }

            HttpResponseMessage res;
            // Only the first attempt maps HttpRequestException to NETWORK; a failure during the
            // retry, or a timeout, propagates unchanged.
            try { res = await Send().ConfigureAwait(false); }
            catch (HttpRequestException ex)
            { throw new ApiException("NETWORK", $"Không tải được ảnh lên {BaseUrl}. Kiểm tra mạng. ({ex.Message})", 0); }

            using (res)
            {
                // If the refresh fails, this neither raises SessionExpired nor throws
                // UNAUTHORIZED; the 401 body goes to Unwrap, which throws from the envelope or as
                // HTTP_401.
                if (res.StatusCode == HttpStatusCode.Unauthorized && await TryRefreshAsync(ct).ConfigureAwait(false))
                {
                    using var res2 = await Send().ConfigureAwait(false);
                    var raw2 = await res2.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    return Unwrap<T>(raw2, (int)res2.StatusCode);
                }
                var raw = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                return Unwrap<T>(raw, (int)res.StatusCode);
            }
        }

        /// <summary>
        /// Picks the part's content type from the extension, ignoring case; any other extension, or
        /// none, is sent as image/jpeg. Example: "Logo.PNG" gives image/png.
        /// </summary>
        private static string MimeOf(string name)
        {
            switch (Path.GetExtension(name).ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".webp": return "image/webp";
                case ".bmp": return "image/bmp";
                default: return "image/jpeg";
            }
        }

        // ---------------------------------------------------------------- internals

        private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body,
            bool auth, bool businessScoped, CancellationToken ct, bool isRetry = false)
        {
            // Checked before any request, so a missing server address fails as NO_SERVER rather
            // than as an invalid URI error.
            if (string.IsNullOrWhiteSpace(BaseUrl))
                throw new ApiException("NO_SERVER", "Chưa cấu hình địa chỉ máy chủ.", 0);

            HttpResponseMessage res;
            try
            {
                // The request is disposed once SendAsync returns; the response outlives it and is
                // owned by the using block below.
                using var req = BuildRequest(method, path, body, auth, businessScoped);
                res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // A TaskCanceledException while the caller's token is not cancelled means
                // HttpClient's own timeout fired; a cancellation by the caller propagates as is.
                throw new ApiException("TIMEOUT", "Máy chủ phản hồi quá chậm. Kiểm tra lại kết nối mạng.", 0);
            }
            catch (HttpRequestException ex)
            {
                throw new ApiException("NETWORK",
                    $"Không kết nối được máy chủ {BaseUrl}. Kiểm tra mạng hoặc địa chỉ máy chủ. ({ex.Message})", 0);
            }

            using (res)
            {
                // isRetry allows one refresh per call: if the resent request also gets a 401, it
                // skips this block and Unwrap reports it.
                if (res.StatusCode == HttpStatusCode.Unauthorized && auth && !isRetry)
                {
                    if (await TryRefreshAsync(ct).ConfigureAwait(false))
                        return await SendAsync<T>(method, path, body, auth, businessScoped, ct, isRetry: true).ConfigureAwait(false);
                    // Reached when there is no refresh token or the refresh failed; listeners
                    // learn the session has ended before the exception reaches the caller.
                    SessionExpired?.Invoke();
                    throw new ApiException(ApiErrorCodes.Unauthorized, "Phiên đăng nhập đã hết hạn. Vui lòng đăng nhập lại.", 401);
                }

                var raw = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                return Unwrap<T>(raw, (int)res.StatusCode);
            }
        }

        private HttpRequestMessage BuildRequest(HttpMethod method, string path, object? body, bool auth, bool businessScoped)
        {
            // Exactly one slash joins the two parts: a BaseUrl ending in "/" with path "orders",
            // or one with no trailing slash and path "/orders", both yield the base followed by
            // "/orders".
            var url = BaseUrl.TrimEnd('/') + (path.StartsWith('/') ? path : "/" + path);
            var req = new HttpRequestMessage(method, url);

            // An empty token or business id leaves the header out rather than sending it blank.
            if (auth && !string.IsNullOrEmpty(AccessToken))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);

            if (businessScoped && !string.IsNullOrEmpty(BusinessId))
                req.Headers.TryAddWithoutValidation("X-Business-ID", BusinessId);

            // The key is unique per built request: the current Unix milliseconds plus a GUID
            // written as 32 hex digits.
            if (method != HttpMethod.Get)
                req.Headers.TryAddWithoutValidation("Idempotency-Key", $"desktop-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{Guid.NewGuid():N}");

            if (body != null)
            {
                // The shared options drop null properties; a null body sends no content at all.
                var json = JsonSerializer.Serialize(body, Json);
                req.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            }
            return req;
        }

        private static T? Unwrap<T>(string raw, int status)
        {
            // For an empty body, error statuses become HTTP_<status> (for example HTTP_500), and a
            // success status such as 204 returns default(T).
            if (string.IsNullOrWhiteSpace(raw))
            {
                if (status >= 400) throw new ApiException("HTTP_" + status, $"Máy chủ trả về lỗi {status}.", status);
                return default;
            }

            ApiEnvelope<T>? env;
            try
            {
                env = JsonSerializer.Deserialize<ApiEnvelope<T>>(raw, Json);
            }
            catch (JsonException)
            {
                // Server might return raw data (e.g. export returns text)
                if (typeof(T) == typeof(string)) return (T?)(object)raw;
                // When the body is not JSON and T is not string, it is reported as BAD_RESPONSE
                // with the real HTTP status kept.
                throw new ApiException("BAD_RESPONSE", "Máy chủ trả về dữ liệu không hợp lệ.", status);
            }

            // A JSON literal null deserializes to a null envelope.
            if (env is null) throw new ApiException("BAD_RESPONSE", "Máy chủ trả về dữ liệu rỗng.", status);

            // An error object fails the call even when success is true. HTTP_<status> is used only
            // when error is absent; a string-form error has an empty code, so Friendly returns the
            // server's text, while INSUFFICIENT_STOCK gets the fixed stock message.
            if (!env.Success || env.Error is not null)
            {
                var code = env.Error?.Code ?? "HTTP_" + status;
                var msg = ApiErrorCodes.Friendly(code, env.Error?.Message ?? "");
                throw new ApiException(code, msg, status);
            }

            if (status >= 400) // success flagged but HTTP error (shouldn't happen)
                throw new ApiException("HTTP_" + status, $"Máy chủ trả về lỗi {status}.", status);

            // Data can still be null when the envelope has no data field.
            return env.Data;
        }

        /// <summary>
        /// Single-flight refresh: if a refresh is already in progress, concurrent callers
        /// await the same outcome instead of each firing a parallel POST /refresh.
        /// </summary>
        private async Task<bool> TryRefreshAsync(CancellationToken ct)
        {
            // With no refresh token there is nothing to exchange, so the 401 stands.
            // DoRefreshAsync empties the token on failure, so later 401s return here at once.
            if (string.IsNullOrEmpty(RefreshToken)) return false;

            await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
            Task<bool> task;
            try
            {
                // The first caller starts the refresh; callers that arrive while it runs get the
                // same task, so only one POST goes out. It is shared, so no one caller's token
                // cancels it.
                _inflightRefresh ??= DoRefreshAsync(CancellationToken.None);
                task = _inflightRefresh;
            }
            finally { _refreshLock.Release(); }

            // Awaited outside the lock so other callers can join meanwhile; afterwards the slot is
            // cleared, unless a newer refresh already holds it, so a later 401 starts a new refresh.
            bool ok = await task.ConfigureAwait(false);
            await _refreshLock.WaitAsync().ConfigureAwait(false);
            try { if (_inflightRefresh == task) _inflightRefresh = null; }
            finally { _refreshLock.Release(); }
            return ok;
        }

        private async Task<bool> DoRefreshAsync(CancellationToken ct)
        {
            try
            {
                var refreshUrl = BaseUrl.TrimEnd('/') + "/api/v1/auth/refresh";
                // Sent through the shared client with no Authorization header; the refresh token
                // travels in the JSON body.
                using var res = await _http.PostAsJsonAsync(refreshUrl, new { refresh_token = RefreshToken }, Json, ct).ConfigureAwait(false);
                var refreshRaw = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var env = JsonSerializer.Deserialize<ApiEnvelope<AuthResponse>>(refreshRaw, Json);
                // Success needs success true and a non-empty access token; anything else falls
                // through to the failure path.
                if (env != null && env.Success && env.Data?.Tokens is { AccessToken.Length: > 0 })
                {
                    AccessToken = env.Data.Tokens.AccessToken;
                    RefreshToken = env.Data.Tokens.RefreshToken;
                    // Both tokens are stored before listeners are told, so a handler that saves
                    // them sees the same values the next request will use.
                    TokensRefreshed?.Invoke(env.Data.Tokens);
                    return true;
                }
            }
            catch { /* treat as failure */ }

            // Every failure, including exceptions swallowed by the catch, empties RefreshToken, so
            // later calls do not try it again.
            RefreshToken = "";
            return false;
        }

        /// <summary>
        /// After this, requests go without Authorization or X-Business-ID headers, and a 401 can no
        /// longer refresh.
        /// </summary>
        public void ClearSession()
        {
            AccessToken = "";
            RefreshToken = "";
            BusinessId = "";
        }

        public void Dispose()
        {
            // HttpClient was given the handler with default ownership, so this disposes the
            // handler too; the instance is unusable afterwards.
            _http.Dispose();
            _refreshLock.Dispose();
        }
    }
}
