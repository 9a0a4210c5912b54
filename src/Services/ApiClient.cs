/*
 * Holds the single HttpClient the app shares for API calls, plus thin helpers that build JSON
 * requests and send them through it. The client is created lazily on first use, after process-wide
 * TLS and connection settings are applied, and the platform handler is wrapped in
 * AuthRefreshHandler. Every request carries the default headers set here, and IsPublicEndpoint
 * classifies URLs by their path.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Lanratra.VPN.Services
{
    public static class ApiClient
    {
        private const string TAG = "[ApiClient]";

        /// <summary>
        /// ExecutionAndPublication runs Create at most once even when threads race on first access,
        /// so ConfigureTls and the handler chain are set up a single time.
        /// </summary>
        private static readonly Lazy<HttpClient> _http =
            new Lazy<HttpClient>(Create, LazyThreadSafetyMode.ExecutionAndPublication);

        public static HttpClient Http
        {
            get { return _http.Value; }
        }

        /// <summary>
        /// Touching Http forces the client to be created now instead of on the first request.
        /// </summary>
        public static void Initialize()
        {
            var _ = Http;
        }

        private static HttpClient Create()
        {
            ConfigureTls();

            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                UseCookies = false
            };

            // With disposeHandler true, disposing the client also disposes the handler chain.
            var client = new HttpClient(new AuthRefreshHandler(handler), disposeHandler: true);
            // HttpClient.Timeout covers the whole request, including reading the response body.
            client.Timeout = ApiConfig.Timeouts.Read;
            ApplyDefaultHeaders(client.DefaultRequestHeaders);
            return client;
        }

        internal static void ApplyDefaultHeaders(HttpRequestHeaders headers)
        {
            headers.TryAddWithoutValidation("User-Agent", DeviceInfo.UserAgent);
            headers.TryAddWithoutValidation("X-Device-ID", DeviceInfo.DeviceId);
            headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        private static void ConfigureTls()
        {
            try
            {
                // Asking for TLS 1.3 throws NotSupportedException on runtimes that lack it; in
                // that case only TLS 1.2 is enabled.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }

            ServicePointManager.CheckCertificateRevocationList = true;
            // Raises the per-host connection limit to at least 16 and never lowers a higher value.
            if (ServicePointManager.DefaultConnectionLimit < 16)
                ServicePointManager.DefaultConnectionLimit = 16;
        }

        /// <summary>
        /// Null counts as public. Matching is by substring of the lower-cased path, so
        /// /v1/Auth/Login matches, as would any path that contains one of these segments.
        /// </summary>
        public static bool IsPublicEndpoint(Uri uri)
        {
            if (uri == null) return true;
            string path = uri.AbsolutePath.ToLowerInvariant();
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

        public static HttpRequestMessage CreateRequest(HttpMethod method, string url, object jsonBody = null)
        {
            var request = new HttpRequestMessage(method, url);
            // A null body leaves the request without content, which GetAsync and DeleteAsync rely
            // on.
            if (jsonBody != null)
            {
                string json = JsonConvert.SerializeObject(jsonBody);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            return request;
        }

        public static Task<HttpResponseMessage> SendAsync(
            HttpMethod method,
            string url,
            object jsonBody = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            HttpRequestMessage request = CreateRequest(method, url, jsonBody);
            return Http.SendAsync(request, cancellationToken);
        }

        public static Task<HttpResponseMessage> GetAsync(string url)
        {
            return SendAsync(HttpMethod.Get, url);
        }

        public static Task<HttpResponseMessage> PostJsonAsync(string url, object jsonBody)
        {
            return SendAsync(HttpMethod.Post, url, jsonBody);
        }

        public static Task<HttpResponseMessage> DeleteAsync(string url)
        {
            return SendAsync(HttpMethod.Delete, url);
        }
    }
}
