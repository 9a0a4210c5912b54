/*
 * Measures the current network in a fixed sequence of checks and turns the results into a score, a
 * headline, a protocol choice, suggested actions and a plain-language summary. RunAsync hands the
 * work to a Runner, which calls the static helpers one step at a time: adapter inspection, an HTTP
 * connectivity probe, timed name lookups, a streamed download and TCP handshake timing. Each step
 * reads flags such as Online and CaptivePortal that earlier steps set. Progress for each check
 * goes through a callback posted back to the starting synchronization context, and the finished
 * report is stored in LastReport and saved through SafetyStore on the UI dispatcher. State shared
 * across runs is the in-flight task, which concurrent callers share, and a ten-minute cache of
 * per-country latencies. CurrentFacts and the action helpers combine that stored state with live
 * settings and the connection phase.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Lanratra.VPN.Helpers;
using Lanratra.VPN.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lanratra.VPN.Safety
{
    /// <summary>
    /// Runs the Pilot network check: what network the PC is on, whether the
    /// internet works, name lookups, stability, download speed, the fastest
    /// server location, which protocol suits the connection, and what can be
    /// turned on to protect it. No user data is sent anywhere.
    /// </summary>
    public static class PilotService
    {
        public const string KillSwitchNote = "If the VPN drops, Lanratra blocks the internet until it reconnects, so nothing leaves this PC unprotected.";

        /// <summary>
        /// Hosts resolved by the DNS check. Their lookup times are averaged, and each extra host
        /// adds one more parallel lookup inside the same three-second wait.
        /// </summary>
        private static readonly string[] DnsProbeHosts = { "www.microsoft.com", "www.google.com", "www.cloudflare.com" };
        /// <summary>
        /// Detail for the network check when the PC is on Wi-Fi but no SSID came back or the
        /// security type is unknown.
        /// </summary>
        private const string UnreadableWifi = "Couldn't read this Wi-Fi's security. Allow location for desktop apps to check it.";
        /// <summary>
        /// Shared by every check that is skipped offline, including the protocol check, so they all
        /// use the same wording.
        /// </summary>
        private const string Offline = "Skipped, you're offline";
        /// <summary>
        /// Upper bound on concurrent TCP probes in ProbeTargetsAsync. Each target can take two
        /// probes of up to 2.5 s each, so a larger cap finishes sooner but sends a bigger burst.
        /// </summary>
        private const int ParallelProbes = 6;

        /// <summary>
        /// Whitelist of keys that CurrentFacts copies from the saved facts. A stored key missing
        /// from this list is dropped, so a new fact must be added here before it can be read back.
        /// </summary>
        private static readonly string[] FactKeys =
        {
            "score", "headline", "network", "wifiSecurity", "wifiTrusted", "online", "captivePortal", "vpnConnected",
            "dnsMs", "webResponseMs", "downloadMbps", "pingMs", "jitterMs", "packetLossPercent",
            "fastestLocationName", "fastestLocationMs", "recommendedProtocol", "protocolReason",
            "killSwitch", "wifiGuard", "hoursProtectedLast7Days", "connectedLocation", "protocolSetting", "checkAgeMinutes"
        };

        /// <summary>One client for the web and download checks.</summary>
        private static readonly Lazy<HttpClient> Http = new Lazy<HttpClient>(() =>
        {
            // Built on the first use of Http.Value; Lazy defaults to thread-safe, one-time
            // creation. ApiClient.Initialize runs before the client is constructed.
            ApiClient.Initialize();
            // Redirects are not followed, so a network that redirects the connectivity probe
            // answers with a non-200 status, which MeasureWebAsync treats as a captive portal.
            // With cookies and decompression off, every probe is self-contained and the download
            // counts raw body bytes.
            var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None })
            {
                // This is only an outer ceiling. Each check cancels sooner through its own linked
                // source: 6 s for the web probe, and the limit plus one second for the download.
                Timeout = TimeSpan.FromSeconds(30)
            };
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", DeviceInfo.UserAgent);
            return http;
        });

        /// <summary>How long the server latencies we measured stay good enough to reuse.</summary>
        private static readonly TimeSpan LatencyFresh = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Task of the run in progress, or of the last run. RunAsync returns it unchanged while
        /// Running is true.
        /// </summary>
        private static Task<PilotReport> _current;
        /// <summary>
        /// Token of that run. Once it is cancelled, Running reports false, so the next call starts
        /// a fresh run instead of handing back the cancelled one.
        /// </summary>
        private static CancellationToken _currentToken;

        /// <summary>Server latencies from the last check, so opening the page twice is instant.</summary>
        private static Dictionary<string, int> _latencies;
        /// <summary>
        /// Time _latencies was stored. CheckServersAsync reuses the map only while it is younger
        /// than LatencyFresh.
        /// </summary>
        private static DateTime _latenciesAtUtc;
        /// <summary>
        /// Whether _latencies was measured with the VPN on. A map taken through the tunnel is not
        /// reused for a direct connection, and a direct map is not reused through the tunnel.
        /// </summary>
        private static bool _latenciesOverVpn;

        /// <summary>
        /// Set at the end of every completed run, quick or full. A cancelled run leaves both
        /// properties unchanged.
        /// </summary>
        public static PilotReport LastReport { get; private set; }
        /// <summary>
        /// Only non-quick runs set this, so it keeps the latest report that includes a download
        /// measurement.
        /// </summary>
        public static PilotReport LastFullReport { get; private set; }

        /// <summary>A check is in flight, so opening the page can share it instead of starting another.</summary>
        public static bool Running
        {
            // All three must hold: a task exists, it has not finished, and its token is not
            // cancelled.
            get { return _current != null && !_current.IsCompleted && !_currentToken.IsCancellationRequested; }
        }

        /// <summary>
        /// Returns a new list on each call, in the order the Runner fills the checks. The keys must
        /// match those passed to Runner.Set, which ignores unknown keys.
        /// </summary>
        public static List<PilotCheck> PlannedChecks()
        {
            return new List<PilotCheck>
            {
                Check("network", "Network safety"),
                Check("internet", "Internet access"),
                Check("dns", "Name lookups (DNS)"),
                Check("stability", "Ping and stability"),
                Check("speed", "Download speed"),
                Check("servers", "Fastest location"),
                Check("protocol", "Best protocol"),
                Check("protection", "Your protection")
            };
        }

        private static PilotCheck Check(string key, string title)
        {
            // Every check starts as Pending with the detail "Waiting" until its step calls Set.
            return new PilotCheck { Key = key, Title = title, State = PilotCheckState.Pending, Detail = "Waiting" };
        }

        /// <summary>
        /// A second check that starts while one is running is handed the
        /// running check rather than racing it and leaving two contradictory
        /// results behind.
        /// </summary>
        public static Task<PilotReport> RunAsync(Action<PilotCheck> progress, bool quick, CancellationToken token)
        {
            // When a run is shared, the new caller's progress callback and token are ignored.
            // Progress keeps going to the first caller's callback, and only the first token can
            // cancel the run.
            if (Running) return _current;
            // Stored before the run starts, so Running sees a cancellation of this token.
            _currentToken = token;
            // The Runner constructor captures SynchronizationContext.Current. Call this from the
            // thread that should receive the progress callbacks.
            _current = new Runner(progress, quick, token).RunAsync();
            return _current;
        }

        /// <summary>Safe to read at any time. It never writes Settings.</summary>
        public static Dictionary<string, object> CurrentFacts()
        {
            var facts = new Dictionary<string, object>();
            var data = SafetyStore.Data;
            // When nothing has been saved yet, only the live values added below are returned.
            if (data.LastFacts != null)
            {
                foreach (var key in FactKeys)
                {
                    object value;
                    // Nulls are skipped, and so are values still held as JSON tokens, so callers
                    // receive only plain values.
                    if (data.LastFacts.TryGetValue(key, out value) && value != null && !(value is JToken)) facts[key] = value;
                }
            }

            // These reflect the app as it is now, not as it was when the
            // last check ran.
            var settings = Lanratra.VPN.Properties.Settings.Default;
            // These overwrite any saved values under the same keys with the current setting or
            // state.
            facts["killSwitch"] = settings.KillSwitch;
            facts["wifiGuard"] = settings.AutoConnectUntrustedWifi;
            facts["vpnConnected"] = ConnectionStateService.State == ConnectPhase.On;
            facts["protocolSetting"] = ProtocolPreference.Current;
            // Rounded to one decimal; for example, 5 h 20 min of protection gives 5.3.
            facts["hoursProtectedLast7Days"] = Math.Round(SafetyStore.ProtectedLast7Days().TotalHours, 1);

            var location = ConnectedLocation();
            // Removed when not connected, so a location saved by an earlier check is never
            // reported as current.
            if (!string.IsNullOrEmpty(location)) facts["connectedLocation"] = location;
            else facts.Remove("connectedLocation");

            if (data.LastCheckUtc.HasValue)
            {
                // Whole minutes since the last check, truncated by the int cast and clamped at
                // zero if the clock moved back. For example, 90.7 minutes gives 90.
                facts["checkAgeMinutes"] = (int)Math.Max(0, (DateTime.UtcNow - data.LastCheckUtc.Value).TotalMinutes);
            }
            else facts.Remove("checkAgeMinutes");
            return facts;
        }

        /// <summary>
        /// The server the app is connected to, falling back to its country,
        /// or null when not connected.
        /// </summary>
        internal static string ConnectedLocation()
        {
            // Only the fully On phase counts; a connection that is still being set up returns
            // null.
            if (ConnectionStateService.State != ConnectPhase.On) return null;
            string place = ConnectionStateService.ServerName;
            if (string.IsNullOrWhiteSpace(place)) place = ConnectionStateService.ServerCountry;
            // Returns null when both the server name and the country are blank or whitespace.
            if (!string.IsNullOrWhiteSpace(place)) return place.Trim();
            return null;
        }

        public static bool TryParseAction(string key, out PilotAction action)
        {
            // For an unknown key this returns false, and action holds Connect only as a
            // placeholder that callers must not act on.
            switch (key)
            {
                case "connect": action = PilotAction.Connect; return true;
                case "wifiGuard": action = PilotAction.WifiGuard; return true;
                case "killSwitch": action = PilotAction.KillSwitch; return true;
                default: action = PilotAction.Connect; return false;
            }
        }

        public static string TitleFor(PilotAction action, PilotReport report)
        {
            switch (action)
            {
                case PilotAction.Connect:
                    // The location is named only when the report found one and its name is not
                    // empty.
                    return report != null && report.BestLocation != null && !string.IsNullOrEmpty(report.BestLocationName)
                        ? "Connect to " + report.BestLocationName
                        : "Connect Lanratra";
                case PilotAction.WifiGuard: return "Turn on Wi-Fi Guard";
                case PilotAction.KillSwitch: return "Turn on the kill switch";
                default: return "";
            }
        }

        /// <summary>Whether the action still means something, checked again at the moment it's clicked.</summary>
        public static bool StillUseful(PilotAction action)
        {
            // Reads the live settings, so a click made after the user changed the option elsewhere
            // is recognised as no longer needed.
            var s = Lanratra.VPN.Properties.Settings.Default;
            switch (action)
            {
                case PilotAction.KillSwitch: return !s.KillSwitch;
                case PilotAction.WifiGuard: return !s.AutoConnectUntrustedWifi;
                // Connect is useful only while the VPN is neither On nor Mid.
                case PilotAction.Connect: return !VpnBusy();
                default: return false;
            }
        }

        /// <summary>What to say straight away, while a connection is still being set up.</summary>
        public static string DoneText(PilotAction action)
        {
            switch (action)
            {
                case PilotAction.WifiGuard: return "Wi-Fi Guard is on.";
                // Returns null for Connect and for any other action not listed.
                case PilotAction.KillSwitch: return VpnBusy() ? "Kill switch on. It starts with your next connection." : "Kill switch is on.";
                default: return null;
            }
        }

        private static bool VpnBusy()
        {
            var phase = ConnectionStateService.State;
            // Mid counts as busy, so a click does not start a second connection while one is being
            // set up.
            return phase == ConnectPhase.On || phase == ConnectPhase.Mid;
        }

        /// <summary>Performs the action. Returns true when it opened the connect screen instead.</summary>
        public static bool Perform(PilotAction action, PilotReport report)
        {
            // Each setting is saved right away, so the change persists beyond this session.
            var settings = Lanratra.VPN.Properties.Settings.Default;
            switch (action)
            {
                case PilotAction.KillSwitch:
                    settings.KillSwitch = true;
                    settings.Save();
                    return false;
                case PilotAction.WifiGuard:
                    settings.AutoConnectUntrustedWifi = true;
                    settings.Save();
                    return false;
                case PilotAction.Connect:
                    // Nothing connects here directly; OpenConnect decides whether to navigate,
                    // toggle, or both.
                    return OpenConnect(report);
                default:
                    return false;
            }
        }

        private static bool OpenConnect(PilotReport report)
        {
            // Read once at the start. The delayed toggle below checks VpnBusy again before acting.
            bool needToConnect = !VpnBusy();
            var window = Application.Current != null ? Application.Current.MainWindow as MainContainerWindow : null;
            // Without a main window of the expected type, the connection is toggled directly, and
            // false is returned because no screen was opened.
            if (window == null)
            {
                if (needToConnect) ConnectionStateService.RequestToggle();
                return false;
            }
            // When a best location is known, it is handed over through
            // LocationsService.PendingPick and the main page is shown. No toggle is requested on
            // this path.
            if (needToConnect && report != null && report.BestLocation != null)
            {
                LocationsService.PendingPick = report.BestLocation;
                window.NavigateToMainVPNPage();
                return true;
            }
            window.NavigateToMainVPNPage();
            if (needToConnect)
            {
                // Queued at Loaded priority so it runs after the navigation has laid out the page.
                // VpnBusy is checked again in case the state changed in the meantime.
                window.Dispatcher.BeginInvoke(new Action(() => { if (!VpnBusy()) ConnectionStateService.RequestToggle(); }), DispatcherPriority.Loaded);
            }
            return true;
        }

        /// <summary>
        /// Lower-cases only the first character so a label reads well inside a sentence; for
        /// example, "Password protected (WPA2)" becomes "password protected (WPA2)". An empty label
        /// gives the unknown wording.
        /// </summary>
        private static string Lower(string s)
        {
            if (string.IsNullOrEmpty(s)) return "security type unknown";
            return char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// Whole number in the user's culture. Math.Round uses banker's rounding by default, so 2.5
        /// gives "2".
        /// </summary>
        private static string Ms(double value) { return Math.Round(value).ToString("0", CultureInfo.CurrentCulture); }

        private static string Mbps(double value)
        {
            // Below 10 one decimal is kept, so 7.46 gives "7.5". From 10 up the value is a whole
            // number, so 23.6 gives "24".
            return value < 10 ? Math.Round(value, 1).ToString("0.0", CultureInfo.CurrentCulture) : Math.Round(value).ToString("0", CultureInfo.CurrentCulture);
        }

        // ------------------------------------------------------------------
        // Measurements
        // ------------------------------------------------------------------

        private static readonly string[] VirtualMarkers = { "tap-windows", "wintun", "wireguard", "openvpn", "vpn", "virtual", "hyper-v", "vmware", "virtualbox", "loopback", "pseudo" };

        /// <summary>
        /// Result of DetectNetwork. Type is one of "Wi-Fi", "Ethernet", "Mobile data" or "Other
        /// network", and later code compares against these exact strings.
        /// </summary>
        private sealed class NetworkLink
        {
            public bool Online { get; set; }
            public string Type { get; set; }
        }

        /// <summary>
        /// Display form of a WifiNetwork, built by FromNetwork.
        /// </summary>
        private sealed class WifiInfo
        {
            public string Ssid { get; set; }
            public string SecurityText { get; set; }
            public bool Risky { get; set; }
            public bool Wep { get; set; }
        }

        /// <summary>Picks the physical network link from the instant OS state, so the first screen never waits on a Wi-Fi scan.</summary>
        private static NetworkLink DetectNetwork()
        {
            // Starts as offline with the generic type, and each early return keeps those values.
            var result = new NetworkLink { Online = false, Type = "Other network" };
            try
            {
                if (!NetworkInterface.GetIsNetworkAvailable()) return result;

                // An adapter counts only when it is up, is neither loopback nor tunnel, and has a
                // real gateway. This stops a connected adapter without a route from making the PC
                // look online.
                var live = NetworkInterface.GetAllNetworkInterfaces().Where(n =>
                    n.OperationalStatus == OperationalStatus.Up &&
                    n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    n.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                    HasGateway(n)).ToList();
                if (live.Count == 0) return result;
                result.Online = true;

                // The app's own tunnel and virtualisation adapters can also be
                // Up. Don't let one of those decide how we found the network.
                var physical = live.Where(n => !IsVirtual(n)).ToList();
                // If every live adapter looks virtual, those adapters are used anyway instead of
                // reporting nothing.
                var pool = physical.Count > 0 ? physical : live;

                // This order sets the priority when several adapters are live: Wi-Fi beats
                // Ethernet, which beats mobile broadband. When none of these match, Type stays
                // "Other network".
                if (pool.Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)) result.Type = "Wi-Fi";
                else if (pool.Any(IsEthernet)) result.Type = "Ethernet";
                else if (pool.Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Wwanpp || n.NetworkInterfaceType == NetworkInterfaceType.Wwanpp2)) result.Type = "Mobile data";
            }
            catch (Exception ex)
            {
                VpnLog.Write("Pilot network detection failed: " + ex.Message, "Warning");
                // A failure while enumerating adapters counts as online, so the later checks still
                // run and find out for themselves.
                result.Online = true;
            }
            return result;
        }

        private static bool HasGateway(NetworkInterface n)
        {
            try
            {
                // One gateway that is not the unspecified address, IPv4 or IPv6, is enough.
                foreach (var gateway in n.GetIPProperties().GatewayAddresses)
                {
                    var address = gateway.Address;
                    if (address != null && !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.IPv6Any)) return true;
                }
            }
            catch (NetworkInformationException) { }
            // False when there are no usable gateways, or when the adapter's properties couldn't
            // be read.
            return false;
        }

        private static bool IsVirtual(NetworkInterface n)
        {
            // Case-insensitive substring match over description and name. Any marker matches, so
            // an adapter whose name merely contains "vpn" also counts as virtual.
            string text = (n.Description + " " + n.Name).ToLowerInvariant();
            return VirtualMarkers.Any(text.Contains);
        }

        private static bool IsEthernet(NetworkInterface n)
        {
            // Only these wired types count as Ethernet. Any other type falls through to the
            // mobile-broadband test in DetectNetwork.
            switch (n.NetworkInterfaceType)
            {
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.Ethernet3Megabit:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.FastEthernetFx:
                case NetworkInterfaceType.GigabitEthernet:
                    return true;
                default:
                    return false;
            }
        }

        // ------------------------------------------------------------------
        // Wi-Fi security
        //
        // Pilot uses the same fields and wording as the Wi-Fi Guard page, so
        // "open network" means exactly one thing across the app.
        // ------------------------------------------------------------------

        private static WifiInfo ParseWifi(string output)
        {
            // Goes through FromNetwork, so a parsed result without an SSID gives null.
            return FromNetwork(WifiAutoConnect.Parse(output, false));
        }

        private static WifiInfo FromNetwork(WifiNetwork network)
        {
            // Returns null when there is no network or no SSID. The caller treats null as
            // unreadable Wi-Fi.
            if (network == null || string.IsNullOrEmpty(network.Ssid)) return null;
            return new WifiInfo
            {
                Ssid = network.Ssid,
                SecurityText = SecurityLabel(network),
                Risky = network.IsRisky,
                Wep = network.Security == WifiSecurity.Wep
            };
        }

        internal static string SecurityLabel(WifiNetwork network)
        {
            // A null authentication string becomes empty, so the Personal case falls through to
            // the plain "Password protected" label.
            string auth = (network.Authentication ?? "").ToUpperInvariant();
            switch (network.Security)
            {
                case WifiSecurity.Open: return "Open network, not encrypted";
                case WifiSecurity.Wep: return "WEP, an outdated lock that's easy to break";
                case WifiSecurity.Enterprise: return "Enterprise sign-in (WPA Enterprise)";
                case WifiSecurity.Personal:
                    // The tests run from most to least specific, because "WPA2" and "WPA3" both
                    // contain "WPA"; for example, "WPA2-PERSONAL" matches the WPA2 test before the
                    // plain WPA test. OWE comes first so an encrypted open network is not labelled
                    // as password protected.
                    if (auth.Contains("OWE")) return "Encrypted open network (OWE)";
                    if (auth.Contains("WPA3")) return "Password protected (WPA3)";
                    if (auth.Contains("WPA2")) return "Password protected (WPA2)";
                    if (auth.Contains("WPA")) return "Password protected (WPA)";
                    return "Password protected";
                default: return "Security type unknown";
            }
        }

        // ------------------------------------------------------------------
        // Connectivity, DNS
        //
        // Name lookups ask the DNS server directly and fall back to the
        // system resolver only when that fails. The check waits at most
        // three seconds for the lookups.
        // ------------------------------------------------------------------

        private struct WebResult { public bool Ok; public bool Captive; public double Ms; }

        /// <summary>
        /// Ok is set, with the elapsed time, when the test page answers 200 with its marker text.
        /// Captive is set when anything else answers or a TLS trust failure occurs. Neither is set
        /// on a timeout or any other failure.
        /// </summary>
        private static async Task<WebResult> MeasureWebAsync(CancellationToken token)
        {
            var result = new WebResult();
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Six-second cap. Reaching it does not fail the run; only the caller's own
                // cancellation is rethrown.
                cts.CancelAfter(6000);
                var watch = Stopwatch.StartNew();
                try
                {
                    // A random eight-character query value makes each request unique, so no cache
                    // along the way can answer in place of the network.
                    var request = new HttpRequestMessage(HttpMethod.Get, "http://www.msftconnecttest.com/connecttest.txt?pilot=" + Guid.NewGuid().ToString("N").Substring(0, 8));
                    request.Headers.ConnectionClose = true;   // one-shot probe: close now instead of lingering
                    // Also tells any cache on the path to pass the request through.
                    request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
                    using (var response = await Http.Value.SendAsync(request, cts.Token).ConfigureAwait(false))
                    {
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // The time includes reading the body and is taken before the checks below.
                        double ms = watch.Elapsed.TotalMilliseconds;
                        // Any other status, including a redirect because redirects are not
                        // followed, or a body without the expected text, marks a captive portal.
                        if (response.StatusCode == HttpStatusCode.OK && body != null && body.Contains("Microsoft Connect Test"))
                            { result.Ok = true; result.Ms = Math.Max(1, ms); }
                        else result.Captive = true;
                    }
                }
                catch (OperationCanceledException) { token.ThrowIfCancellationRequested(); }
                catch (HttpRequestException ex)
                {
                    // A TLS trust or secure-channel failure is treated as a portal intercepting
                    // the connection. Other request failures leave both flags false.
                    var web = ex.InnerException as WebException;
                    result.Captive = web != null && (web.Status == WebExceptionStatus.TrustFailure || web.Status == WebExceptionStatus.SecureChannelFailure);
                }
                catch (Exception ex)
                {
                    // Unexpected failures are logged and reported as unreachable, with both flags
                    // false.
                    VpnLog.Write("Pilot web check failed: " + ex.Message, "Warning");
                }
            }
            return result;
        }

        private static async Task<double> MeasureDnsAsync(CancellationToken token)
        {
            // Lookups run on the thread pool. After three seconds, or once all have finished,
            // results are taken from whichever completed and the rest are left running unobserved.
            var lookups = DnsProbeHosts.Select(host => Task.Run(() => TimeLookup(host))).ToList();
            // If the token is cancelled, the delay ends early and the next line throws.
            await Task.WhenAny(Task.WhenAll(lookups), Task.Delay(3000, token)).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();

            // Faulted and still-running lookups are excluded. For example, two that finished in 40
            // and 60 ms and one still running give 50.
            return LookupMs(lookups.Where(t => t.Status == TaskStatus.RanToCompletion).Select(t => t.Result));
        }

        /// <summary>
        /// Returns milliseconds, at least 1, or -1 on failure. A null answer from the direct query
        /// counts as a failure. Only an exception from it falls back to the system resolver, timed
        /// from a restarted stopwatch.
        /// </summary>
        private static double TimeLookup(string host)
        {
            var watch = Stopwatch.StartNew();
            try
            {
                return LeakTestService.QueryA(host) != null ? Math.Max(1, watch.Elapsed.TotalMilliseconds) : -1;
            }
            catch (Exception ex)
            {
                VpnLog.Write("Pilot DNS check: uncached lookup failed, using the system resolver: " + ex.Message, "Warning");
            }

            watch.Restart();
            // Any resolver error here also ends in -1.
            try { Dns.GetHostAddresses(host); return Math.Max(1, watch.Elapsed.TotalMilliseconds); }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Averages the lookups that came back. Returns -1 when every lookup
        /// that finished failed, and 0 when none finished in time.
        /// </summary>
        private static double LookupMs(IEnumerable<double> results)
        {
            var all = results.ToList();
            // Only positive times count. For example, [30, -1, 50] averages to 40, [-1, -1] gives
            // -1, and an empty list gives 0.
            var ok = all.Where(ms => ms > 0).ToList();
            if (ok.Count > 0) return ok.Average();
            return all.Count > 0 ? -1 : 0;
        }

        // ------------------------------------------------------------------
        // Speed
        //
        // One GET from the public Cloudflare speed-test endpoint (no account,
        // no payment, no personal data). Bytes are counted from the first
        // byte arriving, so the time it takes to connect doesn't count
        // against the download speed.
        // ------------------------------------------------------------------

        private static async Task<double> MeasureDownloadAsync(long bytes, int limitSeconds, CancellationToken token)
        {
            // Returns megabits per second, or 0 when the sample is unusable. The read loop stops
            // at limitSeconds measured from the start, so connection setup uses part of the time
            // budget even though it is left out of the rate.
            long received = 0;
            var watch = Stopwatch.StartNew();
            TimeSpan? firstByte = null;
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // One second of slack over the loop's own limit. The loop normally ends by its own
                // time check, and this cancellation fires only on a stalled read.
                cts.CancelAfter(TimeSpan.FromSeconds(limitSeconds + 1));
                HttpResponseMessage response = null;
                try
                {
                    // The bytes value asks the endpoint for a body of that size.
                    var request = new HttpRequestMessage(HttpMethod.Get, "https://speed.cloudflare.com/__down?bytes=" + bytes.ToString(CultureInfo.InvariantCulture));
                    request.Headers.ConnectionClose = true;
                    request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
                    // ResponseHeadersRead returns once the headers arrive, so the body can be read
                    // and timed in chunks instead of being buffered first.
                    response = await Http.Value.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode) return 0;

                    var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    var owned = response;
                    // Disposing the response on cancellation also ends a read that doesn't observe
                    // the token. The registration is removed when the using block ends.
                    using (cts.Token.Register(() => owned.Dispose()))
                    {
                        var buffer = new byte[65536];
                        while (watch.Elapsed.TotalSeconds < limitSeconds)
                        {
                            int read = await stream.ReadAsync(buffer, 0, buffer.Length, cts.Token).ConfigureAwait(false);
                            if (read <= 0) break;
                            // The rate is timed from the first chunk, not from the request.
                            if (firstByte == null) firstByte = watch.Elapsed;
                            received += read;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // A timeout of the linked source is swallowed, so the bytes counted so far
                    // still produce a rate. Only the caller's cancellation propagates.
                    token.ThrowIfCancellationRequested();
                }
                catch (Exception ex)
                {
                    token.ThrowIfCancellationRequested();
                    // When some data had already arrived, the error is not logged and the partial
                    // count is kept, for example when the response is disposed mid-read.
                    if (received == 0)
                    {
                        VpnLog.Write("Pilot download test failed: " + ex.Message, "Warning");
                        return 0;
                    }
                }
                finally
                {
                    if (response != null) response.Dispose();
                }
            }

            // Example: 10,000,000 bytes, with the first byte at 0.5 s and the loop ending at 4.5
            // s, give 80,000,000 bits over 4 s, which is 20 Mbps.
            double seconds = (watch.Elapsed - (firstByte ?? TimeSpan.Zero)).TotalSeconds;
            // With 100,000 bytes or fewer, or 0.2 s or less of transfer, the sample is too small
            // and 0 is returned.
            return received > 100000 && seconds > 0.2 ? (received * 8.0 / seconds) / 1000000.0 : 0;
        }

        // ------------------------------------------------------------------
        // Latency
        //
        // TCP connect time to port 443 or 80. ICMP ping gets blocked on a lot
        // of networks where TCP still connects. Only the handshake is timed;
        // no data is exchanged.
        // ------------------------------------------------------------------

        internal static async Task<int> ProbeAsync(string host, int timeoutMs, CancellationToken token)
        {
            // 0 means no answer. A blank host or an already cancelled token returns it at once.
            if (string.IsNullOrWhiteSpace(host) || token.IsCancellationRequested) return 0;
            // Started before the sockets are created, so the result includes their setup as well
            // as the handshake.
            var watch = Stopwatch.StartNew();
            var clients = new List<TcpClient>();
            var pending = new List<Task<bool>>();

            // Both handshakes race and the first success is taken. A slow
            // 443 can't hide a fast 80 that had already answered, and the
            // timeout bounds what we wait in total, not per port.
            foreach (int port in new[] { 443, 80 })
            {
                var client = new TcpClient();
                clients.Add(client);
                pending.Add(ConnectAsync(client, host, port));
            }

            bool answered = false;
            try
            {
                // If the token is cancelled, this delay completes early and the loop breaks as on
                // a timeout, so cancellation returns 0 instead of throwing.
                var deadline = Task.Delay(timeoutMs, token);
                while (pending.Count > 0)
                {
                    // A new list on each pass keeps the deadline among the awaited tasks while
                    // finished attempts drop out.
                    var finished = await Task.WhenAny(new List<Task>(pending) { deadline }).ConfigureAwait(false);
                    if (finished == deadline) break;
                    var attempt = (Task<bool>)finished;
                    pending.Remove(attempt);
                    // A failed attempt is removed and the loop waits for the other port. The first
                    // success ends the loop.
                    if (attempt.Result) { answered = true; break; }
                }
            }
            finally
            {
                // Closing every client also ends handshakes still pending, which makes their
                // ConnectAsync return false.
                foreach (var client in clients)
                {
                    try { client.Close(); } catch (Exception) { }
                }
            }
            // Elapsed time at the first success, never below 1 so it can't be confused with the 0
            // that means no answer.
            return answered ? Math.Max(1, (int)Math.Round(watch.Elapsed.TotalMilliseconds)) : 0;
        }

        private static async Task<bool> ConnectAsync(TcpClient client, string host, int port)
        {
            // A refused connection still counts as an answer, because the refusal itself made the
            // round trip. Any other error counts as no answer.
            try { await client.ConnectAsync(host, port).ConfigureAwait(false); return true; }
            catch (SocketException ex) { return ex.SocketErrorCode == SocketError.ConnectionRefused; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Best probe targets per country from the servers the app lists right
        /// now. Falls back to each location's advertised latency later.
        /// </summary>
        private static List<ProbeTarget> BuildTargets(List<Models.ServerLocation> rows)
        {
            var targets = new List<ProbeTarget>();
            try
            {
                // Only countries that appear among the listed rows get targets. Codes are
                // upper-cased for matching.
                var codes = new HashSet<string>(rows.Where(r => !string.IsNullOrEmpty(r.CountryCode)).Select(r => r.CountryCode.ToUpperInvariant()));
                // Maps trimmed row names to codes, ignoring case. A later row with the same name
                // overwrites an earlier one.
                var rowCodeByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in rows)
                {
                    if (!string.IsNullOrWhiteSpace(r.Name) && !string.IsNullOrEmpty(r.CountryCode)) rowCodeByName[r.Name.Trim()] = r.CountryCode.ToUpperInvariant();
                }

                // Objects are serialised to JSON so their fields can be read by name whatever
                // their type. Reference loops are skipped instead of throwing.
                var serializer = JsonSerializer.Create(new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });

                // The serialized country carries both slug and name, so its
                // slug maps to the row's country code through the name. City
                // objects only carry the slug.
                var codeBySlug = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var countries = AtomHelper.PeekCountries();
                if (countries != null)
                {
                    foreach (var raw in JArray.FromObject(countries, serializer).OfType<JObject>())
                    {
                        // Str tries these names in order and takes the first non-blank string
                        // value.
                        string slug = Str(raw, "CountrySlug", "countrySlug", "Slug", "slug", "Code", "code");
                        string name = Str(raw, "Name", "name");
                        string code;
                        if (!string.IsNullOrEmpty(slug) && !string.IsNullOrEmpty(name) &&
                            rowCodeByName.TryGetValue(name.Trim(), out code))
                        {
                            codeBySlug[slug.Trim()] = code;
                        }
                    }
                }

                var cities = AtomHelper.PeekCities();
                // Without city data there is nothing to probe, and the caller falls back to each
                // row's own latency.
                if (cities == null || cities.Count == 0) return targets;

                var hostsByCode = new Dictionary<string, List<string>>();
                foreach (var serialized in JArray.FromObject(cities, serializer).OfType<JObject>())
                {
                    string slug = Str(serialized, "CountrySlug", "countrySlug", "CountryCode", "countryCode");
                    if (string.IsNullOrWhiteSpace(slug)) continue;

                    string code;
                    if (!codeBySlug.TryGetValue(slug.Trim(), out code))
                    {
                        // A slug with no mapped country is tried as a code itself, with "UK"
                        // rewritten to the ISO code "GB".
                        code = slug.Trim().ToUpperInvariant();
                        if (code == "UK") code = "GB";
                    }
                    // Cities of countries missing from the current rows are dropped.
                    if (!codes.Contains(code)) continue;

                    string host = HostOf(serialized);
                    if (host == null) continue;

                    List<string> bucket;
                    if (!hostsByCode.TryGetValue(code, out bucket)) { bucket = new List<string>(); hostsByCode[code] = bucket; }
                    // A host that appears in several cities of one country is kept only once.
                    if (!bucket.Contains(host)) bucket.Add(host);
                }

                // No more than two hosts per country, so one country can't
                // dominate the budget.
                for (int slot = 0; slot < 2; slot++)
                {
                    // Two passes take every country's first host, then every country's second
                    // host. For example, A with hosts h1, h2, h3 and B with h4 give A/h1, B/h4,
                    // A/h2.
                    foreach (var entry in hostsByCode)
                        if (entry.Value.Count > slot) targets.Add(new ProbeTarget { Code = entry.Key, Host = entry.Value[slot] });
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged, and the targets gathered so far are returned.
                VpnLog.Write("Pilot could not list server hosts: " + ex.Message, "Warning");
            }
            return targets;
        }

        /// <summary>
        /// City objects don't all carry the same field: some only have a
        /// DataCenters list, some only Hostname. Walks the JSON so that doesn't
        /// matter, and keeps a name only if it looks like a real address.
        /// </summary>
        private static string HostOf(JObject city)
        {
            // Any property whose name contains "datacenter" or "data_center", in any case, is
            // scanned when it holds an array. The first entry with a valid address wins.
            foreach (var prop in city.Properties())
            {
                if (prop.Name.IndexOf("datacenter", StringComparison.OrdinalIgnoreCase) < 0 &&
                    prop.Name.IndexOf("data_center", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var list = prop.Value as JArray;
                if (list == null) continue;
                foreach (var dc in list.OfType<JObject>())
                {
                    string host = Str(dc, "IP", "Ip", "ip", "IPAddress", "IpAddress", "ipAddress", "PingIp", "Hostname", "HostName", "hostname", "Host", "host");
                    if (ValidHost(host)) return host.Trim();
                }
            }
            // Falls back to host fields on the city object itself, and returns null when none of
            // them is valid.
            string direct = Str(city, "PingIp", "Hostname", "HostName", "hostname");
            return ValidHost(direct) ? direct.Trim() : null;
        }

        private static bool ValidHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return false;
            IPAddress ip;
            // An IP literal is accepted as it is. Any other text must be a well-formed DNS host
            // name.
            if (IPAddress.TryParse(host.Trim(), out ip)) return true;
            return Uri.CheckHostName(host.Trim()) == UriHostNameType.Dns;
        }

        private static string Str(JObject obj, params string[] names)
        {
            foreach (var name in names)
            {
                JToken token;
                // JObject.TryGetValue with a string name is case-sensitive, which is why callers
                // pass case variants. Number, boolean and null tokens are skipped, not converted.
                if (!obj.TryGetValue(name, out token) || token == null || token.Type != JTokenType.String) continue;
                string value = (string)token;
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return null;
        }

        /// <summary>
        /// Probes with a low parallelism cap, so routers don't take the burst
        /// for a flood. Each target is probed twice and the faster answer kept.
        /// </summary>
        private static async Task<Dictionary<string, int>> ProbeTargetsAsync(List<ProbeTarget> targets, int deadlineMs, CancellationToken token)
        {
            // Keeps the lowest latency per country code across all of that country's hosts.
            // Concurrent probes merge their results through AddOrUpdate.
            var best = new ConcurrentDictionary<string, int>();
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (var gate = new SemaphoreSlim(ParallelProbes))
            {
                // One deadline covers the whole batch. Probes still queued or running when it
                // fires are cancelled, and their countries are simply absent from the result.
                cts.CancelAfter(deadlineMs);
                await Task.WhenAll(targets.Select(async target =>
                {
                    bool entered = false;
                    try
                    {
                        await gate.WaitAsync(cts.Token).ConfigureAwait(false);
                        // A slot is released only after a successful wait, so a cancelled wait
                        // never returns a slot it didn't take.
                        entered = true;
                        int first = await ProbeAsync(target.Host, 2500, cts.Token).ConfigureAwait(false);
                        // The second probe runs only when the first one answered.
                        int again = first > 0 ? await ProbeAsync(target.Host, 2500, cts.Token).ConfigureAwait(false) : 0;
                        // When both answered, the lower time wins, so 80 and 65 give 65. Otherwise
                        // Max picks the one that answered, or 0 when neither did.
                        int ms = first > 0 && again > 0 ? Math.Min(first, again) : Math.Max(first, again);
                        if (ms > 0) best.AddOrUpdate(target.Code, ms, (key, old) => Math.Min(old, ms));
                    }
                    catch (OperationCanceledException) { }
                    finally
                    {
                        if (entered) gate.Release();
                    }
                }).ToList()).ConfigureAwait(false);
            }
            // Per-target cancellations were swallowed above, so only the caller's cancellation
            // propagates here.
            token.ThrowIfCancellationRequested();
            VpnLog.Write("Pilot latency probe: " + best.Count + " of " + targets.Select(t => t.Code).Distinct().Count() + " locations answered", "Info");
            // Copied with a case-insensitive comparer, so row country codes match regardless of
            // case.
            return new Dictionary<string, int>(best, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One host to probe, tagged with the country code its latency counts toward.
        /// </summary>
        private sealed class ProbeTarget
        {
            public string Code { get; set; }
            public string Host { get; set; }
        }

        // ------------------------------------------------------------------
        // The run itself
        // ------------------------------------------------------------------

        private sealed class Runner
        {
            /// <summary>
            /// May be null, in which case Set updates the report without reporting anything.
            /// </summary>
            private readonly Action<PilotCheck> _progress;
            private readonly bool _quick;
            private readonly CancellationToken _token;
            /// <summary>
            /// Context of the thread that started the run. When it is null, progress is reported on
            /// whichever thread calls Set.
            /// </summary>
            private readonly SynchronizationContext _context;
            /// <summary>
            /// The report every step writes into, and which Decide reads at the end.
            /// </summary>
            private readonly PilotReport _r;

            public Runner(Action<PilotCheck> progress, bool quick, CancellationToken token)
            {
                _progress = progress;
                _quick = quick;
                _token = token;
                _context = SynchronizationContext.Current; // remember where we started so progress comes back there after awaits
                _r = new PilotReport { DateUtc = DateTime.UtcNow, Quick = quick, Checks = PilotService.PlannedChecks() };
            }

            private void Set(string key, PilotCheckState state, string detail)
            {
                // Unknown keys are ignored.
                var item = _r.Checks.FirstOrDefault(c => c.Key == key);
                if (item == null) return;
                item.State = state;
                // A null detail keeps the previous text.
                if (detail != null) item.Detail = detail;
                if (_progress == null) return;
                // The callback receives a copy, so later changes to the check can't alter what it
                // was given.
                var copy = item.Copy();
                // From another thread the callback is posted asynchronously. It is called directly
                // when already on the starting context, or when there is none.
                if (_context != null && SynchronizationContext.Current != _context)
                    _context.Post(_ => _progress(copy), null);
                else
                    _progress(copy);
            }

            public async Task<PilotReport> RunAsync()
            {
                // The steps run strictly in this order: later steps read the Online and
                // CaptivePortal flags set by earlier ones, and Decide uses every measurement.
                // ConfigureAwait(true) resumes on the starting context. A cancelled token throws
                // between steps, so the report is then neither stored nor saved.
                await CheckNetworkAsync().ConfigureAwait(true);
                _token.ThrowIfCancellationRequested();
                await CheckInternetAsync().ConfigureAwait(true);
                _token.ThrowIfCancellationRequested();
                await CheckDnsAsync().ConfigureAwait(true);
                _token.ThrowIfCancellationRequested();
                await CheckStabilityAsync().ConfigureAwait(true);
                _token.ThrowIfCancellationRequested();
                await CheckSpeedAsync().ConfigureAwait(true);
                _token.ThrowIfCancellationRequested();
                await CheckServersAsync().ConfigureAwait(true);
                _token.ThrowIfCancellationRequested();
                // CheckProtection and Decide run synchronously after the last await.
                CheckProtection();
                Decide();

                PilotService.LastReport = _r;
                if (!_quick) PilotService.LastFullReport = _r;
                SaveOnUi(_r.Facts());
                VpnLog.Write("Pilot check finished: score " + _r.Score + (_quick ? " (quick)" : ""), "Info");
                return _r;
            }

            private static void SaveOnUi(Dictionary<string, object> facts)
            {
                // SaveCheck runs on the UI dispatcher. From another thread it goes through a
                // blocking Invoke, so the save is finished before RunAsync returns.
                var dispatcher = Application.Current != null ? Application.Current.Dispatcher : null;
                if (dispatcher == null || dispatcher.CheckAccess()) SafetyStore.SaveCheck(facts);
                else dispatcher.Invoke(new Action(() => SafetyStore.SaveCheck(facts)));
            }

            // -- network safety --------------------------------------------

            private async Task CheckNetworkAsync()
            {
                Set("network", PilotCheckState.Running, "Measuring…");

                // Adapter enumeration runs on the thread pool, which keeps the calling thread
                // free.
                var link = await Task.Run(() => PilotService.DetectNetwork()).ConfigureAwait(true);
                _r.Online = link.Online;
                // Online comes only from the adapter scan. The internet check decides later
                // whether traffic actually gets through.
                _r.NetworkType = link.Online ? link.Type : "Offline";

                WifiNetwork wifi = null;
                // The Wi-Fi read is skipped when offline and on mobile data.
                if (link.Online && link.Type != "Mobile data") wifi = await ReadWifiAsync().ConfigureAwait(true);

                // When a Wi-Fi read came back, it must report OnWifi and either the adapter scan
                // said Wi-Fi or an SSID is known; so an Ethernet link with a reported SSID still
                // counts as Wi-Fi. Without a read, the adapter type alone decides.
                bool onWifi = wifi != null ? wifi.OnWifi && (link.Type == "Wi-Fi" || !string.IsNullOrEmpty(wifi.Ssid)) : link.Online && link.Type == "Wi-Fi";
                if (onWifi)
                {
                    var info = PilotService.FromNetwork(wifi);
                    _r.OnWifi = true;
                    // Overrides the adapter-based type whenever the Wi-Fi read decides.
                    _r.NetworkType = "Wi-Fi";
                    _r.WifiName = info != null ? info.Ssid : null;
                    _r.WifiSecurity = info != null ? info.SecurityText : "Security type unknown";
                    _r.WifiRisky = info != null && info.Risky;
                    _r.WifiWep = info != null && info.Wep;
                    // Unreadable when no SSID came back or the security type is unknown. In the
                    // no-SSID case WifiRisky and WifiWep stay false.
                    _r.WifiUnreadable = info == null || wifi.Security == WifiSecurity.Unknown;
                    _r.WifiTrusted = SafetyStore.IsTrusted(_r.WifiName);
                }

                // The order sets which message wins: offline first, then unreadable Wi-Fi, then
                // Wi-Fi with its security label, then a wired or other connection.
                if (!_r.Online) Set("network", PilotCheckState.Bad, "No internet connection");
                else if (_r.OnWifi && _r.WifiUnreadable) Set("network", PilotCheckState.Warning, UnreadableWifi);
                else if (_r.OnWifi) Set("network", _r.WifiRisky ? PilotCheckState.Warning : PilotCheckState.Good, "“" + _r.WifiName + "” · " + _r.WifiSecurity);
                else Set("network", PilotCheckState.Good, _r.NetworkType == "Ethernet" ? "Wired connection" : _r.NetworkType);
            }

            private async Task<WifiNetwork> ReadWifiAsync()
            {
                try
                {
                    // WifiAutoConnect.Current runs on the thread pool. If it takes longer than six
                    // seconds it is abandoned and null is returned.
                    var read = Task.Run(() => WifiAutoConnect.Current());
                    // A cancelled token ends the delay early, and the next line throws.
                    var finished = await Task.WhenAny(read, Task.Delay(6000, _token)).ConfigureAwait(true);
                    _token.ThrowIfCancellationRequested();
                    return finished == read ? read.Result : null;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    VpnLog.Write("Pilot could not read the Wi-Fi state: " + ex.Message, "Warning");
                    return null;
                }
            }

            private string SkipReason()
            {
                if (!_r.Online) return Offline;
                if (_r.CaptivePortal) return "Skipped, sign in to this network first";
                return "Skipped";
            }

            // -- internet access -------------------------------------------

            private async Task CheckInternetAsync()
            {
                if (!_r.Online) { Set("internet", PilotCheckState.Skipped, Offline); return; }

                Set("internet", PilotCheckState.Running, "Measuring…");
                var web = await PilotService.MeasureWebAsync(_token).ConfigureAwait(true);
                if (web.Ok)
                {
                    _r.WebMs = web.Ms;
                    // Over 1.5 s is a warning; for example, 1800 ms reads "Websites answer in 1800
                    // ms, slow".
                    Set("internet", web.Ms > 1500 ? PilotCheckState.Warning : PilotCheckState.Good,
                        "Websites answer in " + Ms(web.Ms) + " ms" + (web.Ms > 1500 ? ", slow" : ""));
                }
                else if (web.Captive)
                {
                    // Later steps read this flag and skip with the sign-in wording.
                    _r.CaptivePortal = true;
                    Set("internet", PilotCheckState.Bad, "This network wants you to sign in first");
                }
                else Set("internet", PilotCheckState.Bad, "Websites aren't reachable");
            }

            // -- name lookups ------------------------------------------------

            private async Task CheckDnsAsync()
            {
                if (!_r.Online) { Set("dns", PilotCheckState.Skipped, Offline); return; }

                Set("dns", PilotCheckState.Running, "Measuring…");
                double dns = await PilotService.MeasureDnsAsync(_token).ConfigureAwait(true);
                // A failure (-1) is stored as 0, the same as a timeout, and Decide penalises both.
                _r.DnsMs = Math.Max(0, dns);
                // The unclamped value is tested: -1 means every finished lookup failed, 0 means
                // none finished in time, and over 250 ms is a warning.
                if (dns < 0) Set("dns", PilotCheckState.Bad, "Lookups are failing");
                else if (dns == 0) Set("dns", PilotCheckState.Bad, "Lookups are timing out");
                else Set("dns", dns > 250 ? PilotCheckState.Warning : PilotCheckState.Good, Ms(dns) + " ms per lookup" + (dns > 250 ? ", slow" : ""));
            }

            // -- ping and stability ----------------------------------------

            private async Task CheckStabilityAsync()
            {
                // Skipped when offline or behind a portal, and SkipReason picks the wording.
                if (!_r.Online || _r.CaptivePortal) { Set("stability", PilotCheckState.Skipped, SkipReason()); return; }

                Set("stability", PilotCheckState.Running, "Measuring…");
                int probes = _quick ? 4 : 8;
                var samples = new List<double>();
                int lost = 0;
                for (int i = 0; i < probes; i++)
                {
                    _token.ThrowIfCancellationRequested();
                    // Each probe is a TCP handshake to a fixed public host with a 2.5 s timeout,
                    // and 0 counts as lost. The 120 ms pause spaces the probes apart.
                    int ms = await PilotService.ProbeAsync("1.1.1.1", 2500, _token).ConfigureAwait(true);
                    if (ms > 0) samples.Add(ms); else lost++;
                    await Task.Delay(120, _token).ConfigureAwait(true);
                }

                double jitter = 0;
                // Jitter is the mean absolute change between consecutive answered samples; for
                // example, 20, 30 and 25 ms give changes of 10 and 5, so 7.5 ms.
                for (int i = 1; i < samples.Count; i++) jitter += Math.Abs(samples[i] - samples[i - 1]);

                _r.StabilityMeasured = true;
                _r.PingMs = samples.Count > 0 ? samples.Average() : 0;
                _r.JitterMs = samples.Count > 1 ? jitter / (samples.Count - 1) : 0;
                // Example: 8 probes with 2 lost give 25%, which is Bad.
                _r.LossPercent = lost * 100.0 / Math.Max(1, samples.Count + lost);

                // Bad at 25% loss or with no replies at all. Warning for any loss or for jitter
                // over 30 ms. Good otherwise.
                var state = _r.LossPercent >= 25 || samples.Count == 0
                    ? PilotCheckState.Bad
                    : (_r.LossPercent > 0 || _r.JitterMs > 30) ? PilotCheckState.Warning : PilotCheckState.Good;
                Set("stability", state, samples.Count > 0
                    ? Ms(_r.PingMs) + " ms ping · " + Ms(_r.JitterMs) + " ms jitter" + (_r.JitterMs > 30 ? ", unsteady" : "") + " · " + Ms(_r.LossPercent) + "% lost" + (_r.LossPercent >= 25 ? ", unreliable" : _r.LossPercent > 0 ? ", unsteady" : "")
                    : "No replies, the network may be blocking traffic");
            }

            // -- download ----------------------------------------------------

            private async Task CheckSpeedAsync()
            {
                if (!_r.Online || _r.CaptivePortal) { Set("speed", PilotCheckState.Skipped, SkipReason()); return; }
                // A quick run never downloads, so DownloadMbps stays 0 and Decide neither
                // penalises nor mentions speed.
                if (_quick) { Set("speed", PilotCheckState.Skipped, "Skipped in the quick check"); return; }

                Set("speed", PilotCheckState.Running, "Measuring…");
                bool mobile = _r.NetworkType == "Mobile data";
                // Mobile data gets a smaller payload and a shorter limit: 5 MB within 4 s, instead
                // of 10 MB within 5 s.
                double mbps = await PilotService.MeasureDownloadAsync(mobile ? 5000000 : 10000000, mobile ? 4 : 5, _token).ConfigureAwait(true);
                _token.ThrowIfCancellationRequested();

                _r.DownloadMbps = mbps;
                // 0 is shown as a warning rather than as slow, because nothing usable was
                // measured. Under 5 Mbps is Bad and under 15 Mbps is a Warning.
                if (mbps <= 0) Set("speed", PilotCheckState.Warning, "Couldn't measure right now");
                else Set("speed", mbps < 5 ? PilotCheckState.Bad : (mbps < 15 ? PilotCheckState.Warning : PilotCheckState.Good),
                    Mbps(mbps) + " Mbps" + (mbps < 5 ? ", slow" : (mbps < 15 ? ", a bit slow" : "")));
            }

            // -- fastest location --------------------------------------------

            private async Task CheckServersAsync()
            {
                if (!_r.Online || _r.CaptivePortal) { Set("servers", PilotCheckState.Skipped, SkipReason()); return; }

                Set("servers", PilotCheckState.Running, "Measuring…");
                var dispatcher = Application.Current != null ? Application.Current.Dispatcher : null;

                // The server page may not have been opened yet. Make sure the
                // catalog has loaded, but never hold the whole check on it.
                if (LocationsService.All.Count == 0 && dispatcher != null && dispatcher.CheckAccess())
                {
                    // The catalog load starts only when the list is empty and this is the UI
                    // thread, and the check waits at most four seconds for it. A slower load keeps
                    // running while the check carries on with whatever rows exist.
                    try { await Task.WhenAny(LocationsService.LoadAsync(false), Task.Delay(4000, _token)).ConfigureAwait(true); }
                    catch (Exception ex) { VpnLog.Write("Pilot could not load locations: " + ex.Message, "Warning"); }
                    _token.ThrowIfCancellationRequested();
                }

                List<Models.ServerLocation> rows;
                // The rows are copied on the UI thread, through a blocking Invoke when called from
                // another thread.
                if (dispatcher == null || dispatcher.CheckAccess()) rows = LocationsService.All.ToList();
                else rows = dispatcher.Invoke<List<Models.ServerLocation>>(() => LocationsService.All.ToList());

                // Reuse a measurement that is still fresh and was taken over
                // the same kind of connection.
                bool overVpn = ConnectionStateService.State == ConnectPhase.On;
                Dictionary<string, int> measured = null;
                // Reused only when the map is non-empty, was taken in the same VPN state, and is
                // younger than ten minutes. Otherwise targets are built and probed again.
                if (_latencies != null && _latencies.Count > 0 && _latenciesOverVpn == overVpn && DateTime.UtcNow - _latenciesAtUtc < LatencyFresh)
                {
                    measured = _latencies;
                }
                else
                {
                    // Building the targets serialises the catalog, so it runs on the thread pool.
                    var targets = await Task.Run(() => PilotService.BuildTargets(rows)).ConfigureAwait(true);
                    _token.ThrowIfCancellationRequested();

                    if (targets.Count > 0)
                    {
                        // The probe batch gets 4 s in a quick run and 6 s in a full one.
                        measured = await PilotService.ProbeTargetsAsync(targets, _quick ? 4000 : 6000, _token).ConfigureAwait(true);
                        _token.ThrowIfCancellationRequested();
                        // An empty result is not cached, so the next run probes again instead of
                        // reusing nothing.
                        if (measured.Count > 0)
                        {
                            _latencies = measured;
                            _latenciesAtUtc = DateTime.UtcNow;
                            _latenciesOverVpn = overVpn;
                        }
                    }
                }

                Models.ServerLocation best = null;
                int bestMs = int.MaxValue;
                if (measured != null)
                {
                    foreach (var row in rows)
                    {
                        int ms;
                        // The strict less-than keeps the first row listed when several rows share
                        // the fastest country code.
                        if (!string.IsNullOrEmpty(row.CountryCode) && measured.TryGetValue(row.CountryCode, out ms) && ms > 0 && ms < bestMs)
                        { bestMs = ms; best = row; }
                    }
                }
                // If nothing answered, fall back to the latency the app already
                // has for each location rather than show nothing at all.
                if (best == null)
                {
                    // Falls back to each row's own Ms when no measured country matched any row.
                    foreach (var row in rows)
                        if (row.Ms > 0 && row.Ms < bestMs) { bestMs = row.Ms; best = row; }
                }

                if (best != null)
                {
                    _r.BestLocation = best;
                    _r.BestLocationName = best.Name;
                    _r.BestLatency = bestMs;
                    // Over 200 ms is a warning.
                    Set("servers", bestMs > 200 ? PilotCheckState.Warning : PilotCheckState.Good,
                        best.Name + ", " + bestMs.ToString(CultureInfo.CurrentCulture) + " ms away" + (bestMs > 200 ? ", far" : ""));
                }
                else Set("servers", PilotCheckState.Warning, "Couldn't reach the servers from here yet");
            }

            // -- protection ---------------------------------------------------

            private void CheckProtection()
            {
                _r.VpnConnected = ConnectionStateService.State == ConnectPhase.On;
                bool killSwitch = Lanratra.VPN.Properties.Settings.Default.KillSwitch;

                string text = _r.VpnConnected ? "VPN on" : "VPN off";
                if (!killSwitch) text += " · kill switch off";
                // Good only with both the VPN and the kill switch on. VPN on without the kill
                // switch is a Warning. VPN off is Bad whatever the kill switch setting.
                Set("protection", _r.VpnConnected ? (killSwitch ? PilotCheckState.Good : PilotCheckState.Warning) : PilotCheckState.Bad, text);
            }

            // -- the decision --------------------------------------------------

            private void Decide()
            {
                var r = _r;
                var settings = Lanratra.VPN.Properties.Settings.Default;

                // Online, but neither the web check nor the download got
                // through: that counts as no internet, so a dead network
                // can't score as running at full speed.
                bool noInternet = r.Online && !r.CaptivePortal && r.WebMs <= 0 && r.DownloadMbps <= 0;
                r.WebsitesUnreachable = noInternet;

                // Example: 12.5% loss (-12), 35 ms jitter (-8), 160 ms to the best location (-10),
                // 12 Mbps (-10), with good DNS and web times, give 60.
                int score = 100;
                if (!r.Online) score = 0;
                else
                {
                    if (r.CaptivePortal) score -= 45;
                    if (noInternet) score -= 60;
                    if (r.LossPercent >= 25) score -= 30;
                    else if (r.LossPercent > 0) score -= 12;
                    if (r.JitterMs > 60) score -= 15;
                    else if (r.JitterMs > 30) score -= 8;
                    // BestLatency stays 0 when no location was found, which costs nothing.
                    if (r.BestLatency > 250) score -= 18;
                    else if (r.BestLatency > 150) score -= 10;
                    // An unmeasured speed of 0 costs nothing.
                    if (r.DownloadMbps > 0)
                    {
                        if (r.DownloadMbps < 5) score -= 25;
                        else if (r.DownloadMbps < 15) score -= 10;
                    }
                    // A DNS time of 0, meaning the lookups failed or timed out, costs as much as a
                    // slow one.
                    if (r.DnsMs > 250 || r.DnsMs <= 0) score -= 8;
                    if (r.WebMs > 1500) score -= 8;
                    if (r.WifiRisky && !r.VpnConnected) score -= 10;
                }
                // The deductions can add up to more than 100, so the score is clamped to the range
                // 0 to 100.
                r.Score = Math.Max(0, Math.Min(100, score));

                // The first matching case wins. The open-Wi-Fi headline replaces only the good
                // headlines (score 60 or more), and only while the VPN is off.
                if (!r.Online) r.Headline = "You're offline";
                else if (r.CaptivePortal) r.Headline = "Sign in to this Wi-Fi first";
                else if (noInternet) r.Headline = "No internet on this network";
                else if (r.WifiRisky && !r.VpnConnected && r.Score >= 60) r.Headline = "Fast, but this open Wi-Fi isn't private";
                else if (r.Score >= 80) r.Headline = "Great for video calls and streaming";
                else if (r.Score >= 60) r.Headline = "Good for browsing and streaming";
                else if (r.Score >= 40) r.Headline = "Usable, but expect slow moments";
                else r.Headline = "This network is struggling";

                if (!r.Online)
                {
                    r.ProtocolName = "Automatic";
                    r.ProtocolReason = "";
                }
                else if (r.CaptivePortal || r.LossPercent >= 25 || r.WebMs <= 0)
                {
                    // A portal, heavy loss, or a failed web check picks OpenVPN with the reason
                    // about getting through restrictive networks. WebMs is 0 whenever the web
                    // check did not succeed.
                    r.ProtocolName = "OpenVPN";
                    r.ProtocolReason = "it gets through networks that block or disrupt other VPN protocols";
                }
                else if (r.LossPercent > 0 || r.JitterMs > 30)
                {
                    r.ProtocolName = "OpenVPN";
                    r.ProtocolReason = "it copes better with the unsteady connection we measured";
                }
                else
                {
                    r.ProtocolName = "WireGuard";
                    r.ProtocolReason = "it's the fastest choice on a steady network like this one";
                }

                // The protocol check is marked here, once the choice is made, because it has no
                // measurement of its own.
                if (r.Online) Set("protocol", PilotCheckState.Good, r.ProtocolName + ", because " + r.ProtocolReason);
                else Set("protocol", PilotCheckState.Skipped, PilotService.Offline);

                var current = ConnectionStateService.State;
                r.Actions = new List<PilotAction>();
                // Connect is offered only when the internet works and the VPN is neither On nor
                // Mid.
                if (r.Online && !r.CaptivePortal && !noInternet && current != ConnectPhase.On && current != ConnectPhase.Mid)
                    r.Actions.Add(PilotAction.Connect);
                // Wi-Fi Guard is offered on a Wi-Fi network that is not marked trusted, and only
                // while the setting is off.
                if (r.OnWifi && !r.WifiTrusted && !settings.AutoConnectUntrustedWifi)
                    r.Actions.Add(PilotAction.WifiGuard);
                if (!settings.KillSwitch)
                    r.Actions.Add(PilotAction.KillSwitch);

                // Summary: what was measured, spelt out like a person would.
                var parts = new List<string>();
                if (!r.Online)
                {
                    parts.Add("Your PC has no internet connection right now, so Lanratra can't connect either. Check Wi-Fi or your network cable.");
                }
                else
                {
                    if (r.OnWifi && r.WifiUnreadable)
                        parts.Add("You're on Wi-Fi, but Windows didn't share its security details. Allow location for desktop apps in Settings › Privacy & security › Location so Pilot can check it.");
                    else if (r.OnWifi)
                    {
                        string quoted = "“" + r.WifiName + "”";
                        // WEP is tested before WifiRisky, so its more specific wording wins.
                        if (r.WifiWep) parts.Add("You're on " + quoted + ", which uses WEP, an outdated lock that's easy to break.");
                        else if (r.WifiRisky) parts.Add("You're on " + quoted + ", an open Wi-Fi network: anyone nearby can see traffic that isn't encrypted.");
                        else parts.Add("You're on " + quoted + ": " + Lower(r.WifiSecurity) + ".");
                    }
                    else parts.Add("You're on " + (r.NetworkType == "Mobile data" ? "mobile data" : r.NetworkType == "Ethernet" ? "a wired connection" : r.NetworkType == "Other network" ? "a network connection" : r.NetworkType) + ".");

                    if (r.CaptivePortal) parts.Add("This network shows a sign-in page before letting you online. Open your browser, accept its terms, then connect Lanratra.");
                    else if (noInternet) parts.Add("Websites didn't answer, so this network isn't reaching the internet right now.");
                    else
                    {
                        var facts = new List<string>();
                        // Uses the whole-number formatter, so 7.46 Mbps reads "about 7 Mbps".
                        if (r.DownloadMbps > 0) facts.Add("downloads run at about " + Ms(r.DownloadMbps) + " Mbps");
                        // Packet loss is mentioned only when at least one ping answered, that is
                        // when PingMs is above 0.
                        if (r.PingMs > 0) facts.Add(r.LossPercent > 0 ? Ms(r.LossPercent) + "% of test packets were lost" : "no test packets were lost");
                        // When neither fact is available, such as a quick run with no replies, no
                        // sentence is added.
                        if (facts.Count > 0) parts.Add("We measured that " + string.Join(" and ", facts) + ".");
                    }
                }
                r.Summary = string.Join(" ", parts);

                // Recommendation: what to do about it, concretely.
                string to = string.Equals(ProtocolPreference.Current, r.ProtocolName, StringComparison.OrdinalIgnoreCase)
                    ? ""
                    : " To use it, choose " + r.ProtocolName + " in Settings › Protocol.";

                // The protocol hint is empty when the current preference already matches the
                // chosen protocol, compared without regard to case. noInternet is tested first,
                // and the location recommendation needs a named best location and no portal.
                if (noInternet) r.Recommendation = "Websites aren't answering on this network. Restart your router or switch to another network, then run the check again.";
                else if (!string.IsNullOrEmpty(r.BestLocationName) && r.Online && !r.CaptivePortal)
                    r.Recommendation = r.BestLocationName + " is the fastest location from this network (" + r.BestLatency.ToString(CultureInfo.CurrentCulture) + " ms). Use " + r.ProtocolName + " here, because " + r.ProtocolReason + "." + to;
                else if (r.CaptivePortal) r.Recommendation = "Sign in to the Wi-Fi first, then run the check again.";
                else if (!r.Online) r.Recommendation = "Reconnect to the internet, then run the check again.";
                else r.Recommendation = "Use " + r.ProtocolName + " here, because " + r.ProtocolReason + "." + to;
            }
        }
    }
}
