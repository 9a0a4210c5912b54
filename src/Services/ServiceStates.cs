/*
 * Enums for the connection phase, entitlement outcome and legal text block kind.
 */
namespace Lanratra.VPN.Services
{
    /// <summary>
    /// The map paints Mid amber with a ripple, On green, and Off or Err red.
    /// </summary>
    public enum ConnectPhase
    {
        Off = 0,
        Mid = 1,
        On = 2,
        Err = 3,
    }

    public enum EntitlementState
    {
        Allowed = 0,
        TrialExpired = 1,
        TrialDataLimitReached = 2,
        NoActiveSubscription = 3,
        NotLoggedIn = 4,
        Unknown = 5,
    }

    public enum LegalBlockKind
    {
        Paragraph = 0,
        Bullet = 1,
        SubHeading = 2,
    }
}
