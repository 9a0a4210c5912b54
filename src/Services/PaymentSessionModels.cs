/*
 * Defines the JSON shapes the payment service reads from the create-session and session-status
 * endpoints, plus a small result type for reporting how a payment attempt ended. Each property
 * maps to a camelCase JSON field through its JsonProperty attribute. PaymentResult offers four
 * static factories, each setting Type and Message, and only Success can attach session data.
 */
using Newtonsoft.Json;
using System;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// Response model for create payment session endpoint
    /// </summary>
    public class PaymentSessionResponse
    {
        /// <summary>
        /// PaymentService also builds this locally with Success false and a Message for HTTP errors
        /// and exceptions; in those cases Data stays null.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("data")]
        public PaymentSessionData Data { get; set; }
    }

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

        /// <summary>
        /// Trial and TrialDays stay false and 0 when the server omits them.
        /// </summary>
        [JsonProperty("trial")]
        public bool Trial { get; set; }

        [JsonProperty("trialDays")]
        public int TrialDays { get; set; }
    }

    /// <summary>
    /// Response model for get payment session status endpoint
    /// </summary>
    public class PaymentSessionStatusResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("data")]
        public PaymentSessionStatusData Data { get; set; }
    }

    public class PaymentSessionStatusData
    {
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        /// <summary>
        /// Kept as the raw string from the server; no values are checked here.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Parsed by Json.NET into a DateTime; a missing field leaves the default
        /// DateTime.MinValue.
        /// </summary>
        [JsonProperty("expiresAt")]
        public DateTime ExpiresAt { get; set; }

        [JsonProperty("user")]
        public UserData User { get; set; }

        [JsonProperty("plan")]
        public PlanData Plan { get; set; }

        [JsonProperty("trial")]
        public bool Trial { get; set; }

        [JsonProperty("trialDays")]
        public int TrialDays { get; set; }
    }

    /// <summary>
    /// Shared by both session responses. Unlike Plan in the plan service, its id comes from the
    /// "id" field.
    /// </summary>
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

    /// <summary>
    /// Payment result
    /// </summary>
    public class PaymentResult
    {
        public PaymentResultType Type { get; set; }
        public string Message { get; set; }
        public PaymentSessionStatusData SessionData { get; set; }

        /// <summary>
        /// sessionData is optional. The Failed, Cancelled and Timeout factories leave SessionData
        /// null.
        /// </summary>
        public static PaymentResult Success(string message, PaymentSessionStatusData sessionData = null)
        {
            return new PaymentResult
            {
                Type = PaymentResultType.Success,
                Message = message,
                SessionData = sessionData
            };
        }

        public static PaymentResult Failed(string message)
        {
            return new PaymentResult
            {
                Type = PaymentResultType.Failed,
                Message = message
            };
        }

        public static PaymentResult Cancelled(string message)
        {
            return new PaymentResult
            {
                Type = PaymentResultType.Cancelled,
                Message = message
            };
        }

        public static PaymentResult Timeout(string message)
        {
            return new PaymentResult
            {
                Type = PaymentResultType.Timeout,
                Message = message
            };
        }
    }
}
