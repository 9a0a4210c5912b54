using System;
using System.Collections.Generic;

namespace Lanratra.VPN.Models
{
    /// <summary>
    /// Reply of GET /dedicated-ip: the user's dedicated IP, if any, and what one would cost.
    /// </summary>
    public class DedicatedIpResponse
    {
        public DedicatedIpData Data { get; set; }
    }

    public class DedicatedIpData
    {
        public DedicatedIpOffer Offer { get; set; }

        // Null when the account has no dedicated IP.
        public DedicatedIpInfo DedicatedIP { get; set; }
    }

    /// <summary>
    /// The account's own IP. /auth/me sends the same shape as a summary inside the VPN
    /// credentials.
    /// </summary>
    public class DedicatedIpInfo
    {
        public bool Enabled { get; set; }
        public string IpAddress { get; set; }
        public string Country { get; set; }
        public string CountryName { get; set; }
        public bool AutoRenew { get; set; }
        public DateTime? ExpiryDate { get; set; }

        // One server per protocol that can reach the IP.
        public List<DedicatedIpHost> Hosts { get; set; }
    }

    public class DedicatedIpHost
    {
        /// <summary>
        /// Matched without case against the SDK protocol's slug or name, e.g. "WIREGUARD".
        /// </summary>
        public string Protocol { get; set; }
        public string Host { get; set; }
    }

    /// <summary>
    /// What buying a dedicated IP costs, and whether this user may. Reason is
    /// "PAID_PLAN_REQUIRED" when a paid plan is missing.
    /// </summary>
    public class DedicatedIpOffer
    {
        public bool CanBuy { get; set; }
        public string Reason { get; set; }

        // "eur", "usd" or another currency code.
        public string Currency { get; set; }

        // "monthly" or another period.
        public string BillingPeriod { get; set; }
        public decimal Price { get; set; }
    }
}
