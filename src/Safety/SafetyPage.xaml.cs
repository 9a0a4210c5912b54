using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lanratra.VPN.Properties;
using Lanratra.VPN.Services;

namespace Lanratra.VPN.Safety
{
    /// <summary>
    /// A single place that answers the question Lanratra exists to answer: am I
    /// safe right now, and how long have I been protected this week.
    ///
    /// It is the first page of the Safety section, so it carries its own
    /// connect action. Everything else here reports on, or works with, the
    /// connection.
    /// </summary>
    public partial class SafetyPage : Page
    {
        /// <summary>
        /// Null until the first Refresh, so the first connection event never matches it and always
        /// passes the 30-second filter in OnChanged.
        /// </summary>
        private ConnectPhase? _shownPhase;
        private DateTime _shownUtc;
        private WifiNetwork _network;
        /// <summary>
        /// Checked after the Wi-Fi query returns, so a result that arrives once the page has
        /// unloaded is dropped instead of stored.
        /// </summary>
        private volatile bool _loaded;

        // The same three shapes the connect button uses, drawn once so the page
        // does not build an icon on every refresh.
        private static readonly Geometry ShieldOn =
            Frozen("M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z M9 12l2 2 4-4");

        private static readonly Geometry ShieldOff =
            Frozen("M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z M12 8v4 M12 16h.01");

        private static readonly Geometry WifiOpen =
            Frozen("M5 12.55a11 11 0 0 1 14.08 0 M1.42 9a16 16 0 0 1 21.16 0 M8.53 16.11a6 6 0 0 1 6.95 0 M12 20h.01");

        /// <summary>
        /// A frozen geometry cannot change, so every instance of the page can share these static
        /// fields.
        /// </summary>
        private static Geometry Frozen(string data)
        {
            var g = Geometry.Parse(data);
            g.Freeze();
            return g;
        }

        public SafetyPage()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again after a page is moved within the frame.
            // Unsubscribe first so a returning visit cannot double-subscribe.
            _loaded = true;
            ConnectionStateService.Changed -= OnChanged;
            SafetyStore.Changed -= OnOtherChanged;
            WifiAutoConnect.Changed -= OnOtherChanged;
            ConnectionStateService.Changed += OnChanged;
            SafetyStore.Changed += OnOtherChanged;
            WifiAutoConnect.Changed += OnOtherChanged;

            Refresh();
            // Not awaited. The page is drawn first without Wi-Fi details, so it shows no
            // unsafe-Wi-Fi warning until the query finishes. The method catches its own errors.
            LoadNetworkAsync();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Without this a subscription from every visit would stack up.
            _loaded = false;
            ConnectionStateService.Changed -= OnChanged;
            SafetyStore.Changed -= OnOtherChanged;
            WifiAutoConnect.Changed -= OnOtherChanged;
        }

        private async Task LoadNetworkAsync()
        {
            try
            {
                // The adapter query runs on the thread pool rather than on the
                // UI thread.
                WifiNetwork network = await Task
                    .Run(() => WifiAutoConnect.Current())
                    .ConfigureAwait(true);
                if (!_loaded) return;
                _network = network;
                Refresh();
            }
            catch (Exception ex)
            {
                // On failure _network keeps its previous value or stays null, and a null network
                // is never treated as risky.
                VpnLog.Write("Safety page couldn't read the Wi-Fi details: " + ex.Message, "Warning");
            }
        }

