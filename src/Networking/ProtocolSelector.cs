using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Atom.Core.Models;

namespace Lanratra.VPN.Networking
{
    /// <summary>
    /// Selects the best protocol from available options based on probe results.
    /// Implements global timeout and "first success wins" early termination.
    /// </summary>
    public sealed class ProtocolSelector
    {
        private readonly IProtocolProber _prober;

        public ProtocolSelector(IProtocolProber prober)
        {
            _prober = prober ?? throw new ArgumentNullException(nameof(prober));
        }

        /// <summary>
        /// Chooses the best protocol using Auto mode: concurrent probing with global timeout.
        /// A successful WireGuard probe wins at once; a successful OpenVPN UDP probe
        /// gives WireGuard a short grace period before winning.
        /// Otherwise all probes are awaited and the best successful result is returned.
        /// </summary>
        public async Task<ProbeResult> ChooseAutoAsync(ServerEntry server, CancellationToken ct = default)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Global timeout for all probes
            cts.CancelAfter(TimeSpan.FromSeconds(5));

            // The WireGuard and OpenVPN UDP handshake budgets are 1200 ms each, TCP/443 gets 1500
            // ms, and all three share the 5 s linked token, so a caller cancel or the global
            // timeout stops every probe.
            var wgTask = _prober.ProbeWireGuardAsync(server, timeoutMs: 1200, ct: cts.Token);
            var udpTask = _prober.ProbeOpenVpnUdpAsync(server, timeoutMs: 1200, ct: cts.Token);
            var tcpTask = _prober.ProbeOpenVpnTcp443Async(server, timeoutMs: 1500, ct: cts.Token);

            var tasks = new[] { wgTask, udpTask, tcpTask };
            var results = new ProbeResult[3];
            var completedCount = 0;
            var pending = tasks.ToList();

