namespace Lanratra.VPN.Services
{
    /// <summary>
    /// How a payment ended, as PaymentResult reports it.
    /// </summary>
    public enum PaymentResultType
    {
        Success = 0,
        Failed = 1,
        Cancelled = 2,
        Timeout = 3,
    }
}
