namespace Lanratra.VPN.Services
{
    /// <summary>
    /// Who bills the account, from a payment session's "billing" block. A reseller-billed account
    /// changes its plan through the reseller, not through checkout.
    /// </summary>
    public class BillingInfo
    {
        public bool IsReseller { get; set; }
        public string ResellerId { get; set; }

        /// <summary>
        /// The text of the "Contact your reseller" prompt: the server's message, or a plain one
        /// when it sent none, then the reseller's id for the customer to quote. For example,
        /// (null, "R-17") gives "Your plan is billed by your reseller, so changes to it go through
        /// them.\n\nReseller ID: R-17".
        /// </summary>
        public static string ResellerText(string message, string resellerId)
        {
            string text = string.IsNullOrWhiteSpace(message)
                ? "Your plan is billed by your reseller, so changes to it go through them."
                : message.Trim();

            if (!string.IsNullOrWhiteSpace(resellerId))
                text += "\n\nReseller ID: " + resellerId.Trim();
            return text;
        }
    }
}
