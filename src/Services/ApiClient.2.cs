/*
 * Provides the app's single shared HttpClient and the handler that attaches and renews bearer
 * tokens. Requests built by CreateRequest pass through AuthRefreshHandler. It decides from host
 * and path whether a call needs a token, refreshes ahead of expiry, retries a failed GET once, and
 * on a 401 refreshes or swaps the token and resends a copy. TokenRefresher serializes refreshes
 * behind one semaphore on its own plain client, so concurrent 401s share one refresh call. Token
 * state in AuthTokenManager is reread at each step, since other requests may change it mid-flight.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lanratra.VPN.Services
{
    public static class ApiClient
    {
        private const string TAG = "[ApiClient]";

        /// <summary>
        /// Created on first use. ExecutionAndPublication makes Create run once even when several
        /// threads touch Http at the same time.
        /// </summary>
        private static readonly Lazy<HttpClient> _http = new Lazy<HttpClient>(Create, LazyThreadSafetyMode.ExecutionAndPublication);

        public static HttpClient Http => _http.Value;

        /// <summary>
        /// Touches Http so the client, and the process-wide TLS settings Create applies, are set up
        /// before the first request rather than during it.
        /// </summary>
        public static void Initialize()
        {
            _ = Http;
        }

        private static HttpClient Create()
        {
            ConfigureTls();

            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                UseCookies = false
            };

            // AuthRefreshHandler sits between the client and the socket handler, so every request
            // through Http gets its token logic. Disposing the client also disposes both handlers.
            var client = new HttpClient(new AuthRefreshHandler(handler), disposeHandler: true)
            {
                Timeout = ApiConfig.Timeouts.Read
            };

            ApplyDefaultHeaders(client.DefaultRequestHeaders);
            return client;
        }

        /// <summary>
        /// Shared with TokenRefresher's own client, so refresh calls carry the same User-Agent,
        /// device ID and Accept header as normal calls.
        /// </summary>
        internal static void ApplyDefaultHeaders(System.Net.Http.Headers.HttpRequestHeaders headers)
        {
            headers.TryAddWithoutValidation("User-Agent", DeviceInfo.UserAgent);
            headers.TryAddWithoutValidation("X-Device-ID", DeviceInfo.DeviceId);
            headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Sets process-wide ServicePointManager options. Asking for TLS 1.3 throws
        /// NotSupportedException where the runtime lacks it, so the catch falls back to TLS 1.2
        /// alone. The connection limit is raised to 16 when lower, and never lowered.
        /// </summary>
        private static void ConfigureTls()
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
            }
            catch (NotSupportedException)
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            }
            System.Net.ServicePointManager.CheckCertificateRevocationList = true;
            if (System.Net.ServicePointManager.DefaultConnectionLimit < 16)
                System.Net.ServicePointManager.DefaultConnectionLimit = 16;
        }

        /// <summary>
        /// Decides which paths skip the bearer token. Matching is a case-insensitive substring test
        /// anywhere in the path, so "/api/v1/Auth/Login" counts as public. A null URI is treated as
        /// public.
        /// </summary>
        public static bool IsPublicEndpoint(Uri uri)
        {
            if (uri == null) return true;
            var path = uri.AbsolutePath.ToLowerInvariant();

            return path.Contains("/auth/login")
                || path.Contains("/auth/register")
                || path.Contains("/auth/forgot-password")
                || path.Contains("/auth/reset-password")
                || path.Contains("/auth/send-otp")
                || path.Contains("/auth/resend-otp")
                || path.Contains("/auth/verify-otp")
                || path.Contains("/auth/verify-phone-otp")
                || path.Contains("/auth/refresh-token")
                || path.Contains("/payment/public/");
        }

        /// <summary>
        /// Serializes any object with JsonConvert as a UTF-8 JSON body. With no body, the request
        /// has no Content at all.
        /// </summary>
        public static HttpRequestMessage CreateRequest(HttpMethod method, string url, object jsonBody = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (jsonBody != null)
            {
                request.Content = new StringContent(
                    JsonConvert.SerializeObject(jsonBody),
                    Encoding.UTF8,
                    "application/json"
                );
            }
            return request;
        }

        /// <summary>
        /// The response is returned undisposed and belongs to the caller, who should dispose it, as
        /// AccountDeletionService does with using.
        /// </summary>
        public static Task<HttpResponseMessage> SendAsync(
            HttpMethod method,
            string url,
            object jsonBody = null,
            CancellationToken cancellationToken = default)
        {
            return Http.SendAsync(CreateRequest(method, url, jsonBody), cancellationToken);
        }

        public static Task<HttpResponseMessage> GetAsync(string url) =>
            SendAsync(HttpMethod.Get, url);

        public static Task<HttpResponseMessage> PostJsonAsync(string url, object jsonBody) =>
            SendAsync(HttpMethod.Post, url, jsonBody);

        public static Task<HttpResponseMessage> DeleteAsync(string url) =>
            SendAsync(HttpMethod.Delete, url);
    }

    internal sealed class AuthRefreshHandler : DelegatingHandler
    {
        private const string TAG = "[AuthRefreshHandler]";

        public AuthRefreshHandler(HttpMessageHandler inner) : base(inner) { }

        /// <summary>
        /// Each request is classified, given or stripped of a token, and sent, with a GET retried
        /// once on a transport error. A 401 on an authenticated call is then handled by refreshing
        /// or taking a newer token and resending once. Session expiry is raised in two cases: the
        /// resend also fails, or no retry was possible and no refresh token remains.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            bool isApiHost = IsApiHost(request.RequestUri);
            bool isPublic = ApiClient.IsPublicEndpoint(request.RequestUri);
            // Only requests to the API host on non-public paths get tokens and 401 handling;
            // requests to other hosts pass through untouched.
            bool authenticated = isApiHost && !isPublic;

            if (authenticated)
            {
                // Refreshes before sending when the token is close to expiry. The current token is
                // passed so RefreshAsync treats it as the one to replace.
                if (AuthTokenManager.IsTokenExpiringSoon && !string.IsNullOrEmpty(AuthTokenManager.RefreshToken))
                    await TokenRefresher.RefreshAsync(AuthTokenManager.CurrentToken).ConfigureAwait(false);

                ApplyCurrentToken(request);
                // Buffering the body lets CloneAsync read it again after the first send when a
                // retry is needed.
                if (request.Content != null)
                    await request.Content.LoadIntoBufferAsync().ConfigureAwait(false);
            }
            else if (isPublic)
            {
                // Public endpoints such as login and token refresh go out without a bearer token,
                // even if one was set on the request.
                request.Headers.Authorization = null;
            }

            HttpResponseMessage response;
            try
            {
                response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException) when (request.Method == HttpMethod.Get && !cancellationToken.IsCancellationRequested)
            {
                // A GET that fails at the transport level is retried once after 750 ms, unless the
                // caller cancelled; for other methods the error propagates. The copy gets the
                // current token, which may have changed during the wait.
                await Task.Delay(750, cancellationToken).ConfigureAwait(false);
                var retry = await CloneAsync(request).ConfigureAwait(false);
                if (authenticated)
                    ApplyCurrentToken(retry);
                response = await base.SendAsync(retry, cancellationToken).ConfigureAwait(false);
            }

            if (!authenticated || response.StatusCode != System.Net.HttpStatusCode.Unauthorized)
                return response;

            // With no bearer token sent there is nothing to refresh or replace, so the 401 is
            // returned as is.
            var attemptedToken = request.Headers.Authorization?.Parameter;
            if (string.IsNullOrEmpty(attemptedToken))
                return response;

            bool canRetry = false;

            // With a refresh token, RefreshAsync decides, and it also returns true when another
            // request already replaced the attempted token. Without a refresh token, a retry is
            // still made if another caller has stored a token different from the one sent.
            if (!string.IsNullOrEmpty(AuthTokenManager.RefreshToken))
            {
                canRetry = await TokenRefresher.RefreshAsync(attemptedToken).ConfigureAwait(false);
            }
            else if (!string.IsNullOrEmpty(AuthTokenManager.CurrentToken)
                     && AuthTokenManager.CurrentToken != attemptedToken)
            {
                canRetry = true;
            }

            if (canRetry)
            {
                var retry = await CloneAsync(request).ConfigureAwait(false);
                ApplyCurrentToken(retry);
                // The first 401 response is disposed before resending, since only the retry's
                // response is returned.
                response.Dispose();
                response = await base.SendAsync(retry, cancellationToken).ConfigureAwait(false);

                // A second 401 falls through to session expiry below.
                if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized)
                    return response;
            }

            // The refresh failed but a refresh token is still stored, as when the refresh call
            // threw. The 401 is returned without ending the session.
            if (!canRetry && !string.IsNullOrEmpty(AuthTokenManager.RefreshToken))
            {
                return response;
            }

            // Reached when the resend also got 401, or when no retry was possible and no refresh
            // token remains. The request path is passed to SessionGuard.
            SessionGuard.TriggerSessionExpired(request.RequestUri.AbsolutePath);
            return response;
        }

        /// <summary>
        /// Compares only host names, case-insensitively, against ApiConfig.BaseUrl. If that URL
        /// cannot be parsed, the request is treated as an API call.
        /// </summary>
        private static bool IsApiHost(Uri uri)
        {
            if (uri == null) return false;
            try
            {
                var apiBase = new Uri(ApiConfig.BaseUrl);
                return string.Equals(uri.Host, apiBase.Host, StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }
        }

        /// <summary>
        /// Leaves the request untouched when no token is stored or it already carries the same
        /// bearer token; otherwise it sets or replaces the Authorization header.
        /// </summary>
        private static void ApplyCurrentToken(HttpRequestMessage request)
        {
            var token = AuthTokenManager.CurrentToken;
            if (string.IsNullOrEmpty(token)) return;

            var current = request.Headers.Authorization;
            if (current != null
                && current.Scheme == "Bearer"
                && current.Parameter == token)
            {
                return;
            }
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// Builds a new message with the same method, URI, version, headers, properties and body
        /// bytes, so a request can be sent again without reusing the message already sent. Content
        /// headers such as Content-Type are copied onto the new byte content.
        /// </summary>
        private static async Task<HttpRequestMessage> CloneAsync(HttpRequestMessage request)
        {
            var clone = new HttpRequestMessage(request.Method, request.RequestUri)
            {
                Version = request.Version
            };

            foreach (var header in request.Headers)
                clone.Headers.TryAddWithoutValidation(header.Key, header.Value);

            foreach (var property in request.Properties)
                clone.Properties[property.Key] = property.Value;

            if (request.Content != null)
            {
                var bytes = await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                var content = new System.Net.Http.ByteArrayContent(bytes);
                foreach (var header in request.Content.Headers)
                    content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                clone.Content = content;
            }

            return clone;
        }
    }

    /// <summary>
    /// Serializes token refreshes: _gate lets one refresh run at a time, and each later caller
    /// rechecks the stored token before calling the server.
    /// </summary>
    internal static class TokenRefresher
    {
        private const string TAG = "[TokenRefresher]";

        private static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// A separate client without AuthRefreshHandler, so the refresh call itself gets no token
        /// attachment, retries or 401 handling.
        /// </summary>
        private static readonly Lazy<HttpClient> _raw = new Lazy<HttpClient>(() =>
        {
            var client = new HttpClient { Timeout = ApiConfig.Timeouts.Read };
            ApiClient.ApplyDefaultHeaders(client.DefaultRequestHeaders);
            return client;
        });

        /// <summary>
        /// Returns true when a usable token is stored afterwards; tokenAtRequestTime is the token
        /// the caller used. Example: two requests fail with token A, and the first refreshes it to
        /// B. The second then sees B, which differs from A and is not expiring, and returns true
        /// without a second refresh call.
        /// </summary>
        public static async Task<bool> RefreshAsync(string tokenAtRequestTime)
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var current = AuthTokenManager.CurrentToken;
                if (!string.IsNullOrEmpty(current)
                    && current != tokenAtRequestTime
                    && !AuthTokenManager.IsTokenExpiringSoon)
                {
                    return true;
                }

                var refreshToken = AuthTokenManager.RefreshToken;
                if (string.IsNullOrEmpty(refreshToken))
                    return false;

                var body = new StringContent(
                    JsonConvert.SerializeObject(new { refreshToken }),
                    Encoding.UTF8,
                    "application/json");

                using (var response = await _raw.Value.PostAsync(
                    ApiConfig.ApiBaseUrl + "/auth/refresh-token", body).ConfigureAwait(false))
                {
                    var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (response.IsSuccessStatusCode)
                    {
                        var refresh = JsonConvert.DeserializeObject<RefreshResponse>(raw);
                        // accessToken is preferred, with token as the fallback name for the same
                        // value.
                        var newToken = refresh?.AccessToken ?? refresh?.Token;

                        if (refresh != null && refresh.Success && !string.IsNullOrEmpty(newToken))
                        {
                            // If the response omits a new refresh token, the old one is kept.
                            AuthTokenManager.SaveTokens(
                                accessToken: newToken,
                                refreshToken: refresh.RefreshToken ?? refreshToken,
                                expiresIn: refresh.ExpiresIn);
                            return true;
                        }
                    }
                    // A 401 or 403 from the refresh endpoint invalidates the stored refresh token.
                    // Other failures leave it in place, including a success status with an
                    // unusable body.
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                        || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        AuthTokenManager.InvalidateRefreshToken();
                    }
                    return false;
                }
            }
            catch (Exception)
            {
                // Any exception, such as a timeout or bad JSON, counts as a failed refresh and
                // does not invalidate the refresh token.
                return false;
            }
            finally
            {
                // Released on every path, including the early returns, so one refresh cannot block
                // later callers.
                _gate.Release();
            }
        }

        private sealed class RefreshResponse
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("accessToken")] public string AccessToken { get; set; }
            [JsonProperty("token")] public string Token { get; set; }
            [JsonProperty("refreshToken")] public string RefreshToken { get; set; }
            [JsonProperty("expiresIn")] public string ExpiresIn { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
        }
    }
}
