/*
 * Holds one row of a security checkup: its state, text, fix action and weight, with NeedsFix
 * deciding whether a fix is offered.
 */
namespace Lanratra.VPN.Safety
{
    /// <summary>
    /// Unknown is the first member, so a new item's State defaults to Unknown.
    /// </summary>
    internal enum CheckupState { Unknown, Good, Warning, Problem }

    /// <summary>What a row's fix button does (SecurityCheckupService.PerformFix).</summary>
    internal enum CheckupFix { None, Connect, KillSwitch, WifiGuard, Antivirus, Firewall, WindowsUpdate, SignIn, Encryption }

    /// <summary>One row of the checkup.</summary>
    internal sealed class CheckupItem
    {
        internal string Key { get; set; }
        internal bool OnDevice { get; set; }
        internal string Title { get; set; }
        internal string Detail { get; set; }
        internal CheckupState State { get; set; }
        internal string HowToFix { get; set; }
        internal CheckupFix Fix { get; set; }
        internal int Weight { get; set; }
        internal bool NeedsFix
        {
            // True only when fix instructions exist and State is Warning or Problem; Unknown or
            // Good rows never need fixing.
            get { return !string.IsNullOrEmpty(HowToFix) && (State == CheckupState.Warning || State == CheckupState.Problem); }
        }
    }
}
