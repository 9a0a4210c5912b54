/*
 * Declares three protocol probes, each given a server, a millisecond timeout and a cancellation
 * token and returning a ProbeResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lanratra.VPN.Networking
{
    public interface IProtocolProber
    {
        Task<ProbeResult> ProbeWireGuardAsync(ServerEntry server, int timeoutMs, CancellationToken ct);

        Task<ProbeResult> ProbeOpenVpnUdpAsync(ServerEntry server, int timeoutMs, CancellationToken ct);

        Task<ProbeResult> ProbeOpenVpnTcp443Async(ServerEntry server, int timeoutMs, CancellationToken ct);
    }

    public enum UserProtocolChoice
    {
        Auto = 0,
        WireGuard = 1,
        OpenVpnUdp = 2,
        OpenVpnTcp443 = 3,
    }

    /// <summary>
    /// Like UserProtocolChoice but without Auto, so each matching name here has a value one lower.
    /// </summary>
    public enum VpnProtocol
    {
        WireGuard = 0,
        OpenVpnUdp = 1,
        OpenVpnTcp443 = 2,
    }
}
