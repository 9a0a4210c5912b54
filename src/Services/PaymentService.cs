/*
 * Talks to the payment backend over the shared HTTP client. It creates a payment session for a
 * plan and billing cycle, reads a session's status by id, and can request a standalone payment
 * link. Session creation and status lookups do not throw: an HTTP error or an exception comes back
 * as a response object with Success false and a readable Message, and PaymentHandler branches on
 * that. Link generation throws on any failure instead. The classes below are the JSON shapes these
 * calls deserialize, plus PaymentResult, which the polling loop returns to say how a session
 * ended.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Lanratra.VPN.Models;

namespace Lanratra.VPN.Services
{
    public class PaymentService
    {
        private readonly HttpClient _httpClient;
        private readonly AuthService _authService;
        private const string TAG = "[PaymentService]";

        /// <summary>
        /// Read on each request rather than stored, so a change to ApiConfig.ApiBaseUrl takes
        /// effect on the next call.
        /// </summary>
        private string BASE_URL => ApiConfig.ApiBaseUrl;

        // The single boot-time HttpClient, cached to skip the per-call chain lookup.
        public PaymentService()
        {
            _httpClient = ApiClient.Http;
            _authService = new AuthService();
        }

        // Dependency injection method
        public PaymentService(AuthService authService)
        {
            _httpClient = ApiClient.Http;
            _authService = authService;
        }

        /// <summary>
        /// A 2xx response is returned as the backend sent it. On an error status the body is parsed
        /// as the same shape, and a non-blank message there returns Success false with that
        /// Message, Code and Data; otherwise a synthetic HTTP line is returned. Callers must check
        /// Success before using Data.
        /// </summary>
        public async Task<PaymentSessionResponse> CreatePaymentSessionAsync(string planId, string billingCycle = "monthly")
        {
            try
            {
                // The authorization header is applied to the client before posting, so the session
                // is created for the logged-in account.
                _authService.SetAuthorizationHeader(_httpClient);

                // The anonymous object's property names become the JSON keys planId and
                // billingCycle, so renaming these parameters changes what is sent.
                var json = JsonConvert.SerializeObject(new { planId, billingCycle });
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{BASE_URL}/payment/create-session", content);
                var responseJson = await response.Content.ReadAsStringAsync();

                // A 2xx body is deserialized with no further checks, so a body that says success
                // false still reaches the caller unchanged.
                if (response.IsSuccessStatusCode)
                    return JsonConvert.DeserializeObject<PaymentSessionResponse>(responseJson);

                // Surface the API's own business message (e.g. the free-trial cooldown / re-trial terms)
                // instead of the useless generic HTTP line, so the app can show it in a dialog.
                PaymentSessionResponse err = null;
                // A parse failure is swallowed and leaves err null, so a non-JSON error page falls
                // through to the generic HTTP message below.
                try { err = JsonConvert.DeserializeObject<PaymentSessionResponse>(responseJson); } catch { }
                // Only a non-blank message counts: an error body like {"code":"X"} with no message
                // is reported by the HTTP line instead, and its Code is not passed on.
                if (!string.IsNullOrWhiteSpace(err?.Message))
                    return new PaymentSessionResponse
                    {
                        Success = false,
                        Message = err.Message,
                        Code = err.Code, // preserve the machine-readable cause, not just the text
                        Data = err.Data  // keeps the billing details for the reseller prompt
                    };
                // Example: a 502 with the body Bad Gateway yields Message "HTTP BadGateway: Bad
                // Gateway", with Code and Data left null.
                return new PaymentSessionResponse { Success = false, Message = $"HTTP {response.StatusCode}: {responseJson}" };
            }
            catch (Exception ex)
            {
                // Network errors, and a 2xx body that fails to deserialize, both land here as
                // Success false carrying the exception text.
                return new PaymentSessionResponse { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Looks a session up by id under the public path and sets no authorization header here.
        /// Like session creation, it reports every failure as Success false. The polling loop
        /// counts those failures and stops after five in a row.
        /// </summary>
        public async Task<PaymentSessionStatusResponse> GetPaymentSessionStatusAsync(string sessionId)
        {
            try
            {
                var response = await _httpClient.GetAsync($"{BASE_URL}/payment/public/session/{sessionId}");
                var responseJson = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                    return JsonConvert.DeserializeObject<PaymentSessionStatusResponse>(responseJson);

                return new PaymentSessionStatusResponse { Success = false, Message = $"HTTP {response.StatusCode}: {responseJson}" };
            }
            catch (Exception ex)
            {
                return new PaymentSessionStatusResponse { Success = false, Message = ex.Message };
            }
        }
        /// <summary>
        /// Unlike the two methods above, this one throws on every failure: a non-2xx status, a body
        /// without success true, a null Data, or any exception. Each becomes an Exception whose
        /// message starts with Failed to generate payment link.
        /// </summary>
        public async Task<PaymentLinkResponse> GeneratePaymentLinkAsync(string planId, string billingCycle = "monthly")
        {
            try
            {
                _authService.SetAuthorizationHeader(_httpClient);

                var request = new { planId = planId, billingCycle = billingCycle };
                var json = JsonConvert.SerializeObject(request);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{BASE_URL}/payment/generate-link", content);

                if (response.IsSuccessStatusCode)
                {
                    var responseJson = await response.Content.ReadAsStringAsync();
                    var paymentResponse = JsonConvert.DeserializeObject<PaymentLinkResponse>(responseJson);

                    if (paymentResponse?.Success == true && paymentResponse.Data != null)
                        return paymentResponse;
                }

                var errorContent = await response.Content.ReadAsStringAsync();
                // This throw is caught by the catch below and wrapped again, so a 400 surfaces as
                // "Failed to generate payment link: Failed to generate payment link: BadRequest".
                throw new Exception($"Failed to generate payment link: {response.StatusCode}");
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to generate payment link: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks form only. Null or empty gives false, a relative value such as /pay gives false,
        /// and any well-formed absolute URI passes, whatever its scheme.
        /// </summary>
        public bool IsPaymentLinkValid(string paymentUrl)
        {
            try
            {
                // Basic validation - check if URL is not empty and has valid format
                if (string.IsNullOrEmpty(paymentUrl))
                    return false;

                return Uri.IsWellFormedUriString(paymentUrl, UriKind.Absolute);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Disposes the AuthService whether it was created here or passed in; the shared HttpClient
        /// is left alone.
        /// </summary>
        public void Dispose()
        {
            _authService?.Dispose();
        }
    }

    // Payment Link API Response Models
    public class PaymentLinkResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("data")]
        public PaymentLinkData Data { get; set; }
    }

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
    /// Plan shape returned with a payment link. Session responses use PlanData instead, which has
    /// no Features list.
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

    // Payment Session API Response Models
    public class PaymentSessionResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>Optional machine-readable code. "BILLED_ELSEWHERE" = the account runs elsewhere (a
        /// reseller, or a paid referral credit) and a plan change is locked for this period.</summary>
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("data")]
        public PaymentSessionData Data { get; set; }
    }

    /// <summary>
    /// Body of a created session. PaymentHandler opens PaymentUrl in the browser, polls by
    /// SessionId, and reads Trial, TrialDays and Plan for the consent prompt.
    /// </summary>
    public class PaymentSessionData
    {
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("paymentUrl")]
        public string PaymentUrl { get; set; }

        [JsonProperty("expiresIn")]
        public int ExpiresIn { get; set; }

        [JsonProperty("plan")]
        public PlanData Plan { get; set; }

        // Reseller free-trial flag: when true the session opens a free trial that needs the customer's consent.
        [JsonProperty("trial")]
        public bool Trial { get; set; }

        /// <summary>
        /// Zero when the field is absent from the JSON; PaymentHandler then uses three days in its
        /// wording.
        /// </summary>
        [JsonProperty("trialDays")]
        public int TrialDays { get; set; }

        /// <summary>
        /// Also filled on a BILLED_ELSEWHERE error, where Billing.IsReseller decides whether the
        /// reseller contact prompt is shown.
        /// </summary>
        [JsonProperty("billing")]
        public BillingInfo Billing { get; set; }
    }

    public class PaymentSessionStatusResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("data")]
        public PaymentSessionStatusData Data { get; set; }
    }

    /// <summary>
    /// Status of a polled session. Status is lower-cased and matched against pending, completed,
    /// expired and cancelled; any other value is handled like pending and polling continues.
    /// </summary>
    public class PaymentSessionStatusData
    {
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Non-nullable, so a missing expiresAt deserializes as DateTime.MinValue.
        /// </summary>
        [JsonProperty("expiresAt")]
        public DateTime ExpiresAt { get; set; }

        [JsonProperty("user")]
        public UserData User { get; set; }

        [JsonProperty("plan")]
        public PlanData Plan { get; set; }

        // Reseller free-trial flag (see PaymentSessionData.Trial), so the app can label the flow
        // without inferring it from the plan name.
        [JsonProperty("trial")]
        public bool Trial { get; set; }

        [JsonProperty("trialDays")]
        public int TrialDays { get; set; }
    }

    public class PlanData
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("billingCycle")]
        public string BillingCycle { get; set; }

        /// <summary>
        /// When above zero, PaymentHandler uses this instead of the requested duration for the
        /// trial's price period; for example, 12 reads as "per year".
        /// </summary>
        [JsonProperty("duration")]
        public int Duration { get; set; }
    }

    public class UserData
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    // Payment Result Model
    public class PaymentResult
    {
        public PaymentResultType Type { get; set; }
        public string Message { get; set; }
        public PaymentSessionStatusData SessionData { get; set; }

        /// <summary>
        /// Only Success carries session data; the other factories leave SessionData null.
        /// HandlePaymentResult reads it only in the Success branch.
        /// </summary>
        public static PaymentResult Success(string message, PaymentSessionStatusData sessionData = null)
        {
            return new PaymentResult { Type = PaymentResultType.Success, Message = message, SessionData = sessionData };
        }

        public static PaymentResult Failed(string message)
        {
            return new PaymentResult { Type = PaymentResultType.Failed, Message = message };
        }

        public static PaymentResult Cancelled(string message)
        {
            return new PaymentResult { Type = PaymentResultType.Cancelled, Message = message };
        }

        /// <summary>
        /// Kept separate from Failed because PaymentHandler keeps monitoring the subscription after
        /// a timeout, in case the payment went through late.
        /// </summary>
        public static PaymentResult Timeout(string message)
        {
            return new PaymentResult { Type = PaymentResultType.Timeout, Message = message };
        }
    }
}
