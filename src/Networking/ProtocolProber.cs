using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Lanratra.VPN.Services;

namespace Lanratra.VPN.Networking
{
    /// <summary>
    /// One small exchange with the server per transport: a UDP probe succeeds only when the
    /// server answers, the TCP probe when port 443 accepts the connection. The round trip is the
    /// Score; WireGuard ranks before OpenVPN UDP, which ranks before TCP/443. The time limit
    /// gives a failed result; the caller's cancel throws.
    /// </summary>
    public sealed class ProtocolProber : IProtocolProber
    {
        private const int OpenVpnTcpPort = 443;

        public Task<ProbeResult> ProbeWireGuardAsync(ServerEntry server, int timeoutMs, CancellationToken ct)
        {
            // A WireGuard server answers only the peers it knows, so from most servers this gets
            // silence, a failure, and Auto falls back to a transport that did answer.
            return ProbeAsync(VpnProtocol.WireGuard, 0, timeoutMs, ct,
                token => ExchangeUdpAsync(server.Host, server.WireGuardPort, new byte[1], token));
        }

        public Task<ProbeResult> ProbeOpenVpnUdpAsync(ServerEntry server, int timeoutMs, CancellationToken ct)
        {
            return ProbeAsync(VpnProtocol.OpenVpnUdp, 1, timeoutMs, ct,
                token => ExchangeUdpAsync(server.Host, server.OpenVpnUdpPort, OpenVpnHardReset(), token));
        }

        public Task<ProbeResult> ProbeOpenVpnTcp443Async(ServerEntry server, int timeoutMs, CancellationToken ct)
        {
            return ProbeAsync(VpnProtocol.OpenVpnTcp443, 2, timeoutMs, ct,
                token => ConnectTcpAsync(server.Host, OpenVpnTcpPort, token));
        }

        private static async Task<ProbeResult> ProbeAsync(VpnProtocol protocol, int priority, int timeoutMs,
            CancellationToken ct, Func<CancellationToken, Task> exchange)
        {
            ct.ThrowIfCancellationRequested();
            var clock = Stopwatch.StartNew();
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                limit.CancelAfter(timeoutMs);
                try
                {
                    await exchange(limit.Token).ConfigureAwait(false);
                }
                catch (Exception) when (limit.IsCancellationRequested)
                {
                    // The socket was closed by the limit or by the caller; only the caller's
                    // cancel is passed on.
                    ct.ThrowIfCancellationRequested();
                    return Failed(protocol, "no answer within " + timeoutMs + " ms", timeoutMs);
                }
                catch (SocketException ex)
                {
                    return Failed(protocol, ex.Message, (int)clock.ElapsedMilliseconds);
                }

                int rtt = (int)clock.ElapsedMilliseconds;
                return new ProbeResult { Ok = true, Protocol = protocol, Reason = "answered in " + rtt + " ms", Score = rtt, RttMs = rtt, Priority = priority };
            }
        }

        private static ProbeResult Failed(VpnProtocol protocol, string reason, int rttMs)
        {
            return new ProbeResult { Ok = false, Protocol = protocol, Reason = reason, Score = int.MaxValue, RttMs = rttMs, Priority = 999 };
        }

        private static async Task ExchangeUdpAsync(string host, int port, byte[] payload, CancellationToken token)
        {
            IPAddress address = await ResolveAsync(host, token).ConfigureAwait(false);
            using (var udp = new UdpClient(address.AddressFamily))
            using (token.Register(udp.Close))
            {
                udp.Connect(address, port);
                await udp.SendAsync(payload, payload.Length).ConfigureAwait(false);
                // A closed port comes back as an ICMP error, thrown here as a SocketException.
                await udp.ReceiveAsync().ConfigureAwait(false);
            }
        }

        private static async Task ConnectTcpAsync(string host, int port, CancellationToken token)
        {
            IPAddress address = await ResolveAsync(host, token).ConfigureAwait(false);
            using (var tcp = new TcpClient(address.AddressFamily))
            using (token.Register(tcp.Close))
            {
                await tcp.ConnectAsync(address, port).ConfigureAwait(false);
            }
        }

        private static async Task<IPAddress> ResolveAsync(string host, CancellationToken token)
        {
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(host).WithCancellation(token).ConfigureAwait(false);
            return addresses.FirstOrDefault() ?? throw new SocketException((int)SocketError.HostNotFound);
        }

        /// <summary>
        /// P_CONTROL_HARD_RESET_CLIENT_V2 (opcode 7, key id 0), a fresh session id, no acks and
        /// packet id 0: an OpenVPN server without tls-auth answers with its own reset.
        /// </summary>
        private static byte[] OpenVpnHardReset()
        {
            var packet = new byte[14];
            packet[0] = 7 << 3;
            Array.Copy(Guid.NewGuid().ToByteArray(), 0, packet, 1, 8);
            return packet;
        }
    }
}
