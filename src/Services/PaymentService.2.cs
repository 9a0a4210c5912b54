/*
 * Talks to the backend payment endpoints over the shared ApiClient.Http client, using
 * Newtonsoft.Json for request and response bodies. CreatePaymentSessionAsync and
 * GeneratePaymentLinkAsync post a plan id and billing cycle after asking the AuthService to set
 * the authorization header on that client. GetPaymentSessionStatusAsync reads a public session URL
 * without doing so. The two session methods report failure inside their returned response objects,
 * whereas the link method throws. The remaining classes are the JSON shapes of the generate-link
 * reply.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lanratra.VPN.Services
{
    public class PaymentService
    {
        private readonly HttpClient _httpClient;
        private readonly AuthService _authService;
        private const string TAG = "[PaymentService]";

        private string BASE_URL => ApiConfig.ApiBaseUrl;

        /// <summary>
        /// This constructor creates its own AuthService, while the other takes one from the caller.
        /// Either way Dispose disposes it, so an AuthService passed in is disposed along with this
        /// service.
        /// </summary>
        public PaymentService()
        {
            _httpClient = ApiClient.Http;
            _authService = new AuthService();
        }

        public PaymentService(AuthService authService)
        {
            _httpClient = ApiClient.Http;
            _authService = authService;
        }

        /// <summary>
        /// Create a new payment session for authenticated user
        /// </summary>
        public async Task<PaymentSessionResponse> CreatePaymentSessionAsync(string planId, string billingCycle = "monthly")
        {
            try
            {
                // Must run before PostAsync so the shared client carries the user's credentials
                // for this request.
                _authService.SetAuthorizationHeader(_httpClient);

                var requestData = new
                {
                    planId = planId,
                    billingCycle = billingCycle
                };

                var json = JsonConvert.SerializeObject(requestData);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{BASE_URL}/payment/create-session", content);
                var responseContent = await response.Content.ReadAsStringAsync();

                // A non-success status never throws. Instead the status name and raw body become
                // the Message, for example "HTTP Unauthorized: {...}", with Success false and Data
                // null.
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<PaymentSessionResponse>(responseContent);
                }
                else
                {
                    return new PaymentSessionResponse
                    {
                        Success = false,
                        Message = $"HTTP {response.StatusCode}: {responseContent}"
                    };
                }
            }
            catch (Exception ex)
            {
                
                // Network or JSON errors also come back as a failed response carrying only the
                // exception message.
                return new PaymentSessionResponse
                {
                    Success = false,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Get payment session status (public endpoint - no auth required)
        /// </summary>
        public async Task<PaymentSessionStatusResponse> GetPaymentSessionStatusAsync(string sessionId)
        {
            try
            {
                // No authorization header is set here, matching the public session route. The
                // session id is placed into the path as given.
                var response = await _httpClient.GetAsync($"{BASE_URL}/payment/public/session/{sessionId}");
                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<PaymentSessionStatusResponse>(responseContent);
                }
                else
                {
                    return new PaymentSessionStatusResponse
                    {
                        Success = false,
                        Message = $"HTTP {response.StatusCode}: {responseContent}"
                    };
                }
            }
            catch (Exception ex)
            {
                
                return new PaymentSessionStatusResponse
                {
                    Success = false,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Generate a payment link
        /// </summary>
        public async Task<PaymentLinkResponse> GeneratePaymentLinkAsync(string planId, string billingCycle = "monthly")
        {
            try
            {
                _authService.SetAuthorizationHeader(_httpClient);

                var requestData = new
                {
                    planId = planId,
                    billingCycle = billingCycle
                };

                var json = JsonConvert.SerializeObject(requestData);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{BASE_URL}/payment/generate-link", content);

                if (response.IsSuccessStatusCode)
                {
                    var responseString = await response.Content.ReadAsStringAsync();
                    var paymentResponse = JsonConvert.DeserializeObject<PaymentLinkResponse>(responseString);

                    // A 2xx reply is accepted only when it also reports success and includes data;
                    // anything else falls through to the throw below.
                    if (paymentResponse?.Success == true && paymentResponse.Data != null)
                    {
                        return paymentResponse;
                    }
                }

                var errorContent = await response.Content.ReadAsStringAsync();
                
                throw new Exception($"Failed to generate payment link: {response.StatusCode}");
            }
            catch (Exception ex)
            {
                
                // Every exception, including the one thrown just above, is replaced by a plain
                // Exception with this prefix. Callers therefore get a message but not the original
                // exception type.
                throw new Exception($"Failed to generate payment link: {ex.Message}");
            }
        }

        /// <summary>
        /// Validate payment link
        /// </summary>
        public bool IsPaymentLinkValid(string paymentUrl)
        {
            try
            {
                if (string.IsNullOrEmpty(paymentUrl))
                    return false;

                // Only absolute, well-formed URIs pass, so a relative value such as "/pay" returns
                // false.
                return Uri.IsWellFormedUriString(paymentUrl, UriKind.Absolute);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _authService?.Dispose();
        }
    }

    /// <summary>
    /// Response model for payment link generation
    /// </summary>
    public class PaymentLinkResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("data")]
        public PaymentLinkData Data { get; set; }
    }

    /// <summary>
    /// Payload of a successful generate-link reply; GeneratePaymentLinkAsync only returns when this
    /// is present.
    /// </summary>
    public class PaymentLinkData
    {
        [JsonProperty("paymentUrl")]
        public string PaymentUrl { get; set; }

        [JsonProperty("expiresIn")]
        public int ExpiresIn { get; set; }

        [JsonProperty("plan")]
        public PaymentPlan Plan { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }
    }

    /// <summary>
    /// Plan summary echoed in the link reply, keyed by "id" in the JSON.
    /// </summary>
    public class PaymentPlan
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("billingCycle")]
        public string BillingCycle { get; set; }

        [JsonProperty("duration")]
        public int Duration { get; set; }

        [JsonProperty("features")]
        public List<string> Features { get; set; }
    }
}
