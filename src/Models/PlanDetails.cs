using System.Collections.Generic;

namespace Lanratra.VPN.Models
{
    /// <summary>
    /// One plan as the payment page and a subscription's "planDetails" describe it.
    /// </summary>
    public class PlanDetails
    {
        /// <summary>
        /// Plan identifier e.g. "1month".
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Length of the plan in days, e.g. 30 for a month and 720 or 730 for two years.
        /// </summary>
        public int Duration { get; set; }
        public decimal Price { get; set; }
        public List<string> Features { get; set; }
        public bool IsPopular { get; set; }
    }
}