        private void OnChanged(object sender, EventArgs e)
        {
            // A repeat of the phase already shown within the last 30 seconds
            // changes nothing on the page.
            ConnectPhase phase = ConnectionStateService.State;
            if (_shownPhase == phase && (DateTime.UtcNow - _shownUtc).TotalSeconds < 30)
                return;

            // Taken before dispatching because Refresh overwrites _shownPhase. The Wi-Fi query
            // repeats only on a real phase change. A repeat of the same phase after 30 seconds
            // only redraws the page.
            var phaseChanged = _shownPhase != phase;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Refresh();
                if (phaseChanged) LoadNetworkAsync();
            }));
        }

        private void OnOtherChanged(object sender, EventArgs e)
        {
            // These changes are not filtered. Each one queues a full redraw on the UI thread.
            Dispatcher.BeginInvoke(new Action(Refresh));
        }

        private void Refresh()
        {
            ConnectPhase phase = ConnectionStateService.State;
            // Recorded whatever triggered the redraw, for the repeat filter in OnChanged.
            _shownPhase = phase;
            _shownUtc = DateTime.UtcNow;

            bool isOn = phase == ConnectPhase.On;
            bool isMid = phase == ConnectPhase.Mid;
            // The Wi-Fi warning only replaces the plain "not protected" state. It is never shown
            // while connected or connecting.
            bool risky = !isOn && !isMid && _network != null &&
                         _network.OnWifi && _network.IsRisky;

            // Status
            if (isOn)
            {
                StatusTitle.Text = "You're protected";
                StatusNote.Text = "Connected to " + (ConnectionStateService.ServerName ?? "Lanratra") +
                    ". Your traffic is encrypted and websites see a Lanratra IP address, not yours.";
            }
            else if (isMid)
            {
                StatusTitle.Text = "Connecting…";
                StatusNote.Text = "Setting up your secure connection…";
            }
            else if (risky)
            {
                StatusTitle.Text = "Unsafe Wi-Fi";
                // A null or empty SSID reads "This Wi-Fi" instead of an empty pair of quotes.
                StatusNote.Text = (string.IsNullOrEmpty(_network.Ssid) ? "This Wi-Fi" : "“" + _network.Ssid + "”") +
                    " isn't safely locked. Anyone nearby can see traffic that isn't encrypted. Connect Lanratra to protect it.";
            }
            else
            {
                StatusTitle.Text = "You're not protected";
                StatusNote.Text = "Connect to encrypt your traffic and hide your IP address.";
            }

            // An unsafe network is a different thing to be told about than no
            // protection at all, so it gets its own colour rather than the red one.
            ConnectButton.Visibility = isOn ? Visibility.Collapsed : Visibility.Visible;
            ConnectButton.Content = isMid ? "Connecting…" : "Connect";
            ConnectButton.IsEnabled = !isMid;
            StatusBadge.Background = (Brush)FindResource(isOn ? "GreenWashBrush" :
                risky ? "AmberWashBrush" : "RedWashBrush");
            StatusIcon.Stroke = (Brush)FindResource(isOn ? "GreenBrush" :
                risky ? "AmberBrush" : "LanratraRedBrush");
            StatusIcon.Data = isOn ? ShieldOn : (risky ? WifiOpen : ShieldOff);

            // Protected this week
            TimeSpan week = SafetyStore.ProtectedLast7Days();
            int sessions = SafetyStore.SessionsLast7Days();
            ProtectedText.Text = SafetyStore.FormatDuration(week);
            SessionsText.Text = sessions.ToString();
            EmptyWeekNote.Visibility = sessions == 0 ? Visibility.Visible : Visibility.Collapsed;

            PilotNote.Text = PilotSummary();

            // Settings
            Settings s = Settings.Default;
            KillSwitchToggle.IsChecked = s.KillSwitch;
            WifiGuardToggle.IsChecked = s.AutoConnectUntrustedWifi;
            WifiGuardNote.Text = WifiGuardSummary(s.AutoConnectUntrustedWifi);

            int trusted = SafetyStore.Data.TrustedNetworks.Count;
            // 1 gives "1 trusted network." and 3 gives "3 trusted networks.". At 0 a description
            // replaces the count.
            TrustedNote.Text = trusted == 1 ? "1 trusted network." :
                trusted > 0 ? trusted + " trusted networks." :
                "Home and work Wi-Fi that Wi-Fi Guard leaves alone.";
        }

        private string WifiGuardSummary(bool on)
        {
            // The order matters. A pause outranks the hidden-name warning, and that warning
            // appears only when there are trusted networks it could fail to match.
            if (on && WifiAutoConnect.IsPaused)
                return "Paused because you disconnected. It starts again when you connect or join another Wi-Fi.";
            if (on && _network != null && _network.NameHidden && SafetyStore.Data.TrustedNetworks.Count > 0)
                return "Windows is hiding Wi-Fi names, so Wi-Fi Guard can't spot trusted networks. Open Trusted networks to fix it.";
            return "Connects Lanratra by itself on Wi-Fi you haven't trusted, like cafés, hotels and airports.";
        }

        private static string PilotSummary()
        {
            SafetyData data = SafetyStore.Data;
            object score;
            // Unlike the Tools page, this summary shows the last score at any age.
            if (data.LastCheckUtc != null && data.LastFacts != null &&
                data.LastFacts.TryGetValue("score", out score) && score != null)
            {
                // Convert.ToInt32 rounds a fractional score instead of truncating it, so 87.6
                // becomes 88.
                return "Last score " + Convert.ToInt32(score) + "/100, checked " + Ago(data.LastCheckUtc.Value) + ".";
            }
            return "A 10-second test of this network: Wi-Fi safety, speed and the fastest location.";
        }

        private static string Ago(DateTime utc)
        {
            // For example, 90 minutes gives "1 h ago", 30 hours "yesterday" and 50 hours "2 days
            // ago". A time in the future gives a negative span and reads "just now".
            TimeSpan d = DateTime.UtcNow - utc;
            if (d.TotalMinutes < 1) return "just now";
            if (d.TotalHours < 1) return ((int)d.TotalMinutes) + " min ago";
            if (d.TotalDays < 1) return ((int)d.TotalHours) + " h ago";
            if (d.TotalDays < 2) return "yesterday";
            return ((int)d.TotalDays) + " days ago";
        }

        // ------------------------------------------------------------------
        // Actions

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            // The button is collapsed while connected and disabled while connecting, so this
            // toggle only runs from the disconnected state.
            ConnectionStateService.RequestToggle();
        }

        private void Pilot_Click(object sender, RoutedEventArgs e)
        {
            SafetyNav.Go(this, new PilotPage());
        }

        private void Ask_Click(object sender, RoutedEventArgs e)
        {
            SafetyNav.Go(this, new AskPilotPage());
        }

        private void Trusted_Click(object sender, RoutedEventArgs e)
        {
            SafetyNav.Go(this, new WifiGuardPage());
        }

        private void KillSwitch_Click(object sender, RoutedEventArgs e)
        {
            Settings s = Settings.Default;
            bool value = !s.KillSwitch;
            s.KillSwitch = value;
            s.Save();

            ConnectPhase phase = ConnectionStateService.State;
            // Turning it off while disconnected has to lift the lock itself,
            // because there is no connection attempt to do it.
            if (!value && phase != ConnectPhase.On && phase != ConnectPhase.Mid)
                VpnEngine.LiftKillSwitchAsync();

            // While a connection is running the change waits for the next one.
            // Say that rather than letting the user wonder why nothing has happened.
            if (value && (phase == ConnectPhase.On || phase == ConnectPhase.Mid))
                ToastService.Show("Kill switch on. It starts with your next connection.", false);

            // The toggles ignore clicks and focus, so their checked state changes only here, from
            // the saved setting.
            Refresh();
        }

        private void WifiGuard_Click(object sender, RoutedEventArgs e)
        {
            Settings s = Settings.Default;
            s.AutoConnectUntrustedWifi = !s.AutoConnectUntrustedWifi;
            s.Save();
            Refresh();
        }
    }
}
