using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Atom.Core.Models;
using Atom.SDK.Core;
using Atom.SDK.Core.Enumerations;
using Atom.SDK.Core.Models;
using Atom.SDK.Net;
using Lanratra.VPN.Helpers;
using Lanratra.VPN.Models;
using Lanratra.VPN.Properties;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// Owns one VPN attempt at a time and decides when the user sees Connected.
    /// </summary>
    internal static class VpnEngine
    {
        /// <summary>Lets one attempt prepare and dial at a time.</summary>
        private static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        /// <summary>Reports the connected location so the dashboard can show that tunnel's IP.</summary>
        internal static event Action<Location> Located;

        private static AtomManager _manager;

        /// <summary>Bumped on every new attempt and on Cancel. A confirmation that arrives
        /// after its attempt has been replaced is for a connection we no longer want.</summary>
        private static int _attempt;

        private static Task _startupCheck = Task.CompletedTask;

        /// <summary>Seconds with no sign that the attempt is advancing before it is called dead.</summary>
        private const int StallSeconds = 40;

        /// <summary>Longest one attempt may run from the first spinner to the last.</summary>
        private const int AttemptSeconds = 90;

        /// <summary>StopOpenVpn custom control code (147-255) sent to the VPN service.</summary>
        private const int StopOpenVpnCommand = 154;

        /// <summary>Backstops every silent internal retry.</summary>
        private const int MaxRedials = 15;

        private static int _dialAttempt;
        private static int _pending;
        private static bool _dialing;
        private static bool _installing;
        private static volatile bool _usedOpenVpn;
        private static readonly HashSet<string> _failedProtocols =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static int _openVpnBaseline;
        private static long _lastProgressTicks;
        private static long _sdkEvents;
        private static long _eventsAtDial;
        private static DateTime _dialSentUtc = DateTime.MaxValue;
        private static int _redials;
        private static VPNState _lastState;

        /// <summary>Which dedicated server the current dial is using.</summary>
        private static int _dedicatedSkip;
        private static int _dedicatedCount;

        /// <summary>Set only by Cancel. Remembered so nothing brings the tunnel back.</summary>
        private static bool _userStopped;

        internal static Country Target { get; private set; }

        /// <summary>True when the current attempt is for the user's dedicated IP.</summary>
        internal static bool IsDedicated { get; private set; }

        /// <summary>True while Cancel is closing the tunnel. New attempts wait for it.</summary>
        internal static bool IsStopping { get; private set; }

        /// <summary>What the user is connecting to, as shown in messages.</summary>
        private static string TargetName
        {
            get
            {
                if (IsDedicated) return "Your dedicated IP server";
                return Target?.Name ?? "The server";
            }
        }

        /// <summary>Looks up the SDK without creating two for one process.</summary>
        internal static async Task<AtomManager> StartAsync()
        {
            if (AtomHelper.AtomManagerInstance == null && AtomHelper.SdkInitialization != null)
            {
                try { await AtomHelper.SdkInitialization; }
                catch (Exception ex) { VpnLog.Write("SDK start from the splash screen failed: " + ex.Message, "Warning"); }
            }

            AtomManager manager = AtomHelper.AtomManagerInstance;
            if (manager == null)
            {
                VpnLog.Write("Starting the SDK from the Connect page", "Warning");
                manager = await Task.Run(() => AtomManager.Initialize(
                    new AtomConfiguration(ApiConfig.AtomSdkSecretKey, "AtomSDKService", "LanratraVPN", "LanratraVPN")
                    { PersistVPNDetails = true }));
                AtomHelper.SetAtomManagerInstance(manager);
            }

            Attach(manager);
            return manager;
        }

        private static void Attach(AtomManager manager)
        {
            if (manager == null || manager == _manager) return;

            bool first = _manager == null;
            _manager = manager;

            // The SDK raises these from its own thread. Everything they touch is UI state.
            manager.Connected += (s, e) => { Interlocked.Increment(ref _sdkEvents); OnUi(OnConnected); };
            manager.Disconnected += (s, e) => { Interlocked.Increment(ref _sdkEvents); OnUi(() => OnDisconnected(e)); };
            manager.DialError += (s, e) => { Interlocked.Increment(ref _sdkEvents); OnUi(() => OnDialError(e)); };
            manager.StateChanged += OnStateChanged;

            // The post-login init does not hold up the sign-in screen. If it has not
            // finished, the first user to press Connect waits for it.
            AtomHelper.SdkReady.ContinueWith(t => VpnLog.Write("SDK reports it has finished starting", "Info"),
                TaskScheduler.Default);

            if (first)
            {
                _startupCheck = CloseLeftoverTunnelAsync();
                DedicatedIpService.Changed += () => OnUi(OnDedicatedIpChanged);
            }
        }

        /// <summary>
        /// Runs one attempt and returns. The outcome arrives through Connected,
        /// Disconnected and the state and log streams, which is what makes sure a
        /// confirmation can only ever belong to the attempt that earned it.</summary>
        internal static Task ConnectDedicatedAsync(bool redial = false)
        {
            if (!redial) _dedicatedSkip = 0;
            return RunAsync(null, true, redial);
        }

        internal static Task ConnectAsync(Country country, bool redial = false)
            => RunAsync(country, false, redial);

        private static async Task RunAsync(Country country, bool dedicated, bool redial)
        {
            // Each attempt takes a new token. Every later step compares against _attempt and
            // quietly returns once a newer attempt or a Cancel has replaced it.
            int attempt = ++_attempt;
            _userStopped = false;
            // A redial keeps its count and its list of failed protocols. This is what makes
            // MaxRedials a cap across the whole chain of silent retries rather than per dial.
            if (!redial) { _redials = 0; _failedProtocols.Clear(); }

            if (UpdateService.UpdateRequired)
            {
                Fail("This version of Lanratra VPN is no longer supported. Install the update to connect.");
                return;
            }

            if (_manager == null || country == null && !dedicated)
            {
                Fail(_manager != null
                    ? "Lanratra is still loading server locations. Try again in a moment."
                    : AtomHelper.DescribeSdkProblemForUser() ?? "Lanratra is still starting up. Try again in a moment.");
                return;
            }

            Target = country;
            IsDedicated = dedicated;
            ConnectionStateService.Set(ConnectPhase.Mid);
            // Started before waiting on the gate, so an attempt queued behind another is still
            // timed. The watchdog only acts while the phase is Mid.
            WatchAsync(attempt);

            // While _pending is above zero, Disconnected and DialError events are ignored. They
            // belong to whatever the SDK was doing before this attempt dials.
            _pending++;
            bool pending = true;
            await _gate.WaitAsync();
            try
            {
                // The gate can be held by an earlier attempt for a long time. By the time this one
                // gets in, it may already have been superseded.
                if (attempt != _attempt) return;
                (VPNProperties properties, string failure) =
                    await PrepareAsync(country, dedicated, attempt);

                // The SDK's post-login initialisation owns the tunnel services, so the
                // dial waits for it to finish.
                if (failure == null && properties != null && !AtomHelper.SdkReady.IsCompleted)
                {
                    VpnLog.Write("Waiting for the SDK to finish starting", "Info");
                    // Bounded at 20 s. If the SDK is still not ready, the dial goes ahead anyway.
                    await Task.WhenAny(AtomHelper.SdkReady, Task.Delay(20000));
                    Progress();
                }

                if (attempt != _attempt) return;

                // From here Connected / Disconnected / DialError decide the outcome.
                if (failure == null) { _pending--; pending = false; failure = await DialAsync(properties, attempt); }

                if (failure != null && attempt == _attempt) Fail(failure);
            }
            catch (Exception ex)
            {
                VpnLog.Write("Connect failed: " + ex, "Error");
                if (attempt == _attempt) Fail("Lanratra could not start the connection. Try again.");
            }
            finally
            {
                // Covers every early return and exception before the dial, so _pending cannot stay
                // raised and mute SDK events for later attempts.
                if (pending) _pending--;
                _gate.Release();
            }
        }

        /// <summary>
        /// Closes the tunnel and reports whether it is gone, in time for the caller
        /// to act on the answer. The attempt is invalidated first, so nothing later
        /// can flip the button back to Connect under a reconnect.</summary>
        internal static async Task<bool> StopAsync(int timeoutMs = 10000)
        {
            // Taking the token first both cancels an in-flight attempt and stops its
            // late confirmations from arriving and turning Connected back on.
            int attempt = ++_attempt;
            bool wasDialing = _dialing;
            _dialing = false;
            IsStopping = true;

            // Cancel is the one way to stop a connection. Remember that, so the
            // reconnect paths can see the user has said no. The next manual Connect
            // starts a fresh attempt and clears it.
            _userStopped = true;
            // Deletes the resume record, so a Cancel followed by closing the app does not
            // reconnect on the next launch.
            RememberTunnel(null);

            ConnectPhase wasState = ConnectionStateService.State;
            if (wasState == ConnectPhase.On || wasState == ConnectPhase.Mid)
                ConnectionStateService.Set(ConnectPhase.Mid);

            bool closed;
            try
            {
                // A dial that has not answered makes the SDK refuse Disconnect with 5104
                // ("already in progress"). Let the in-flight connection resolve first.
                bool settingUp = wasDialing && await Task.Run(() => System.Linq.Enumerable.Any(ServiceController.GetServices(),
                        sc => Regex.IsMatch(sc.ServiceName, @"^LanratraVPN_\d+$")));
                if (settingUp)
                {
                    VpnLog.Write("Cancel arrived while the tunnel was being set up - letting it come up, then disconnecting", "Info");
                    // Waits at most StallSeconds (40) polls of up to 2 s status plus 250 ms each,
                    // and stops as soon as the status leaves Connecting. A status call that times
                    // out yields null, which also ends the wait.
                    for (int i = 0; i < StallSeconds &&
                            await BoundedAsync<VPNStatus?>(() => AtomHelper.TryGetStatus(), 2000, null) == VPNStatus.Connecting; i++)
                        await Task.Delay(250);
                }

                closed = await AtomHelper.DisconnectAndWaitAsync(timeoutMs, null, wasDialing);
            }
            finally
            {
                // Cleared in finally so a throwing disconnect cannot leave every new attempt
                // waiting on IsStopping for up to 40 s in PrepareAsync.
                IsStopping = false;
            }

            bool stillUp = false;
            if (!closed)
            {
                // The status is only read when the close was not confirmed. A status that cannot
                // be read counts as down, not up.
                VPNStatus? status = await BoundedAsync<VPNStatus?>(() => AtomHelper.TryGetStatus(), 3000, null);
                stillUp = status == VPNStatus.Connected;
            }

            // The elevated force-stop runs only when the tunnel is known to be up and no newer
            // attempt has started meanwhile.
            if (stillUp && attempt == _attempt && await ForceStopTunnelsAsync())
            {
                stillUp = false;
                closed = true;
            }

            VpnLog.Write(closed ? "Disconnected" : stillUp
                ? "Disconnect not confirmed - the tunnel is still up"
                : "Disconnect not confirmed, but the tunnel is down",
                closed ? "Info" : "Warning");

            if (attempt == _attempt)
            {
                // When stillUp, On is restored, because the tunnel really is still there.
                // Otherwise Off is set unless it already is.
                if (stillUp || ConnectionStateService.State != ConnectPhase.Off)
                {
                    ConnectionStateService.Set(stillUp ? ConnectPhase.On : ConnectPhase.Off);
                    if (stillUp)
                        VerifyTunnelAsync(attempt);
                }
            }

            // A dial cut short can leave an OpenVPN process the VPN service no longer tracks.
            if (wasDialing && _usedOpenVpn)
                StopOrphanedOpenVpnAsync(_openVpnBaseline);

            // Only a Cancel that interrupted a dial can leave a service behind, and only when the
            // tunnel is believed down.
            if (wasDialing && !stillUp)
                SweepStrayTunnelAsync(attempt);

            // Only lifted when no tunnel is up, because lifting the rules under a live tunnel
            // would drop its kill switch.
            if (attempt == _attempt && !stillUp && Settings.Default.KillSwitch)
                await ClearStaleKillSwitchAsync();

            return closed;
        }

        /// <summary>Reports a connect that did not produce a tunnel. UI thread only.</summary>
        internal static void Fail(string reason)
        {
            Dispatcher ui = Application.Current?.Dispatcher;
            // Any thread can call this. Off the UI thread it re-posts itself and returns straight
            // away, so the state change happens later.
            if (ui != null && !ui.CheckAccess())
            {
                ui.BeginInvoke(new Action(() => Fail(reason)));
                return;
            }
            VpnLog.Write("Connect failed: " + reason, "Warning");
            _dialing = false;
            ConnectionStateService.Set(ConnectPhase.Err, reason);
            // Even a plain failure checks for a service the attempt left running. The sweep itself
            // gives up if a new attempt starts.
            SweepStrayTunnelAsync(_attempt);
        }

        // -------------------------------------------------------------------

        private static async Task<(VPNProperties properties, string failure)> PrepareAsync(
            Country country, bool dedicated, int attempt)
        {
            // A first connect after launch waits for the leftover check from the previous run.
            if (!_startupCheck.IsCompleted)
            {
                VpnLog.Write("Waiting for the previous-session check to finish", "Info");
                // Waits up to 35 s for the check of the previous session. Dialling over a session
                // still being closed would collide with it.
                await Task.WhenAny(_startupCheck, Task.Delay(35000));
                if (attempt != _attempt) return (null, null);
            }

            // Polls every 100 ms for up to 40 s while a Cancel or a stray-tunnel sweep is closing
            // the previous tunnel.
            for (int i = 0; (IsStopping || _sweeping) && i < 400 && attempt == _attempt; i++)
                await Task.Delay(100);
            if (attempt != _attempt) return (null, null);
            // Only a sweep still running after the 40 s wait ends the attempt. A stop still
            // running lets it continue.
            if (_sweeping)
                return (null, "The previous connection is still closing. Try again in a moment.");

            // Installing the adapter can take a while; the watchdog holds its clock meanwhile.
            _installing = !AdapterService.IsInstalled();
            try
            {
                if (!await AdapterService.EnsureInstalledAsync())
                {
                    return (null, AdapterService.InstallDeclined
                        ? "Lanratra needs its network adapter before it can connect. Allow the prompt and try again."
                        : "Lanratra could not install its network adapter. Reinstall Lanratra to repair it.");
                }
            }
            finally
            {
                _installing = false;
                // Runs in finally, so a failed or declined install also counts as progress and
                // does not trip the stall check right away.
                Progress();
            }

            // The service can be stopped while Windows restarts it. Wait for it.
            if (!AdapterService.IsRunning())
            {
                VpnLog.Write("The VPN service is not running - waiting for Windows to restart it", "Warning");
                // Polls for up to 75 s, checking the token each second so a Cancel is not held up.
                for (int i = 0; i < 75 && !AdapterService.IsRunning(); i++)
                {
                    if (attempt != _attempt) return (null, null);
                    await Task.Delay(1000);
                }
                if (!AdapterService.IsRunning())
                    return (null, "The Lanratra VPN service is not running. Restart the PC, or reinstall Lanratra if it keeps happening.");

                VpnLog.Write("The VPN service is running again", "Info");
                // A restarted service means the SDK may be re-initialising, so the wait on its
                // ready signal is repeated, bounded at 20 s.
                await Task.WhenAny(AtomHelper.SdkReady, Task.Delay(20000));
            }

            if (attempt != _attempt) return (null, null);
            Progress();

            _ = Task.Run(() => VpnLog.Write("SDK health: " + AtomHelper.DescribeSdkHealth(), "Info"));

            // A status call that does not answer in 5 s counts as busy, so a session is closed
            // before dialling when in doubt.
            bool sdkBusy = await BoundedAsync(AtomHelper.IsSdkStillBusy, 5000, true);
            if (attempt != _attempt) return (null, null);

            // A session the SDK still holds is closed before the new dial.
            if (sdkBusy)
            {
                VpnLog.Write("Closing the current VPN session before dialling " + (dedicated ? "the dedicated IP" : country.Name), "Info");
                if (!await AtomHelper.DisconnectAndWaitAsync(10000, null, false))
                {
                    // Dialling goes ahead despite an unconfirmed close only when neither a tunnel
                    // service nor a tunnel adapter is visible.
                    if (AtomHelper.RunningTunnelServices().Count > 0 || TunnelInterfaceUp())
                        return (null, "The previous connection did not close. Try again in a moment.");

                    VpnLog.Write("The SDK still reports a session but no tunnel is running - dialling anyway", "Warning");
                }

                await Task.Delay(500);
                if (attempt != _attempt) return (null, null);
                Progress();
            }

            // Stray means a tunnel service is running while the SDK reports Disconnected. A status
            // call that times out gives false, so no close is attempted then.
            bool strayBeforeDial = AtomHelper.RunningTunnelServices().Count > 0;
            if (strayBeforeDial)
            {
                bool strayUp = await BoundedAsync(
                    () => AtomHelper.TryGetStatus() == VPNStatus.Disconnected, 3000, false);
                strayBeforeDial = strayUp;
            }

            if (strayBeforeDial)
            {
                if (!await CloseStrayTunnelAsync("before dialling"))
                    return (null, "An earlier VPN tunnel is still running and blocking your connection. Allow the Windows prompt to close it, or restart your PC.");
                if (attempt != _attempt) return (null, null);
            }

            // Started before the credentials step so the two network calls overlap. It is awaited,
            // bounded at 8 s, only on the dedicated path.
            Task<bool> refresh = dedicated ? DedicatedIpService.RefreshAsync() : null;

            string credentialsFailure = await ApplyCredentialsAsync(dedicated);
            if (credentialsFailure != null || attempt != _attempt)
                return (null, credentialsFailure);

            Progress();

            // Reuse the list the SDK already built for its own login init when there is one.
            List<Protocol> protocols = await Task.Run(() =>
                AtomHelper.GetProtocolsCached() is { Count: > 0 } hot
                    ? hot
                    : _manager.GetProtocols());
            if (protocols == null || protocols.Count == 0)
                return (null, "Lanratra could not load its VPN protocols. Check your internet connection and try again.");

            bool tap = AtomHelper.HasTapAdapter();

            // A dedicated IP has its own server and its own protocol list. Its
            // addresses stand in for the SDK's host and DNS, and the normal
            // choice between locations and protocols plays no part.
            if (dedicated)
            {
                // On timeout or a false result the stored dedicated IP data is used. Result is
                // read only when refresh is the task that finished.
                if (!Equals(await Task.WhenAny(refresh, Task.Delay(8000)), refresh) || !refresh.Result)
                    VpnLog.Write("Dedicated IP state not refreshed - using the stored copy", "Warning");
                if (attempt != _attempt) return (null, null);

                return PrepareDedicated(protocols, tap);
            }

            // Dial faster protocols sooner.
            var ordered = protocols
                .Where(p => p != null && !_failedProtocols.Contains(p.ProtocolSlug ?? "") && !IsLegacy(p.ProtocolSlug))
                .OrderBy(p => SpeedRank(p.ProtocolSlug))
                .ToList();

            // What the user chose, when it is one this PC can actually use. OpenVPN is
            // TAP-only, so it is excluded here; the ordering above then settles it.
            Protocol primary = Chosen(ordered, ProtocolPreference.Current)
                            ?? ordered.FirstOrDefault(p => tap || !AtomHelper.IsOpenVpnSlug(p.ProtocolSlug));
            if (primary == null) return (null, "Lanratra could not find a VPN protocol this PC can use. Reinstall Lanratra to repair it.");

            // Reached when the user explicitly chose OpenVPN on a PC without TAP. The choice is
            // reported instead of being silently replaced.
            if (!tap && AtomHelper.IsOpenVpnSlug(primary.ProtocolSlug))
                return (null, "OpenVPN needs a network adapter this PC doesn't have. Choose WireGuard or Automatic in Settings.");

            // At most two alternatives, no WireGuard among them, and none of them OpenVPN without TAP.
            var secondary = ordered
                .Where(p => !string.Equals(p.ProtocolSlug, primary.ProtocolSlug, StringComparison.OrdinalIgnoreCase))
                .Where(p => (p.ProtocolSlug ?? "").IndexOf("WIREGUARD", StringComparison.OrdinalIgnoreCase) < 0)
                .Where(p => tap || !AtomHelper.IsOpenVpnSlug(p.ProtocolSlug))
                .Take(2)
                .ToList();

            // Kept for OnDialError. NextSharedProtocol marks this slug as failed and needs at
            // least one alternative to move on to.
            _primarySlug = primary.ProtocolSlug;
            _alternatives = secondary.Count;

            bool killSwitch = Settings.Default.KillSwitch;

            VPNProperties properties = new VPNProperties(country, primary)
            {
                EnableProtocolSwitch = true,
                UseFailover = true,
                EnableDNSLeakProtection = true,
                EnableIPv6LeakProtection = true,
                EnableIKS = killSwitch
            };

            if (secondary.Count > 0) properties.SecondaryProtocol = secondary[0];
            if (secondary.Count > 1) properties.TertiaryProtocol = secondary[1];

            VpnLog.Write("Dialling " + country.Name + " with " + primary.ProtocolSlug +
                (secondary.Count > 0 ? " then " + string.Join(", ", secondary.Select(p => p.ProtocolSlug)) : "") +
                ", kill switch " + (killSwitch ? "on" : "off"), "Info");

            return (properties, null);
        }

        /// <summary>
        /// Protocol order for a dedicated IP. The account's own host is dialled
        /// directly, so protocol switch and failover are switched off for this dial.
        /// On failure the next protocol this PC can use takes its place.
        /// </summary>
        private static (VPNProperties, string) PrepareDedicated(List<Protocol> protocols, bool tap)
        {
            DedicatedIpInfo dip = DedicatedIpService.Current;
            if (!DedicatedIpService.HasIp)
                return (null, "You don't have a dedicated IP on this account any more.");

            // The user's choice goes first, then the rest in rank order.
            var ordered = protocols
                .Where(p => p != null && (tap || !AtomHelper.IsOpenVpnSlug(p.ProtocolSlug)))
                .OrderBy(p => DedicatedRank(p.ProtocolSlug))
                .ToList();

            Protocol chosen = Chosen(ordered, ProtocolPreference.Current);
            // The chosen protocol moves to the front. The comparison is by reference, so the
            // remaining ones keep their rank order.
            var attemptOrder = (chosen == null ? ordered : new[] { chosen }.Concat(ordered.Where(p => p != chosen))).ToList();

            var dedicated = attemptOrder
                .Select(p => new
                {
                    Protocol = p,
                    Entry = dip.Hosts?.FirstOrDefault(h =>
                        string.Equals(h.Protocol, p.ProtocolSlug, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(h.Protocol, p.Name, StringComparison.OrdinalIgnoreCase))
                })
                .Where(c => c.Entry != null && !string.IsNullOrWhiteSpace(c.Entry.Host))
                .ToList();

            // Stored so NextDedicatedHost knows when the last host has been tried.
            _dedicatedCount = dedicated.Count;
            if (dedicated.Count == 0)
                return (null, "Your dedicated IP has no server for the protocols this PC can use.");

            // _dedicatedSkip is 0-based. It moves one step on each eligible dial error or stall,
            // so with 3 hosts, skips 0, 1 and 2 are dialled before this message.
            if (_dedicatedSkip >= dedicated.Count)
                return (null, "This protocol isn't available for your dedicated IP.");

            var pick = dedicated[_dedicatedSkip];
            bool killSwitch = Settings.Default.KillSwitch;
            VpnLog.Write("Dialling dedicated IP " + dip.IpAddress + " at " + pick.Entry.Host +
                " with " + pick.Protocol.ProtocolSlug + " (" + (_dedicatedSkip + 1) + " of " + dedicated.Count +
                "), kill switch " + (killSwitch ? "on" : "off"), "Info");

            // The account's own host and IP.
            DedicatedDNS server = new DedicatedDNS(pick.Entry.Host, pick.Protocol, dip.IpAddress);
            VPNProperties properties = new VPNProperties(new List<DedicatedDNS> { server }, pick.Protocol)
            {
                // With a single dedicated server, letting the SDK switch protocol or fail over
                // would take the dial off the account's own host.
                EnableProtocolSwitch = false,
                UseFailover = false,
                EnableDNSLeakProtection = true,
                EnableIPv6LeakProtection = true,
                EnableIKS = killSwitch
            };
            return (properties, null);
        }

        /// <summary>
        /// Preference for picking a dedicated IP's host. Anything that is not
        /// WireGuard, UDP, TCP or IKEv2 comes last.
        /// </summary>
        private static int DedicatedRank(string slug)
        {
            string s = (slug ?? "").ToUpperInvariant();
            if (s.Contains("WIREGUARD")) return 10;
            if (s.Contains("UDP")) return 20;
            if (s.Contains("TCP")) return 30;
            if (s.Contains("IKEV")) return 40;
            return 90;
        }

        private static void OnDedicatedIpChanged()
        {
            // Acts only when a dedicated IP connection is shown as On or Mid and the IP has gone.
            // A Cancel already in progress is left alone.
            if (!IsDedicated || DedicatedIpService.HasIp || IsStopping) return;
            ConnectPhase state = ConnectionStateService.State;
            if (state != ConnectPhase.On && state != ConnectPhase.Mid) return;

            VpnLog.Write("The dedicated IP was released while in use - disconnecting", "Warning");
            _ = EndDedicatedAsync();
        }

        private static async Task EndDedicatedAsync()
        {
            await StopAsync();
            // Error is set after the stop, so the user sees why the connection ended instead of a
            // plain Disconnected.
            Fail("Your dedicated IP has ended.");
        }

        private static async Task<string> DialAsync(VPNProperties properties, int attempt)
        {
            // Per attempt. The manager survives across connects, so a single latch would
            // fire the first time any attempt happened to use OpenVPN and then accuse
            // every attempt after it of leaving a process behind.
            _usedOpenVpn = false;
            // Counts the openvpn processes already running before this dial. Only processes above
            // this baseline are treated as left behind by the dial.
            _openVpnBaseline = CountOpenVpn();

            _dialAttempt = attempt;
            // Kept at MaxValue until Connect returns, so the two-second grace in WatchAsync cannot
            // elapse before the dial has actually been sent.
            _dialSentUtc = DateTime.MaxValue;
            // Snapshots the SDK event count for this dial. The watchdog compares against it to
            // tell a dial the SDK dropped silently (count unchanged) from one still producing
            // events.
            Interlocked.Exchange(ref _eventsAtDial, Interlocked.Read(ref _sdkEvents));
            _dialing = true;
            try
            {
                await Task.Run(() => _manager.Connect(properties));
            }
            catch (Exception ex)
            {
                _dialing = false;
                VpnLog.Write("The SDK refused the dial: " + ex.Message, "Error");
                return FailureReason(ex.Message);
            }

            _dialSentUtc = DateTime.UtcNow;
            return null;
        }

        /// <summary>
        /// Refreshes the VPN account from the backend and hands the stored
        /// credentials to the SDK. Returns a message for the user when there are none.
        /// </summary>
        private static async Task<string> ApplyCredentialsAsync(bool force)
        {
            await RefreshVpnAccountAsync(force);

            if (!VpnCredentialsManager.HasValidCredentials())
                VpnCredentialsManager.TryRehydrateCredentials();

            string username = VpnCredentialsManager.GetUsername();
            string password = VpnCredentialsManager.GetPassword();

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                return "Your VPN account is missing on this PC. Sign out and sign in again.";

            Credentials credentials = AtomHelper.BuildVpnCredentials(username, password);
            await Task.Run(() => _manager.Credentials = credentials);
            VpnLog.Write("VPN account " + credentials.Username, "Info");
            return null;
        }

        /// <summary>Asks the server for the account to use now.</summary>
        private static async Task RefreshVpnAccountAsync(bool force)
        {
            string token = AuthTokenManager.CurrentToken;

            if (string.IsNullOrEmpty(token))
            {
                VpnLog.Write("VPN account not refreshed - no sign-in token, using the stored copy", "Warning");
                return;
            }

            // Back-to-back connects within five minutes reuse the stored account.
            if (!force && DateTime.UtcNow - SubscriptionService.LastVpnAccountRefreshUtc < TimeSpan.FromMinutes(5)
                && VpnCredentialsManager.HasValidCredentials())
                return;

            try
            {
                Task<Models.UserResponse> fetch = new SubscriptionService().GetCurrentUserAsync(token);
                if (!Equals(await Task.WhenAny(fetch, Task.Delay(8000)), fetch))
                {
                    VpnLog.Write("VPN account refresh timed out - using the stored copy", "Warning");
                    return;
                }
                await fetch;
                VpnLog.Write("VPN account from backend: " + (SubscriptionService.LastVpnAccountStatus ?? "no response"), "Info");
            }
            catch (Exception ex)
            {
                VpnLog.Write("VPN account refresh failed - using the stored copy: " + ex.Message, "Warning");
            }
        }

        private static Protocol Chosen(List<Protocol> protocols, string choice)
        {
            // Empty, AUTO and AUTOMATIC all mean no choice. The caller then falls back to speed
            // order.
            string key = (choice ?? "").Trim().ToUpperInvariant();
            if (key.Length == 0 || key == "AUTOMATIC" || key == "AUTO") return null;

            string slug = key.Contains("WIREGUARD") ? "WIREGUARD"
                        : key.Contains("TCP") ? "TCP"
                        : key.Contains("OPENVPN") ? "UDP"
                        : key.Contains("UDP") ? "UDP"
                        : key.Contains("IKEV") ? "IKEV"
                        : key;

            var pick = protocols.FirstOrDefault(p =>
                string.Equals(p.ProtocolSlug, slug, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.Name, choice, StringComparison.OrdinalIgnoreCase));

            // WireGuard can be listed under a different slug.
            if (pick == null && slug == "WIREGUARD")
                pick = protocols.FirstOrDefault(p => SpeedRank(p.ProtocolSlug) == 10);

            if (pick == null) VpnLog.Write("Protocol " + choice + " is not offered - using the automatic order", "Warning");
            return pick;
        }

        private static bool IsLegacy(string slug)
        {
            string s = (slug ?? "").ToUpperInvariant();
            return s.Contains("PPTP") || s.Contains("L2TP");
        }

        private static int SpeedRank(string slug)
        {
            string s = (slug ?? "").ToUpperInvariant();
            if (s.Contains("WIREGUARD")) return 10;
            if (s.Contains("UDP")) return 20;
            if (s.Contains("SSTP")) return 30;
            if (s.Contains("TCP")) return 40;
            if (s.Contains("IKEV")) return 50;
            if (s.Contains("IPSEC")) return 55;
            if (s.Contains("L2TP")) return 70;
            if (s.Contains("PPTP")) return 80;
            return 60;
        }

        /// <summary>
        /// Accepts the SDK's Connected event for the current attempt and closes a
        /// connection that belongs to one already cancelled.
        /// </summary>
        private static void OnConnected()
        {
            // A Connected for a dial that was cancelled or replaced is closed, not shown. The
            // disconnect waits until no newer dial is in flight.
            if (_dialAttempt != _attempt)
            {
                VpnLog.Write("SDK: connected, but that attempt was cancelled - closing it", "Warning");
                AtomHelper.DisconnectAndWaitAsync(10000, () => !_dialing, false);
                return;
            }

            _dialing = false;
            // Clears a stale expectation, so the next drop of this tunnel is treated as unexpected
            // and triggers a reconnect.
            AtomHelper.ExpectingDisconnect = false;
            AtomHelper.ClearSdkProblem();
            VpnLog.Write("SDK: connected to " + TargetName, "Info");
            // The resume record is written only when there is a target to name.
            if (IsDedicated || Target != null)
                RememberTunnel(IsDedicated ? "dedicated" : Target.Name);
            ConnectionStateService.Set(ConnectPhase.On);
            // Both helpers are fire-and-forget. They carry the token so they stop once this
            // connection is replaced.
            ReportLocationAsync(_attempt);
            VerifyTunnelAsync(_attempt);
        }

        /// <summary>
        /// Asks the SDK where the tunnel lands once it is up, so the dashboard reports
        /// the address a site will actually see. Retried, because the location may not
        /// be available yet while the connected event is being handled.
        /// </summary>
        private static async Task ReportLocationAsync(int attempt)
        {
            try
            {
                Location location = await ReadConnectedLocationAsync(attempt);
                // Dropped when a newer attempt or a drop happened during the up-to-17.5 s of
                // retries.
                if (attempt != _attempt || ConnectionStateService.State != ConnectPhase.On) return;

                if (location == null)
                {
                    VpnLog.Write("The SDK did not report the connected location", "Warning");
                    return;
                }

                VpnLog.Write("Exit IP " + location.Ip + (location.Country != null ? " in " + location.Country.Name : ""), "Info");
                Located?.Invoke(location);
            }
            catch (Exception ex)
            {
                VpnLog.Write("Connected location check failed: " + ex.Message, "Warning");
            }
        }

        private static async Task<Location> ReadConnectedLocationAsync(int attempt)
        {
            // The waits add up: first try at 0.5 s, then 2.5 s, 7.5 s and 17.5 s after Connected.
            foreach (int wait in new[] { 500, 2000, 5000, 10000 })
            {
                await Task.Delay(wait);
                if (attempt != _attempt) return null;

                Location location = await Task.Run(() =>
                {
                    try { return _manager.GetConnectedLocation(); }
                    catch (Exception ex) { VpnLog.Write("Connected location not available yet: " + ex.Message, "Info"); return null; }
                });

                if (location != null && !string.IsNullOrWhiteSpace(location.Ip))
                    return location;
            }
            return null;
        }

        /// <summary>
        /// Events flow whenever the SDK is told to stop - its own retries, an error, an
        /// old session being replaced - so they are checked against the app's state
        /// instead of deciding it.
        /// </summary>
        private static void OnDisconnected(DisconnectedEventArgs e)
        {
            bool cancelled = e != null && e.Cancelled;
            bool expected = AtomHelper.ExpectingDisconnect || cancelled;

            VpnLog.Write("SDK: disconnected" + (expected ? " as requested" : ""), "Info");
            // The expectation is consumed by this one event. A later unexpected drop is then
            // treated as a real drop.
            AtomHelper.ExpectingDisconnect = false;

            // An event for a connect that is still being prepared, or one that was
            // asked for while a dial is in flight, does not end the attempt.
            if (_pending > 0 || (expected && _dialing)) return;

            bool wasDialing = _dialing;
            _dialing = false;
            var state = ConnectionStateService.State;

            if (expected)
            {
                // An Error message already shown is kept, not overwritten by Off.
                if (state != ConnectPhase.Err) ConnectionStateService.Set(ConnectPhase.Off);
                return;
            }

            if (state == ConnectPhase.On)
            {
                VpnLog.Write("The tunnel dropped - reconnecting", "Warning");
                ConnectionStateService.Set(ConnectPhase.Mid);
                // Moves to Mid before reconnecting so the watchdog-style checks, which require
                // Mid, apply to the reconnect.
                ReconnectAfterDropAsync(_attempt);
                return;
            }

            // An unexpected close that arrives neither while On nor while dialling changes
            // nothing.
            if (wasDialing) Fail(TargetName + " closed the connection before it finished. Try again.");
        }

        /// <summary>
        /// Decides whether a dial error gets a silent retry, the next protocol or
        /// host, or ends the attempt with a message for the user.
        /// </summary>
        private static void OnDialError(DialErrorEventArgs e)
        {
            // When the SDK gives no message, the error code is used, followed by "unknown dial
            // error". With no code either, only those words remain.
            string message = !string.IsNullOrWhiteSpace(e?.Message) ? e.Message : (e?.Exception?.ErrorCode + " unknown dial error").Trim();
            VpnLog.Write("SDK dial error: " + message, "Error");

            // Errors from a dial made by an earlier attempt, or arriving while a new one is still
            // preparing, are ignored.
            if (_pending > 0 || _dialAttempt != _attempt) return;
            // An error after the dial has finished is handled only when an Error is already
            // showing.
            if (!_dialing && ConnectionStateService.State != ConnectPhase.Err) return;

            if (message.Contains("5120") && _redials < MaxRedials)
            {
                RedialAsync(_attempt, "The SDK was still starting");
                return;
            }

            // "No internet connection" while an adapter with a gateway is clearly up
            // gets a delayed retry.
            if (message.Contains("5041") && _redials < 2 &&
                NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                    n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))))
            {
                RedialLaterAsync(_attempt, 5000, "The SDK reported no internet while a network is up");
                return;
            }

            // The shared path is tried first. It returns false for a dedicated IP, which then
            // falls through to the next host.
            if (NextSharedProtocol(message))
            {
                RedialAsync(_attempt, Target?.Name + " failed with " + message + " on " + _primarySlug + " - trying the next protocol");
                return;
            }

            if (NextDedicatedHost(message))
            {
                RedialAsync(_attempt, "The dedicated server failed with " + message + " - trying the next protocol");
                return;
            }

            Fail(FailureReason(message));
        }

        /// <summary>Moves on while protocols remain, capped globally (not per dial).</summary>
        private static bool NextSharedProtocol(string error)
        {
            if (IsDedicated || _redials >= MaxRedials || _alternatives == 0 ||
                _failedProtocols.Count >= 2 || string.IsNullOrEmpty(_primarySlug)) return false;

            // These errors would fail the same way on any protocol, so the user sees them instead
            // of a retry.
            if (error.Contains("5041") || error.Contains("5104") || error.Contains("5109") ||
                error.IndexOf("auth", StringComparison.OrdinalIgnoreCase) >= 0) return false;

            _failedProtocols.Add(_primarySlug);
            return true;
        }

        /// <summary>
        /// A dedicated IP usually has several servers, and the first one picked may
        /// be one this network cannot reach. Errors that mean the account itself is
        /// wrong stay as they are; everything else gets the next host.
        /// </summary>
        private static bool NextDedicatedHost(string error)
        {
            // Stops at the last host. With 3 hosts, skip can reach 2 but not 3.
            if (!IsDedicated || _redials >= MaxRedials || _dedicatedSkip + 1 >= _dedicatedCount) return false;

            if (error.Contains("5030") ||   // not found
                error.Contains("5041") ||   // already connected
                error.Contains("5085") ||   // service locked - retrying is futile
                error.Contains("5109") ||   // authentication
                Regex.IsMatch(error, @"\b628\b")) return false;

            _dedicatedSkip++;
            return true;
        }

        private static void OnStateChanged(object sender, StateChangedEventArgs e)
        {
            Interlocked.Increment(ref _sdkEvents);
            if (e == null) return;
            // OpenVPN launching at any point during the dial marks it for the leftover-process
            // check.
            if (e.State == VPNState.OpenVpnLaunch) _usedOpenVpn = true;

            if (e.State != _lastState)
            {
                _lastState = e.State;
                VpnLog.Write("SDK state: " + e.State, "Info");
            }

            // Any state change counts as progress, including repeats of the same state that are
            // not logged.
            Progress();
        }

        private static void Progress() => Interlocked.Exchange(ref _lastProgressTicks, DateTime.UtcNow.Ticks);

        /// <summary>Ends an attempt that is going nowhere, which is what keeps the user off a
        /// Connecting screen that will never resolve.</summary>
        private static async Task WatchAsync(int attempt)
        {
            try
            {
                DateTime started = DateTime.UtcNow;
                Progress();
                bool hungUp;
                while (true)
                {
                    await Task.Delay(1000);
                    // The loop ends on its own once the attempt is replaced, a Cancel begins, or
                    // the phase leaves Mid (On, Off or Error).
                    if (attempt != _attempt || IsStopping || ConnectionStateService.State != ConnectPhase.Mid) return;

                    DateTime now = DateTime.UtcNow;

                    // The adapter is being installed - not the tunnel being slow.
                    // Don't start the clock until it has ended.
                    if (_installing) { started = now; Progress(); continue; }

                    // The SDK can drop a dial without raising DialError or Disconnected. When
                    // it is back to idle with no event since the dial, dial again rather than
                    // waiting the attempt out.
                    if (_dialing && _dialAttempt == attempt && _redials < MaxRedials &&
                        (now - _dialSentUtc) > TimeSpan.FromSeconds(2) &&
                        Interlocked.Read(ref _sdkEvents) == Interlocked.Read(ref _eventsAtDial) &&
                        await BoundedAsync(() =>
                            AtomHelper.TryGetStatus() == VPNStatus.Disconnected && !_manager.IsBusy,
                        3000, false) &&
                        attempt == _attempt && _dialing &&
                        Interlocked.Read(ref _sdkEvents) == Interlocked.Read(ref _eventsAtDial))
                    {
                        await RedialAsync(attempt, "The SDK did not take the dial");
                        return;
                    }

                    // Measured from the last Progress call. SDK state changes, preparation steps
                    // and redials all count.
                    bool stalled = (now - new DateTime(Interlocked.Read(ref _lastProgressTicks), DateTimeKind.Utc)) > TimeSpan.FromSeconds(StallSeconds);
                    hungUp = (now - started) > TimeSpan.FromSeconds(AttemptSeconds);
                    if (stalled || hungUp) break;
                }

                VpnLog.Write(hungUp
                    ? "Attempt ran past " + AttemptSeconds + " s - stopping it"
                    : "No progress for " + StallSeconds + " s - stopping the attempt", "Warning");

                // A dedicated dial that stalls moves to the next host instead of failing, provided
                // one is left.
                if (_dialing && IsDedicated && NextDedicatedHost("stalled"))
                {
                    await AtomHelper.DisconnectAndWaitAsync(10000, null, true);
                    if (attempt == _attempt)
                        await RedialAsync(attempt, "The dedicated server did not answer");
                    return;
                }

                // Invalidates the attempt before Fail, so late Connected or DialError events for
                // it are ignored or closed.
                _attempt++;
                bool wasDialingHung = _dialing;
                Fail(AtomHelper.DescribeSdkProblemForUser()
                    ?? (hungUp
                        ? "Could not connect after " + AttemptSeconds + " seconds. Try again."
                        : "The connection stopped responding. Check your network and try again."));

                if (wasDialingHung)
                {
                    // Waits until no new dial is in flight, so the close cannot hit a connect the
                    // user started in the meantime.
                    await AtomHelper.DisconnectAndWaitAsync(10000, () => !_dialing, false);
                    if (_usedOpenVpn) StopOrphanedOpenVpnAsync(_openVpnBaseline);
                }
            }
            catch (Exception ex)
            {
                VpnLog.Write("Attempt watchdog failed: " + ex.Message, "Warning");
            }
        }

        /// <summary>
        /// Stops tunnel services the SDK could not close. This goes through Windows
        /// elevation: the elevated process is a copy of this one with --stop-tunnels,
        /// which stops the services and exits without starting a client.
        /// </summary>
        private static async Task<bool> ForceStopTunnelsAsync()
        {
            List<string> before = AtomHelper.RunningTunnelServices();
            if (before.Count == 0) return false;

            VpnLog.Write("The SDK could not close " + string.Join(",", before) + " - stopping it directly", "Warning");
            try
            {
                // Re-launches this executable elevated with the service names as arguments.
                // UseShellExecute is required for the runas verb.
                ProcessStartInfo info = new ProcessStartInfo(System.Reflection.Assembly.GetExecutingAssembly().Location,
                    "--stop-tunnels " + string.Join(" ", before))
                { Verb = "runas", UseShellExecute = true };
                await Task.Run(() =>
                {
                    using (Process process = Process.Start(info))
                    {
                        // Waits at most 20 s for the elevated copy. The result is judged by the
                        // services, not by the exit code.
                        if (process != null) process.WaitForExit(20000);
                    }
                });
            }
            catch (Win32Exception ex)
            {
                VpnLog.Write("Stopping the tunnel directly was not allowed: " + ex.Message, "Warning");
                return false;
            }

            for (int i = 0; i < 20 && AtomHelper.RunningTunnelServices().Count > 0; i++)
                await Task.Delay(500);

            bool stopped = AtomHelper.RunningTunnelServices().Count == 0;
            VpnLog.Write(stopped ? "Tunnel stopped directly" : "The tunnel is still running after the direct stop", stopped ? "Info" : "Warning");
            return stopped;
        }

        /// <summary>A tunnel service the SDK thinks is gone is a session that never
        /// really closed. Left behind, the next attempt fails with 5120.</summary>
        private static async Task<bool> CloseStrayTunnelAsync(string when, int? attempt = null)
        {
            List<string> stray = AtomHelper.RunningTunnelServices();
            if (stray.Count == 0) return true;

            VpnLog.Write("Tunnel " + string.Join(",", stray) + " is running while the SDK reports no session (" + when + ") - closing it", "Warning");

            // Closed the normal way first.
            await AtomHelper.DisconnectAndWaitAsync(6000, null, true);
            for (int i = 0; i < 10 && AtomHelper.RunningTunnelServices().Count > 0; i++)
                await Task.Delay(500);

            // A connect that arrived during that wait owns the SDK from here on.
            if (attempt.HasValue && (attempt != _attempt || _dialing)) return false;

            if (AtomHelper.RunningTunnelServices().Count > 0)
            {
                try
                {
                    await Task.Run(() => _manager.Disconnect());
                }
                catch (Exception ex)
                {
                    VpnLog.Write("SDK disconnect for the stray tunnel failed: " + ex.Message, "Warning");
                }

                for (int i = 0; i < 16 && AtomHelper.RunningTunnelServices().Count > 0; i++)
                    await Task.Delay(500);
            }

            if (AtomHelper.RunningTunnelServices().Count == 0)
            {
                VpnLog.Write("Stray tunnel closed", "Info");
                return true;
            }

            // Must not stop anything that a later connect started before it ran.
            if (attempt.HasValue && (attempt != _attempt || _dialing)) return false;

            return await ForceStopTunnelsAsync();
        }

        /// <summary>
        /// Checks after an attempt has ended that no tunnel service outlived it. Two
        /// passes, so a service that lingers past the first check is still caught.
        /// </summary>
        private static async Task SweepStrayTunnelAsync(int attempt)
        {
            try
            {
                // Checks at 4 s and again 10 s later, 14 s after the attempt ends. It stops after
                // the first pass that finds a service.
                foreach (int wait in new[] { 4000, 10000 })
                {
                    await Task.Delay(wait);
                    var state = ConnectionStateService.State;
                    if (attempt != _attempt || _dialing || IsStopping ||
                        (state != ConnectPhase.Off && state != ConnectPhase.Err)) return;

                    if (AtomHelper.RunningTunnelServices().Count > 0)
                    {
                        // While set, PrepareAsync holds a new attempt for up to 40 s instead of
                        // dialling into the close.
                        _sweeping = true;
                        try { await CloseStrayTunnelAsync("after the attempt stopped", attempt); return; }
                        finally { _sweeping = false; }
                    }
                }
            }
            catch (Exception ex)
            {
                VpnLog.Write("Stray tunnel check failed: " + ex.Message, "Warning");
            }
        }

        /// <summary>True when an adapter that looks like a VPN tunnel is up.</summary>
        private static bool TunnelInterfaceUp() => TunnelInterfaces().Any();

        /// <summary>The adapters that look like a VPN tunnel and are up.</summary>
        internal static IEnumerable<NetworkInterface> TunnelInterfaces() =>
            NetworkInterface.GetAllNetworkInterfaces().Where(n =>
                n.OperationalStatus == OperationalStatus.Up &&
                (n.NetworkInterfaceType == NetworkInterfaceType.Ppp ||
                 Regex.IsMatch(n.Description ?? "", "WireGuard|Wintun|TAP-", RegexOptions.IgnoreCase)));

        /// <summary>
        /// Watches a connection shown as Connected and reacts when neither a tunnel
        /// service nor a tunnel adapter is left for two checks in a row.
        /// </summary>
        private static async Task VerifyTunnelAsync(int attempt)
        {
            try
            {
                int misses = 0;
                while (true)
                {
                    await Task.Delay(15000);
                    if (attempt != _attempt || ConnectionStateService.State != ConnectPhase.On) return;

                    // A stop or a redial in progress resets the count, so its brief gap is not
                    // taken as a dead tunnel.
                    if (IsStopping || _dialing) { misses = 0; continue; }

                    bool alive = await Task.Run(() => AtomHelper.RunningTunnelServices().Count > 0
                        || TunnelInterfaceUp());
                    misses = alive ? 0 : misses + 1;
                    // Two misses at 15 s intervals, so about 30 s without a tunnel before acting.
                    if (misses >= 2) break;
                }

                if (attempt != _attempt || ConnectionStateService.State != ConnectPhase.On) return;
                VpnLog.Write("Shown as protected but no tunnel is running - " + (_userStopped ? "marking disconnected" : "reconnecting"), "Warning");

                // After a manual disconnect, reconnecting here would go against the user.
                if (_userStopped)
                {
                    ConnectionStateService.Set(ConnectPhase.Off);
                    return;
                }

                ConnectionStateService.Set(ConnectPhase.Mid);
                ReconnectAfterDropAsync(attempt);
            }
            catch (Exception ex)
            {
                VpnLog.Write("Tunnel check failed: " + ex.Message, "Warning");
            }
        }

        /// <summary>
        /// After a drop, gives the SDK time for its own reconnect. Redials only if
        /// the SDK stayed idle without an event; otherwise fails the attempt if it
        /// is still not back after a further wait.
        /// </summary>
        private static async Task ReconnectAfterDropAsync(int attempt)
        {
            // Taken before the wait, so any SDK event in those 5 s shows the SDK is reconnecting
            // by itself.
            long events = Interlocked.Read(ref _sdkEvents);
            await Task.Delay(5000);
            if (attempt != _attempt || ConnectionStateService.State != ConnectPhase.Mid) return;

            if (!_dialing && Interlocked.Read(ref _sdkEvents) == events && _redials < MaxRedials)
            {
                await RedialAsync(attempt, "The SDK did not reconnect after the drop");
                return;
            }

            await Task.Delay(25000);
            // If the SDK was active, it gets a further 25 s, 30 s in all, before the drop is
            // reported.
            if (attempt == _attempt && ConnectionStateService.State == ConnectPhase.Mid && !_dialing)
                Fail("The connection dropped. You are no longer protected.");
        }

        private static async Task RedialLaterAsync(int attempt, int delayMs, string reason)
        {
            await Task.Delay(delayMs);
            // A redial scheduled this way is dropped if the user cancelled or the phase changed
            // during the delay.
            if (attempt == _attempt && ConnectionStateService.State == ConnectPhase.Mid)
                await RedialAsync(attempt, reason);
        }

        /// <summary>
        /// Dials the same target again after a short pause. The SDK's own post-login
        /// init can already be running, so it is waited on when it is there.
        /// </summary>
        private static async Task RedialAsync(int attempt, string reason)
        {
            // Cleared first, so events from the abandoned dial do not count as this attempt still
            // dialling.
            _dialing = false;
            _redials++;
            VpnLog.Write(reason + " - dialling again (" + _redials + " of " + MaxRedials + ")", "Warning");
            Progress();

            await Task.WhenAny(AtomHelper.SdkReady, Task.Delay(5000));
            await Task.Delay(500);

            if (attempt == _attempt)
                await (IsDedicated ? ConnectDedicatedAsync(redial: true) : ConnectAsync(Target, redial: true));
        }

        /// <summary>Maps the SDK's error codes to something a user can act on. Raw codes
        /// and exception text stay in the log.</summary>
        private static string FailureReason(string sdkError)
        {
            string e = sdkError ?? "";

            // Dedicated-only meanings are checked first, because the same codes mean something
            // else for a shared server.
            if (IsDedicated)
            {
                if (e.Contains("5030"))
                {
                    // The next connect refreshes the VPN account from the backend.
                    SubscriptionService.ExpireVpnAccountRefresh();
                    return "Your dedicated IP isn't linked to this device yet. Sign out and back in.";
                }
                if (e.Contains("5070") || e.Contains("5085") || e.Contains("5126"))
                    return "Your dedicated IP server can't be reached. Try again or contact support.";
                if (e.Contains("5127"))
                    return "Your dedicated IP server isn't responding. Try another protocol.";
                if (e.Contains("5202") || e.Contains("5042"))
                    return "This protocol isn't available for your dedicated IP.";
                if (Regex.IsMatch(e, @"\b628\b"))
                    return "Your dedicated IP is in use on another device.";
            }

            if (e.Contains("5104"))
                return "An earlier connection attempt was still running. Try again.";

            if (e.Contains("5120"))
                return "Lanratra is still starting up. Try again in a few seconds.";

            if (e.Contains("5109") || e.IndexOf("auth", StringComparison.OrdinalIgnoreCase) >= 0)
                return "The VPN server did not accept your account. Contact support if it keeps happening.";

            if (e.Contains("5110") || e.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0)
                return "The connection timed out. Check your network and try again.";

            if (e.Contains("TAP") || e.IndexOf("adapter", StringComparison.OrdinalIgnoreCase) >= 0 ||
                e.IndexOf("driver", StringComparison.OrdinalIgnoreCase) >= 0)
                return "The network adapter is missing. Reinstall Lanratra to repair it.";

            if (e.IndexOf("internet", StringComparison.OrdinalIgnoreCase) >= 0 ||
                e.IndexOf("network", StringComparison.OrdinalIgnoreCase) >= 0)
                return "No internet connection.";

            return AtomHelper.DescribeSdkProblemForUser() ?? TargetName + " is not responding. The server may be under maintenance.";
        }

        private static readonly string LastTunnelFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanratraVPN", "last_tunnel.txt");

        private static string _primarySlug;
        private static int _alternatives;
        private static volatile bool _sweeping;

        /// <summary>Handed from the startup check to the UI.</summary>
        private static string _pendingResume;

        /// <summary>The target the app was on when it closed, or null if there is nothing
        /// to resume. Cleared on first read so it cannot fire twice.</summary>
        internal static string TakePendingResume()
        {
            // Reads and clears in one step, so two callers cannot both resume.
            return Interlocked.Exchange(ref _pendingResume, null);
        }

        /// <summary>Records the open tunnel so one closed without cancelling it can be
        /// re-established. Deliberately kept across a reboot - that is the restart case.</summary>
        private static void RememberTunnel(string target)
        {
            try
            {
                // The file stays in AppData on purpose, so a restart can resume the tunnel.
                // Failure is only logged.
                if (target == null) File.Delete(LastTunnelFile);
                else File.WriteAllText(LastTunnelFile, target);
            }
            catch (Exception ex) { VpnLog.Write("Could not record the open tunnel: " + ex.Message, "Warning"); }
        }

        /// <summary>Fires on the UI thread when the app was closed without cancelling, so
        /// the dashboard can show Connecting instead of Disconnected while it reconnects.</summary>
        internal static event Action ResumeRequested;

        private static async Task CloseLeftoverTunnelAsync()
        {
            try
            {
                // Give the SDK's post-login init and the adapter service a moment to start.
                await Task.Delay(1500).ConfigureAwait(false);

                VPNStatus? status = AtomHelper.TryGetStatus();
                VPNState wasConnected;
                // An SDK that cannot report its state counts as Idle.
                try { wasConnected = _manager.VPNConnectionState; }
                catch { wasConnected = VPNState.Idle; }

                // A session is live when a tunnel service still runs, or when the SDK
                // holds a state and reports connected, connecting or reconnecting.
                var tunnels = AtomHelper.RunningTunnelServices();
                // A running tunnel service alone is enough. SDK state counts only together with a
                // connected-like status.
                bool live = tunnels.Count > 0 ||
                            (wasConnected != VPNState.Idle &&
                             (status == VPNStatus.Connected || status == VPNStatus.Reconnecting || status == VPNStatus.Connecting));

                if (!live)
                {
                    // Stale kill switch rules are lifted only when the SDK is clearly idle and
                    // disconnected, never when the status is unknown.
                    if (wasConnected == VPNState.Idle && status == VPNStatus.Disconnected)
                        await ClearStaleKillSwitchAsync().ConfigureAwait(false);
                    VpnLog.Write("SDK health at startup: " + AtomHelper.DescribeSdkHealth(), "Info");
                    return;
                }

                bool ready = await Task.WhenAny(AtomHelper.SdkReady, Task.Delay(30000)).ConfigureAwait(false) == AtomHelper.SdkReady;
                VpnLog.Write("SDK health at startup: " + AtomHelper.DescribeSdkHealth() +
                             (ready ? "" : ", link not confirmed within 30 s"), "Info");

                VpnLog.Write("A VPN session from a previous run is still open (" +
                             status + ", tunnels: " +
                             (tunnels.Count == 0 ? "none" : string.Join(",", tunnels)) + ") - closing it", "Warning");

                // The first close passes false. The retry after the SDK is ready passes true.
                bool closed = await AtomHelper.DisconnectAndWaitAsync(6000, null, false).ConfigureAwait(false);

                // The tunnel services can finish exiting after the SDK reports disconnected.
                for (int i = 0; i < 16 && AtomHelper.RunningTunnelServices().Count > 0; i++)
                    await Task.Delay(500).ConfigureAwait(false);

                var remaining = AtomHelper.RunningTunnelServices();
                if (remaining.Count > 0)
                {
                    VpnLog.Write("Previous tunnel survived the first close - trying again", "Warning");
                    await Task.WhenAny(AtomHelper.SdkReady, Task.Delay(15000)).ConfigureAwait(false);
                    closed = await AtomHelper.DisconnectAndWaitAsync(8000, null, true).ConfigureAwait(false);
                    for (int i = 0; i < 16 && AtomHelper.RunningTunnelServices().Count > 0; i++)
                        await Task.Delay(500).ConfigureAwait(false);
                    remaining = AtomHelper.RunningTunnelServices();
                }

                if (remaining.Count > 0 && await CloseStrayTunnelAsync("at startup").ConfigureAwait(false))
                    remaining = AtomHelper.RunningTunnelServices();

                VpnLog.Write(remaining.Count == 0
                    ? (closed ? "Previous VPN session closed" : "Previous VPN session did not confirm closing, but no tunnel is running")
                    : "Previous tunnel still running after disconnect: " + string.Join(",", remaining),
                    remaining.Count == 0 ? "Info" : "Warning");

                // Only hand the target back when the close succeeded. Resuming over a
                // tunnel this could not close would dial on top of an open session.
                string wanted = File.Exists(LastTunnelFile) ? File.ReadAllText(LastTunnelFile).Trim() : null;
                // A resume is offered only when no tunnel service remains. The file is read only
                // after a session was found open, so a clean start never resumes.
                if (!string.IsNullOrEmpty(wanted) && remaining.Count == 0)
                {
                    VpnLog.Write("The app closed while connected to " + wanted + " - reconnecting", "Info");
                    _pendingResume = wanted;
                    // Show Connecting straight away.
                    OnUi(() => ResumeRequested?.Invoke());
                }

                await Task.Delay(1500).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                VpnLog.Write("Startup VPN session check failed: " + ex.Message, "Warning");
            }
        }

        /// <summary>Removes an earlier session's kill switch rules without a tunnel up.</summary>
        internal static Task LiftKillSwitchAsync()
        {
            return ClearStaleKillSwitchAsync();
        }

        /// <summary>
        /// Lifts kill switch rules left by an earlier session. Never called while a
        /// session is wanted, because it would take the live kill switch down with it.
        /// </summary>
        private static async Task ClearStaleKillSwitchAsync()
        {
            try
            {
                // A null task from the SDK means there is nothing to wait on, and nothing is
                // logged.
                Task clear = _manager.DisableIKS();
                if (clear == null) return;

                if (await Task.WhenAny(clear, Task.Delay(5000)).ConfigureAwait(false) != clear)
                {
                    VpnLog.Write("Clearing kill switch rules from earlier sessions did not finish within 5 s", "Warning");
                    return;
                }

                VpnLog.Write(clear.IsFaulted
                    ? "Could not clear kill switch rules from earlier sessions: " + clear.Exception?.GetBaseException().Message
                    : "Kill switch rules from earlier sessions cleared", clear.IsFaulted ? "Warning" : "Info");
            }
            catch (Exception ex)
            {
                VpnLog.Write("Could not clear kill switch rules from earlier sessions: " + ex.Message, "Warning");
            }
        }

        /// <summary>
        /// Closes OpenVPN processes a dial left behind. When more are running than
        /// before the dial and the SDK reports disconnected, the stop command is
        /// sent to the VPN service, not the process.
        /// </summary>
        private static async Task StopOrphanedOpenVpnAsync(int baseline)
        {
            try
            {
                await Task.Delay(5000).ConfigureAwait(false);

                int now = CountOpenVpn();
                // Sends the stop only when the number of processes grew past the baseline, no new
                // dial has started, and the SDK reports disconnected. Otherwise a live tunnel's
                // process could be stopped.
                if (now <= baseline || _dialing || AtomHelper.TryGetStatus() != VPNStatus.Disconnected) return;

                VpnLog.Write("OpenVPN still running after the attempt stopped (" + now + " process, " + baseline +
                    " before) - asking the VPN service to stop it", "Warning");

                using (ServiceController service = new ServiceController("AtomSDKService"))
                    service.ExecuteCommand(StopOpenVpnCommand);
            }
            catch (Exception ex)
            {
                VpnLog.Write("Could not stop the leftover OpenVPN process: " + ex.Message, "Warning");
            }
        }

        private static int CountOpenVpn()
        {
            Process[] found = Process.GetProcessesByName("openvpn");
            // Only the count is needed, so each handle is released right away.
            foreach (Process p in found) p.Dispose();
            return found.Length;
        }

        /// <summary>
        /// Runs a reporting call that has been seen to block and returns the fallback
        /// if it has not answered in time. The background task is observed when it
        /// finishes so a late exception does not go unretrieved.
        /// </summary>
        private static async Task<T> BoundedAsync<T>(Func<T> call, int timeoutMs, T fallback)
        {
            Task<T> task = Task.Run(call);
            // Task.Delay is never cancelled here, so a call that answers in time leaves a timer
            // running until timeoutMs elapses. That timer does no work.
            if (!Equals(await Task.WhenAny(task, Task.Delay(timeoutMs)), task))
            {
                // Touches the exception of a task that faults after the timeout, so it does not
                // surface later as an unobserved task exception. The caller has already moved on
                // with the fallback.
                task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                VpnLog.Write("The SDK did not answer within " + timeoutMs + " ms", "Warning");
                return fallback;
            }
            // Reached only when the call finished first, so Result does not block. A fault from
            // the call is rethrown here, wrapped in an AggregateException.
            return task.Result;
        }

        private static void OnUi(Action action)
        {
            Dispatcher ui = Application.Current?.Dispatcher;
            // With no application dispatcher, during shutdown for example, the SDK event is
            // dropped.
            if (ui == null) return;
            ui.BeginInvoke(new Action(() =>
            {
                // Catches here because an exception inside a BeginInvoke callback would otherwise
                // reach the dispatcher unhandled.
                try { action(); }
                catch (Exception ex) { VpnLog.Write("SDK event handling failed: " + ex.Message, "Error"); }
            }));
        }
    }
}