            while (completedCount < tasks.Length)
            {
                try
                {
                    // Only outcomes not yet read are passed, so each is read once, also when
                    // several probes finish together; the first to complete wins this round.
                    var completedTask = await Task.WhenAny(pending);
                    pending.Remove(completedTask);
                    // Awaiting the completed task rethrows a probe fault or cancellation, which
                    // lands in the catches below rather than yielding a result.
                    var result = await completedTask;

                    // Map result back to original task for protocol identification
                    if (completedTask == wgTask)
                        results[0] = result;
                    else if (completedTask == udpTask)
                        results[1] = result;
                    else if (completedTask == tcpTask)
                        results[2] = result;

                    // This counter also rises when a probe throws, so the loop ends once three
                    // outcomes have been seen, whether results or faults.
                    completedCount++;

                    // HIGH-PRIORITY EARLY WIN: if WireGuard succeeds, use it immediately
                    if (result.Ok && result.Protocol == VpnProtocol.WireGuard)
                    {
                        cts.Cancel(); // Cancel remaining probes
                        return result;
                    }

                    // MEDIUM-PRIORITY EARLY WIN: if OpenVPN UDP succeeds, wait a bit for WG
                    if (result.Ok && result.Protocol == VpnProtocol.OpenVpnUdp)
                    {
                        // Give WireGuard 500ms more to complete if it hasn't
                        var remainingWg = pending.Contains(wgTask) ? wgTask : null;
                        if (remainingWg != null)
                        {
                            // The 500 ms grace period stacks on whatever the 5 s global budget has
                            // left; the grace delay is not linked to ct, so a caller cancel is
                            // only seen once the WireGuard probe ends.
                            using var shortTimeout = new CancellationTokenSource(500);
                            try
                            {
                                var waitResult = await Task.WhenAny(remainingWg,
                                    Task.Delay(500, shortTimeout.Token));
                                if (waitResult == remainingWg)
                                {
                                    // WhenAny returning remainingWg means it has finished, so this
                                    // await does not wait; it can still throw if the probe faulted
                                    // or was cancelled, and that falls to the outer catches.
                                    var wgResult = await remainingWg;
                                    if (wgResult.Ok)
                                    {
                                        cts.Cancel();
                                        return wgResult;
                                    }
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                // Timeout expired, fall through to OpenVPN UDP
                            }
                        }

                        // Cancelling here stops the TCP probe and any WireGuard probe still
                        // running after the grace period lost.
                        cts.Cancel();
                        return result;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Global timeout or user cancel
                    break;
                }
                catch (Exception)
                {
                    // Probe threw; continue to next
                    completedCount++;
                    // A faulted probe leaves its results slot null, so it drops out of the final
                    // selection.
                    continue;
                }
            }

            // Wait for the remaining probes to finish or time out
            try
            {
                // WhenAll rethrows the first fault or cancellation; both are swallowed, because
                // the final selection uses only the results recorded in the loop.
                await Task.WhenAll(tasks);
            }
            catch (OperationCanceledException)
            {
                // Expected on global timeout
            }
            catch (Exception)
            {
                // Ignore
            }

            // Select first successful result by priority order
            var allResults = new[] { results[0], results[1], results[2] }.Where(r => r != null).ToArray();
            var successfulResults = allResults.Where(r => r.Ok).ToArray();

            if (successfulResults.Any())
            {
                // Lower Priority wins, then lower Score. The probes set these values, not this
                // method, so the order among protocols rests on the prober.
                return successfulResults
                    .OrderBy(r => r.Priority)
                    .ThenBy(r => r.Score)
                    .First();
            }

            // No protocol succeeded; return most informative failure
            var failedResults = allResults.Where(r => !r.Ok).ToArray();
            if (failedResults.Any())
            {
                var reasons = string.Join("; ", failedResults.Select(r => $"{r.Protocol}: {r.Reason}"));
                // Priority 999 and Score int.MaxValue keep this failure below any real success if
                // callers compare results. Reason lists every failed protocol, e.g. "WireGuard: x;
                // OpenVpnUdp: y".
                return new ProbeResult
                {
                    Ok = false,
                    Protocol = VpnProtocol.OpenVpnTcp443,
                    Reason = $"No protocol reachable. Tried: {reasons}",
                    Score = int.MaxValue,
                    RttMs = 4000,
                    Priority = 999
                };
            }

            // No probe produced a result
            return new ProbeResult
            {
                Ok = false,
                Protocol = VpnProtocol.OpenVpnTcp443,
                Reason = "All protocol probes timed out or failed to start",
                Score = int.MaxValue,
                RttMs = 4000,
                Priority = 999
            };
        }

        /// <summary>
        /// Tests whether a specific protocol is reachable.
        /// </summary>
        public async Task<ProbeResult> TestSpecificProtocolAsync(ServerEntry server, VpnProtocol protocol, CancellationToken ct = default)
        {
            // The single protocol test passes 5000 ms as the probe timeout for every protocol,
            // including the TCP connect.
            const int testTimeoutMs = 5000;

            return protocol switch
            {
                VpnProtocol.WireGuard => await _prober.ProbeWireGuardAsync(server, testTimeoutMs, ct),
                VpnProtocol.OpenVpnUdp => await _prober.ProbeOpenVpnUdpAsync(server, testTimeoutMs, ct),
                VpnProtocol.OpenVpnTcp443 => await _prober.ProbeOpenVpnTcp443Async(server, testTimeoutMs, ct),
                _ => throw new ArgumentException($"Unknown protocol: {protocol}")
            };
        }

        /// <summary>
        /// Maps user choice to VpnProtocol, handling Auto mode.
        /// </summary>
        public static VpnProtocol MapUserChoice(UserProtocolChoice choice)
        {
            // Auto has no single protocol; callers must resolve it through ChooseAutoAsync before
            // mapping.
            return choice switch
            {
                UserProtocolChoice.WireGuard => VpnProtocol.WireGuard,
                UserProtocolChoice.OpenVpnUdp => VpnProtocol.OpenVpnUdp,
                UserProtocolChoice.OpenVpnTcp443 => VpnProtocol.OpenVpnTcp443,
                UserProtocolChoice.Auto => throw new ArgumentException("Auto choice cannot be mapped directly"),
                _ => throw new ArgumentException($"Unknown user choice: {choice}")
            };
        }

        /// <summary>
        /// Maps VpnProtocol to user choice.
        /// </summary>
        public static UserProtocolChoice MapToUserChoice(VpnProtocol protocol)
        {
            return protocol switch
            {
                VpnProtocol.WireGuard => UserProtocolChoice.WireGuard,
                VpnProtocol.OpenVpnUdp => UserProtocolChoice.OpenVpnUdp,
                VpnProtocol.OpenVpnTcp443 => UserProtocolChoice.OpenVpnTcp443,
                _ => throw new ArgumentException($"Unknown protocol: {protocol}")
            };
        }

        /// <summary>
        /// Gets a human-readable display name for a protocol.
        /// </summary>
        public static string GetProtocolDisplayName(VpnProtocol protocol)
        {
            return protocol switch
            {
                VpnProtocol.WireGuard => "WireGuard",
                VpnProtocol.OpenVpnUdp => "OpenVPN UDP",
                VpnProtocol.OpenVpnTcp443 => "OpenVPN TCP/443",
                _ => protocol.ToString()
            };
        }

        /// <summary>
        /// Gets display name for user protocol choice.
        /// </summary>
        public static string GetChoiceDisplayName(UserProtocolChoice choice)
        {
            return choice switch
            {
                UserProtocolChoice.Auto => "Automatic",
                UserProtocolChoice.WireGuard => "WireGuard",
                UserProtocolChoice.OpenVpnUdp => "OpenVPN UDP",
                UserProtocolChoice.OpenVpnTcp443 => "OpenVPN TCP/443",
                _ => choice.ToString()
            };
        }
    }
}
