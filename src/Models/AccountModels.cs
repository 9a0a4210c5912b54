namespace Lanratra.VPN.Models
{
    /// <summary>
    /// Reply of GET /subscription/trial-status.
    /// </summary>
    public class TrialStatusResponse
    {
        public bool Success { get; set; }
        public TrialStatusData Data { get; set; }
    }

    public class TrialStatusData
    {
        // True while the customer still holds the free trial offer.
        public bool TrialEligible { get; set; }

        // The running trial, if any.
        public TrialInfo TrialInfo { get; set; }
    }

    public class TrialInfo
    {
        public bool IsActive { get; set; }
        public int DaysRemaining { get; set; }

        // Trial data used and its cap, in GB.
        public DataUsageInfo DataUsage { get; set; }
    }

    /// <summary>
    /// Data used and its limit, in GB: the trial's usage and the data of /users/usage.
    /// </summary>
    public class DataUsageInfo
    {
        public decimal Used { get; set; }
        public decimal Limit { get; set; }
    }

    /// <summary>
    /// Reply of GET /dashboard/user.
    /// </summary>
    public class DashboardResponse
    {
        public bool Success { get; set; }
        public DashboardData Data { get; set; }
    }

    public class DashboardData
    {
        // Null when the user has no subscription.
        public DashboardSubscription Subscription { get; set; }
    }

    public class DashboardSubscription
    {
        // Calendar days left in the current cycle, as the backend counts them.
        public int RemainingDays { get; set; }
    }

    /// <summary>
    /// Reply of GET /auth/me: the signed-in account and its VPN credentials.
    /// </summary>
    public class UserResponse
    {
        public bool Success { get; set; }
        public UserResponseData Data { get; set; }
    }

    public class UserResponseData
    {
        public string Id { get; set; }
        public VpnCredentials VpnCredentials { get; set; }
    }

    /// <summary>
    /// The VPN account's username and password, with a summary of the dedicated IP.
    /// </summary>
    public class VpnCredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public DedicatedIpInfo DedicatedIP { get; set; }
    }

    /// <summary>
    /// The user object of a sign-in reply. Nothing reads its fields, so none are mapped.
    /// </summary>
    public class UserInfo
    {
    }
}
