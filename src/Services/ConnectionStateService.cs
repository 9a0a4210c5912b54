using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// The single source of truth for connection UI — tray icon/tooltip/menu, shell dot, Home hero —
    /// so every surface agrees regardless of what triggered the change.
    /// </summary>
    public static class ConnectionStateService
    {
        private static ConnectPhase _state;
        private static DateTime? _connectedAtUtc;
        private static DispatcherTimer _tick;
        public static event EventHandler Changed;

        /// <summary>
        /// Suppresses the toggle gesture while a connect or disconnect is still in flight.</summary>
        public static bool TogglesSuspended { get; set; }

        public static event EventHandler ToggleRequested;

        /// <summary>The one gesture for both tray icon and tray menu: connect, or break the active session.
        /// Ignored while <see cref="TogglesSuspended"/> is set.</summary>
        public static void RequestToggle()
        {
            // Toggles are dropped, not queued, while suspended.
            if (TogglesSuspended) return;
            ToggleRequested?.Invoke(null, EventArgs.Empty);
        }

        public static ConnectPhase State => _state;

        /// <summary>Last failure reason, kept only while in the error state.</summary>
        public static string ErrorReason { get; private set; }

        /// <summary>Details of the current session; empty until recorded.</summary>
        public static string ServerName { get; private set; }
        public static string ExitIp { get; private set; }
        public static string Protocol { get; private set; }

        /// <summary>The connected server's country, as the SDK reports it once the tunnel is up.</summary>
        public static string ServerCountry { get; private set; }

        static ConnectionStateService()
        {
            VpnEngine.Located += location => ServerCountry = location?.Country?.Name;
        }

        /// <summary>Record what is behind the current state. Raises Changed only when something differs.</summary>
        public static void Describe(string serverName, string exitIp, string protocol)
        {
            // No change means no Changed event, so repeated identical calls cost nothing.
            if (ServerName == serverName && ExitIp == exitIp && Protocol == protocol) return;
            ServerName = serverName;
            ExitIp = exitIp;
            Protocol = protocol;
            Changed?.Invoke(null, EventArgs.Empty);
        }

        public static string TrayTooltip
        {
            get
            {
                // The server name is shown only while connected or connecting.
                var place = string.IsNullOrWhiteSpace(ServerName) ? "" : ", " + ServerName;
                switch (_state)
                {
                    case ConnectPhase.On:  return "Lanratra VPN · Protected" + place;
                    case ConnectPhase.Mid: return "Lanratra VPN · Connecting" + place;
                    case ConnectPhase.Err: return "Lanratra VPN · Connection failed";
                    default: return "Lanratra VPN · Not connected";
                }
            }
        }

        /// <summary>
        /// Zero unless connected with a start time recorded. The cast truncates, so 59.9 s gives
        /// 59.
        /// </summary>
        public static int SecondsConnected => _state == ConnectPhase.On && _connectedAtUtc.HasValue
            ? (int)(DateTime.UtcNow - _connectedAtUtc.Value).TotalSeconds : 0;

        /// <summary>
        /// "hh" is the hours part only, and days are dropped: 90,000 s (1 day 1 h) shows
        /// "01:00:00".
        /// </summary>
        public static string Elapsed => TimeSpan.FromSeconds(SecondsConnected).ToString(@"hh\:mm\:ss");

        public static string StatusTooltip
        {
            get
            {
                switch (_state)
                {
                    case ConnectPhase.On:  return "Connected for " + Elapsed;
                    case ConnectPhase.Mid: return "Connecting";
                    case ConnectPhase.Err: return "Connection failed";
                    default: return "Not connected";
                }
            }
        }

        public static void Set(ConnectPhase state, string errorReason = null)
        {
            // The start time is set only on the transition into On. A repeated Set(On) keeps it,
            // so the elapsed time is not reset.
            if (state == ConnectPhase.On && _state != ConnectPhase.On)
                _connectedAtUtc = DateTime.UtcNow;
            else if (state != ConnectPhase.On)
            {
                _connectedAtUtc = null;
                ServerCountry = null;
            }

            _state = state;
            // The reason is cleared by any state other than Err.
            ErrorReason = state == ConnectPhase.Err ? errorReason : null;
            // Set is expected on the UI thread: the timer binds to the calling thread's
            // dispatcher, and Publish changes application resources.
            EnsureTimer();
            Publish();
        }

        private static void EnsureTimer()
        {
            // The timer is stopped outside On, then created once and reused.
            if (_state != ConnectPhase.On) { _tick?.Stop(); return; }
            if (_tick == null)
            {
                _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                // Republishes every second while connected so the elapsed text moves, which means
                // Changed also fires once a second.
                _tick.Tick += (s, e) => Publish();
            }
            _tick.Start();
        }

        private static void Publish()
        {
            // Swap in a new frozen brush rather than mutating the shared one.
            var app = Application.Current;
            if (app != null)
            {
                var color = StateColor();
                // The brush is replaced only when the colour differs. A frozen brush cannot be
                // modified, and swapping the resource updates DynamicResource users.
                if (!(app.Resources["ConnectionStateBrush"] is SolidColorBrush brush) || brush.Color != color)
                {
                    var frozen = new SolidColorBrush(color);
                    frozen.Freeze();
                    app.Resources["ConnectionStateBrush"] = frozen;
                }
            }
            Changed?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>Green connected, amber connecting, red otherwise.</summary>
        public static Color StateColor()
        {
            switch (_state)
            {
                // Must stay in step with the summary above: amber for Mid, green for On, red for
                // everything else.
                case ConnectPhase.Mid: return (Color)ColorConverter.ConvertFromString("#FFB020");
                case ConnectPhase.On:  return (Color)ColorConverter.ConvertFromString("#2FD07A");
                default:               return (Color)ColorConverter.ConvertFromString("#E8172E");
            }
        }
    }
}
