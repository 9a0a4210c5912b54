/*
 * Watches for Wi-Fi changes and, when the machine joins a network that isn't trusted, asks
 * ConnectionStateService to switch the VPN on. Address-change events feed CheckAsync, which
 * coalesces bursts into delayed single checks. CheckOnceAsync reads the current network from netsh
 * and adapter state and hands each newly joined network to Decide on the UI dispatcher.
 * OnStateChanged tracks the connection phase and pauses the guard after a user-initiated
 * disconnect, keyed to the network at that moment. The pause lifts on reconnecting, a failed
 * attempt, joining a different network, or a change to the auto-connect setting, and all pause and
 * network fields are guarded by Gate.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Lanratra.VPN.Safety;

namespace Lanratra.VPN.Services
{
   
    internal static class WifiAutoConnect
    {
        /// <summary>
        /// Key used for a joined network that reported no SSID, so such a network still counts as a
        /// change from having no Wi-Fi.
        /// </summary>
        private const string HiddenKey = "\0hidden";
        /// <summary>
        /// Set to 1 by the first Start; later calls return at once.
        /// </summary>
        private static int _started;

      
        /// <summary>
        /// _checking is 1 while a CheckAsync loop runs; _again records that another check was asked
        /// for in the meantime.
        /// </summary>
        private static int _checking;
        private static int _again;
        /// <summary>
        /// Key of the last network seen: the SSID, HiddenKey, or null when off Wi-Fi. _paused and
        /// _pausedKey hold a pause and the network it was made on.
        /// </summary>
        private static string _lastKey;     
        private static bool _paused;        
        private static string _pausedKey;   
        private static readonly object Gate = new object();

      
        /// <summary>
        /// Last phase seen by OnStateChanged, so repeats of the same phase are ignored.
        /// _userStopping marks that a stop was seen while the engine was stopping.
        /// </summary>
        private static ConnectPhase _phase = ConnectPhase.Off;
        private static bool _userStopping;

      
        /// <summary>
        /// Raised after the pause state changes, on whichever thread made the change.
        /// </summary>
        internal static event EventHandler Changed;

        internal static bool IsPaused { get { lock (Gate) return _paused; } }

        internal static void Start()
        {
            // Wiring happens once. _phase is seeded from the current state so the first
            // OnStateChanged compares against the real phase.
            if (Interlocked.Exchange(ref _started, 1) != 0)
                return;

            _phase = ConnectionStateService.State;
            // Loads the trusted networks now, and with them SafetyStore's record of protected time.
            _ = SafetyStore.Data;
            // Every address change schedules a check. The returned task is discarded, so failures
            // are only logged inside CheckOnceAsync.
            NetworkChange.NetworkAddressChanged += (s, e) => { _ = CheckAsync(); };
            ConnectionStateService.Changed += OnStateChanged;
            Properties.Settings.Default.PropertyChanged += OnSettingChanged;
            _ = CheckAsync();
        }

       
        /// <summary>
        /// Clears a pause and notifies listeners; does nothing when not paused.
        /// </summary>
        internal static void ResetPause()
        {
            lock (Gate)
            {
                if (!_paused)
                    return;
                _paused = false;
                _pausedKey = null;
            }
            VpnLog.Write("Wi-Fi Guard resumed", "Info");
            Changed?.Invoke(null, EventArgs.Empty);
        }

        private static void OnSettingChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Toggling AutoConnectUntrustedWifi in either direction lifts any pause.
            if (e != null && e.PropertyName == nameof(Properties.Settings.Default.AutoConnectUntrustedWifi))
                ResetPause();
        }


        /// <summary>
        /// Tracks phase transitions to set or clear the pause. Logging and the Changed event happen
        /// after the lock is released.
        /// </summary>
        private static void OnStateChanged(object sender, EventArgs e)
        {
            ConnectPhase phase = ConnectionStateService.State;
            bool stopping = VpnEngine.IsStopping;
            string note = null;

            lock (Gate)
            {
                // Recorded before the same-phase check, so a stop seen while the phase hasn't
                // changed still marks the later Off as user-initiated.
                if (stopping && phase != ConnectPhase.On)
                    _userStopping = true;

                if (phase == _phase)
                    return;
                _phase = phase;

                // Reaching On or Err ends any pending stop and lifts a pause.
                if (phase == ConnectPhase.On || phase == ConnectPhase.Err)
                {
                    _userStopping = false;
                    if (_paused)
                    {
                        _paused = false;
                        _pausedKey = null;
                        note = phase == ConnectPhase.On
                            ? "Wi-Fi Guard resumed - connected again"
                            : "Wi-Fi Guard resumed - the connection attempt failed";
                    }
                }
                else if (phase == ConnectPhase.Off && _userStopping)
                {
                    // Off after a user stop pauses the guard for the current network, but only
                    // when auto-connect is enabled and no pause is already held. Example: the user
                    // disconnects on network A, so _pausedKey becomes A and rejoining A won't
                    // reconnect.
                    _userStopping = false;
                    if (Properties.Settings.Default.AutoConnectUntrustedWifi && !_paused)
                    {
                        _paused = true;
                        _pausedKey = _lastKey;
                        note = "Wi-Fi Guard paused - disconnected on purpose on this network";
                    }
                }
            }

            if (note != null)
            {
                VpnLog.Write(note, "Info");
                Changed?.Invoke(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Coalesces check requests. A caller that finds a check running sets _again and returns.
        /// The runner waits 3 seconds, checks, and repeats while _again was set during that round.
        /// After releasing _checking it looks at _again once more and, if it is set and _checking
        /// can be retaken, loops again, so a request that arrives just as the runner finishes isn't
        /// lost.
        /// </summary>
        private static async Task CheckAsync()
        {
            if (Interlocked.Exchange(ref _checking, 1) != 0)
            {
                Interlocked.Exchange(ref _again, 1);
                return;
            }
            do
            {
                try
                {
                    do
                    {
                        Interlocked.Exchange(ref _again, 0);
                        // The delay lets the network settle after an address change before netsh
                        // is queried.
                        await Task.Delay(3000).ConfigureAwait(false);
                        await CheckOnceAsync().ConfigureAwait(false);
                    }
                    while (Interlocked.Exchange(ref _again, 0) == 1);
                }
                finally
                {
                    Interlocked.Exchange(ref _checking, 0);
                }
            }
            while (Volatile.Read(ref _again) != 0 && Interlocked.Exchange(ref _checking, 1) == 0);
        }

        private static async Task CheckOnceAsync()
        {
            try
            {
                // netsh runs on the thread pool because it can block for about 6 seconds in total.
                WifiNetwork network = await Task.Run(() => Current()).ConfigureAwait(false);
                // Being off Wi-Fi gives a null key, which resets _lastKey, so leaving and
                // rejoining the same network counts as fresh again.
                string key = network.OnWifi ? (network.Ssid ?? HiddenKey) : null;

                bool fresh;
                bool resumed = false;
                lock (Gate)
                {
                    fresh = key != null && key != _lastKey;
                    _lastKey = key;

                  
                    // A pause lifts only when a different network is joined; going off Wi-Fi keeps
                    // it.
                    if (_paused && key != null && key != _pausedKey)
                    {
                        _paused = false;
                        _pausedKey = null;
                        resumed = true;
                    }
                }

                if (resumed)
                {
                    VpnLog.Write("Wi-Fi Guard resumed - joined another network", "Info");
                    Changed?.Invoke(null, EventArgs.Empty);
                }

                // Staying on the same network, or having no Wi-Fi, never reaches Decide.
                if (!fresh)
                    return;

                // Decide runs on the UI dispatcher; with no Application, nothing is decided.
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => Decide(network)));
            }
            catch (Exception ex)
            {
                VpnLog.Write("Wi-Fi auto-connect check failed: " + ex.Message, "Warning");
            }
        }

        /// <summary>
        /// Checks run in order: setting on and user logged in, trusted name, unknown name while
        /// trusted networks exist, pause, and a VPN already on, connecting or stopping. The
        /// connection is toggled on only if all of these pass. With no trusted networks saved, a
        /// nameless network is treated as untrusted.
        /// </summary>
        private static void Decide(WifiNetwork network)
        {
            try
            {
                if (!Properties.Settings.Default.AutoConnectUntrustedWifi || !AuthTokenManager.IsLoggedIn)
                    return;

                if (network.Ssid != null && SafetyStore.IsTrusted(network.Ssid))
                {
                    VpnLog.Write("Joined a trusted Wi-Fi - Wi-Fi Guard leaves it alone", "Info");
                    return;
                }
               
                  if (network.Ssid == null && SafetyStore.Data.TrustedNetworks.Count > 0)
                {
                    VpnLog.Write("Joined Wi-Fi but Windows didn't share its name - Wi-Fi Guard can't tell if it's trusted, so it waits", "Warning");
                    return;
                }
                if (IsPaused)
                {
                    VpnLog.Write("Joined the same Wi-Fi again - Wi-Fi Guard stays paused until you connect", "Info");
                    return;
                }
                ConnectPhase phase = ConnectionStateService.State;
                if (phase == ConnectPhase.On || phase == ConnectPhase.Mid || VpnEngine.IsStopping)
                    return;

                VpnLog.Write("Joined Wi-Fi you haven't trusted - connecting (Wi-Fi Guard)", "Info");
                ConnectionStateService.RequestToggle();
            }
            catch (Exception ex)
            {
                VpnLog.Write("Wi-Fi Guard check failed: " + ex.Message, "Warning");
            }
        }

       
        /// <summary>
        /// A netsh failure is logged and parsed as null output, so the result then depends only on
        /// WirelessUp.
        /// </summary>
        internal static WifiNetwork Current()
        {
            string output = null;
            try
            {
                output = RunNetsh();
            }
            catch (Exception ex)
            {
                VpnLog.Write("Couldn't read the Wi-Fi details: " + ex.Message, "Warning");
            }

            return Parse(output, WirelessUp());
        }

        internal static string CurrentSsid()
        {
            return Current().Ssid;
        }

        internal static string CurrentAuthentication()
        {
            return Current().Authentication;
        }

        private static string RunNetsh()
        {
            var psi = new ProcessStartInfo("netsh", "wlan show interfaces")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            // Process.Start can return null, which is treated like empty output.
            using (Process process = Process.Start(psi))
            {
                if (process == null)
                    return null;

                bool exited = false;
                try
                {
                    Task<string> read = process.StandardOutput.ReadToEndAsync();
                    // Output is read asynchronously with a 5-second limit. On timeout, null is
                    // returned and the finally block kills the process.
                    if (!read.Wait(5000))
                    {
                        VpnLog.Write("netsh didn't answer within 5 seconds - Wi-Fi details skipped", "Warning");
                        return null;
                    }
                    // The process gets one more second to exit after its output ends. If it
                    // doesn't exit, it is killed, but the output already read is still returned.
                    exited = process.WaitForExit(1000);
                    return read.Result;
                }
                finally
                {
                    if (!exited)
                        Stop(process);
                }
            }
        }

        private static void Stop(Process process)
        {
            try
            {
                if (!process.HasExited)
                    process.Kill();
            }
            catch (Exception ex)
            {
                VpnLog.Write("Couldn't stop netsh: " + ex.Message, "Warning");
            }
        }

        /// <summary>
        /// True when any 802.11 adapter is up and its description doesn't mention Virtual or Wi-Fi
        /// Direct; an error while listing adapters gives false.
        /// </summary>
        internal static bool WirelessUp()
        {
            try
            {
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface nic in nics)
                {
                    if (nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
                        continue;
                    if (nic.OperationalStatus != OperationalStatus.Up)
                        continue;
                    string description = nic.Description ?? "";
                    if (description.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    if (description.IndexOf("Wi-Fi Direct", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    return true;
                }
            }
            catch (Exception ex)
            {
                VpnLog.Write("Couldn't list network adapters: " + ex.Message, "Warning");
            }
            return false;
        }

        /// <summary>
        /// Passes adapterUp false, so only the SSID found in the text matters.
        /// </summary>
        internal static string ParseSsid(string netshOutput)
        {
            return Parse(netshOutput, false).Ssid;
        }

        /// <summary>
        /// Reads key: value lines from netsh output. Only the first non-empty SSID line and the
        /// first authentication line count, and the colon-bearing line right after the
        /// authentication line is taken as the cipher, whatever its label. Example: "SSID : Cafe",
        /// "Authentication : WPA2-Personal", "Cipher : CCMP" give Ssid Cafe, cipher CCMP and
        /// Personal security.
        /// </summary>
        internal static WifiNetwork Parse(string netshOutput, bool adapterUp)
        {
            string ssid = null, auth = null, cipher = null;
            bool nextLineState = false;

            string[] lines = (netshOutput ?? "").Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                int colon = line.IndexOf(':');
                // Lines with no colon, or starting with one, are skipped and don't use up the
                // cipher slot.
                if (colon <= 0)
                    continue;

                string key = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();

                if (nextLineState)
                {
                    nextLineState = false;
                    if (cipher == null && value.Length > 0)
                        cipher = value;
                    continue;
                }

                // StartsWith means a BSSID line can't match; only a label beginning with SSID is
                // used.
                if (ssid == null && key.StartsWith("SSID", StringComparison.OrdinalIgnoreCase))
                {
                    if (value.Length > 0)
                        ssid = value;
                }
                else if (auth == null && IsAuthKey(key) && value.Length > 0)
                {
                    auth = value;
                    nextLineState = true;
                }
            }

            // LocationBlocked is set when the raw output mentions privacy-location anywhere.
            bool locationBlocked = (netshOutput ?? "").IndexOf("privacy-location", StringComparison.OrdinalIgnoreCase) >= 0;

            // An adapter that is up with no SSID still counts as on Wi-Fi and is flagged
            // NameHidden.
            return new WifiNetwork
            {
                Ssid = ssid,
                Authentication = auth,
                Cipher = cipher,
                Security = Classify(auth, cipher),
                LocationBlocked = locationBlocked,
                OnWifi = ssid != null || adapterUp,
                NameHidden = ssid == null && adapterUp
            };
        }

        /// <summary>
        /// Substrings matched against the lower-cased key, so a label containing any of them counts
        /// as the authentication line.
        /// </summary>
        private static readonly string[] AuthKeys =
        {
            "auth", "autent", "uwierzyteln", "verificatie", "kimlik",
            "hiteles", "подлинн", "認証", "身份验证", "驗證", "인증"
        };

        private static bool IsAuthKey(string key)
        {
            string k = key.ToLowerInvariant();
            return AuthKeys.Any(x => k.Contains(x));
        }

        /// <summary>
        /// WEP in either string wins. Otherwise any secure mark gives Personal, or Enterprise when
        /// the auth text has an enterprise mark. Failing that, a non-empty cipher or an auth of
        /// exactly OPEN gives Open. Examples: Open/None is Open, WPA2-Enterprise/CCMP is
        /// Enterprise, Open/WEP is Wep, and an empty auth is Unknown.
        /// </summary>
        private static WifiSecurity Classify(string auth, string cipher)
        {
            if (string.IsNullOrEmpty(auth))
                return WifiSecurity.Unknown;

            string a = auth.ToUpperInvariant();
            string c = (cipher ?? "").ToUpperInvariant();

            if (a.Contains("WEP") || c.Contains("WEP"))
                return WifiSecurity.Wep;

            bool secure = SecureMarks.Any(x => a.Contains(x) || c.Contains(x));
            if (secure)
                return EnterpriseMarks.Any(x => a.Contains(x)) ? WifiSecurity.Enterprise : WifiSecurity.Personal;

            if (c.Length > 0 || a == "OPEN")
                return WifiSecurity.Open;

            return WifiSecurity.Unknown;
        }

        private static readonly string[] SecureMarks = { "WPA", "RSNA", "OWE", "802.1X", "CCMP", "GCMP", "TKIP" };

        /// <summary>
        /// Checked against the auth text only; because 802.1X is in this list, an 802.1X network is
        /// classed as Enterprise.
        /// </summary>
        private static readonly string[] EnterpriseMarks = { "ENTERPR", "ENTREPR", "EMPRES", "AZIEND", "UNTERNEHM", "802.1X" };
    }
}
