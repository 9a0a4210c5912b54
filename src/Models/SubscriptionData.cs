using Newtonsoft.Json;
using System;

namespace Lanratra.VPN.Models
{
    // Response Models
    public class SubscriptionResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("data")]
        public SubscriptionWrapper Data { get; set; }
    }

    public class SubscriptionWrapper
    {
        [JsonProperty("subscription")]
        public SubscriptionData Subscription { get; set; }
    }

    /// <summary>
    /// DateTime fields take their Kind from the JSON. With Newtonsoft's defaults, "Z" gives Utc, an
    /// offset gives Local and no zone gives Unspecified. GetDaysUntilExpiry depends on this.
    /// </summary>
    public class SubscriptionData
    {
        [JsonProperty("dedicatedIP")]
        public DedicatedIP DedicatedIP { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("userId")]
        public string UserId { get; set; }

        /// <summary>
        /// Plan identifier e.g. "1month" (case-insensitive matching is used downstream).
        /// </summary>
        [JsonProperty("plan")]
        public string Plan { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("startDate")]
        public DateTime StartDate { get; set; }

        [JsonProperty("expiryDate")]
        public DateTime ExpiryDate { get; set; }

        [JsonProperty("autoRenew")]
        public bool AutoRenew { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("paymentId")]
        public string PaymentId { get; set; }

        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("updatedAt")]
        public DateTime UpdatedAt { get; set; }

        // Plan details, when the backend includes them
        [JsonProperty("planDetails")]
        public PlanDetails PlanDetails { get; set; }

        /// <summary>
        /// A missing "isTrial" deserialises as false, which makes the subscription count as paid.
        /// </summary>
        [JsonProperty("isTrial")]
        public bool IsTrial { get; set; }

        /// <summary>
        /// True when a reseller bills this account, so plan changes go through the reseller and
        /// the purchase stops before checkout.
        /// </summary>
        [JsonProperty("resellerBound")]
        public bool ResellerBound { get; set; }

        // The reseller's contact details, shown in place of the checkout.
        [JsonProperty("resellerContactText")]
        public string ResellerContactText { get; set; }
    }

    public class DedicatedIP
    {
        [JsonProperty("ip")]
        public string Ip { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }
    }
}
