namespace Lanratra.VPN.Services
{
    /// <summary>
    /// The two legal documents: the Terms and the Privacy Policy.
    /// </summary>
    public enum PolicyKind
    {
        Terms = 0,
        Privacy = 1,
    }
}
