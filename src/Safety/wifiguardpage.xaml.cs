using System;
using System.Net.NetworkInformation;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Threading.Tasks;
using Lanratra.VPN.Services;
using LanratraSettings = Lanratra.VPN.Properties.Settings;

namespace Lanratra.VPN.Safety
{
    /// <summary>
    /// Wi-Fi Guard — the one screen for everything Wi-Fi in Lanratra.
    ///
    /// Without Windows Location permission, Windows hides Wi-Fi names from the app.
    /// This page owns the WHOLE feature:
    ///
    ///   • Guard state is ONE headline, chosen by priority, nothing else competing.
    ///   • The page says what NETWORK YOU ARE ON now and lets you trust or untrust it in one
    ///     click.
    ///   • When Windows won't say the name without Location access, we say exactly where to
    ///     turn it on, IN the page.
    ///   • It refreshes when Wi-Fi joins/leaves and when you come back to the window, so it
    ///     is never staring at a stale snapshot.
    /// </summary>
    public partial class WifiGuardPage : Page
    {
        private const string WifiIcon = "M5 12.55 A11 11 0 0 1 19.08 12.55 M1.42 9 A16 16 0 0 1 22.58 9 M8.53 16.11 A6 6 0 0 1 15.48 16.11 M12 20 L12.01 20";
        private const string WifiOffIcon = "M2 2 L22 22 M5 12.55 A11 11 0 0 1 19.08 12.55 M8.53 16.11 A6 6 0 0 1 15.48 16.11 M12 20 L12.01 20";
        private const string WifiAlertIcon = "M5 12.55 A11 11 0 0 1 19.08 12.55 M1.42 9 A16 16 0 0 1 22.58 9 M12 14 L12 17 M12 20 L12.01 20";
        private const string HomeIcon = "M3 9 L12 2 L21 9 L21 20 A2 2 0 0 1 19 22 L5 22 A2 2 0 0 1 3 20 Z M9 22 L9 12 L15 12 L15 22";

        private const string PausedText = "Paused because you disconnected. It starts again when you connect or join another Wi-Fi.";
        private const string HiddenText = "Windows only shares Wi-Fi names with apps allowed to use your location. Turn it on so Wi-Fi Guard can tell your trusted networks apart.";

        private WifiNetwork? _network;
        /// <summary>
        /// Tells "not read yet" (Checking…) apart from "read and got nothing" (Not on Wi-Fi).
        /// </summary>
        private bool _networkLoaded;
        private bool _active;
        private int _loadSeq;
        private DateTime _loadUtc = DateTime.MinValue;
        private ConnectPhase _phase;

        public WifiGuardPage() { InitializeComponent(); }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Set before the first refresh and load, because LoadNetwork drops its result while
            // this is false.
            _active = true;
            _phase = ConnectionStateService.State;

            // SafetyNav decides what this page calls its way back.
            var back = SafetyNav.BackLabel(this);
            BackButton.Content = back;
            // Content is just an arrow + name, so the automation name has to say what the
            // button does — otherwise a screen reader announces it as "‹ Settings" and nobody
            // knows it is the thing that takes them away.
            AutomationProperties.SetName(BackButton, "Back to " + back.TrimStart('‹', ' '));

            // Our own events are static, so an unmatched "-=" costs nothing.
            SafetyStore.Changed -= OnChanged;
            WifiAutoConnect.Changed -= OnChanged;
            ConnectionStateService.Changed -= OnStateChanged;
            NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            SafetyStore.Changed += OnChanged;
            WifiAutoConnect.Changed += OnChanged;
            ConnectionStateService.Changed += OnStateChanged;
            NetworkChange.NetworkAddressChanged += OnNetworkChanged;

            // The Application does NOT recycle per page, so "+=" here leaks one handler per
            // visit and re-reads Wi-Fi on a stack that has long since navigated away.
            var app = System.Windows.Application.Current;
            if (app != null) { app.Activated -= App_Activated; app.Activated += App_Activated; }

            Refresh();
            LoadNetwork(0);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Cleared before unhooking so callbacks already posted, and loads still awaiting, drop
            // their results.
            _active = false;
            SafetyStore.Changed -= OnChanged;
            WifiAutoConnect.Changed -= OnChanged;
            ConnectionStateService.Changed -= OnStateChanged;
            NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            var app = System.Windows.Application.Current;
            if (app != null) app.Activated -= App_Activated;
        }

        /// <summary>
        /// _active is tested when the posted work runs, not when it is posted, because the page can
        /// unload in between.
        /// </summary>
        private void OnChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(new Action(() => { if (_active) Refresh(); }), System.Array.Empty<object>());

        // The store's event says nothing about the connection, and Wi-Fi Guard pauses when
        // it drops — so also watch the connection and repaint when its phase changes.
        private void OnStateChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(new Action(() =>
        {
            var phase = ConnectionStateService.State;
            // Repaints only on a real phase change; _phase is seeded in Page_Loaded so the first
            // event compares against the state shown.
            if (!_active || phase == _phase) return;
            _phase = phase;
            Refresh();
        }), System.Array.Empty<object>());

        /// <summary>
        /// NetworkChange raises on a worker thread, so this hops to the dispatcher. Several changes
        /// within 2.5 s collapse into one read, because each new call supersedes the one still
        /// waiting.
        /// </summary>
        private void OnNetworkChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(new Action(() => LoadNetwork(delayMs: 2500)), System.Array.Empty<object>());

        private void App_Activated(object? sender, EventArgs e)
        {
            if (!_active) return;

            // At most one re-read per 10 s of window activations. A read that started 7 s ago
            // skips; one that started 10 s or more ago reads again. MinValue makes the first
            // activation always read.
            if ((DateTime.UtcNow - _loadUtc).TotalSeconds >= 10)
                LoadNetwork(0);
        }

        /// <summary>Reads current Wi-Fi off the UI thread, then repaints once.</summary>
        private async void LoadNetwork(int delayMs)
        {
            // Each call takes a new number and only the highest-numbered call may paint. For
            // example, a network change starts call 1 with a 2.5 s delay, then activating the
            // window starts call 2 at once: call 2 paints, and call 1 stops after its delay.
            var seq = ++_loadSeq;
            WifiNetwork? network = null;
            try
            {
                if (delayMs > 0) await Task.Delay(delayMs);
                if (seq != _loadSeq || !_active) return;   // a newer request owns the answer
                // The throttle clock is stamped after the supersede check, so a delayed call that
                // a newer one replaced leaves no timestamp behind.
                _loadUtc = DateTime.UtcNow;                 // only now — superseded requests must not throttle

                network = await Task.Run(() => WifiAutoConnect.Current());
            }
            catch (Exception ex) { VpnLog.Write("Wi-Fi Guard couldn't read this network: " + ex.Message, "Warning"); }

            // Checked again after the background read: the page may have unloaded, or a newer call
            // may own the answer. If the read threw, network stays null and paints as "Not on
            // Wi-Fi".
            if (seq != _loadSeq || !_active) return;

            _network = network;
            // Set even when the read failed, so "Checking…" never sticks.
            _networkLoaded = true;
            Refresh();
        }

        // ---------------------------------------------------------------------
        // Paint
        //
        // No early returns: every branch decides which controls show.
        // ---------------------------------------------------------------------
        private void Refresh()
        {
            var guardOn = LanratraSettings.Default.AutoConnectUntrustedWifi;
            var paused = guardOn && WifiAutoConnect.IsPaused;
            var network = _network;
            // Being on Wi-Fi with an empty name is how a withheld name shows up.
            var needsLocation = network != null && network.OnWifi && string.IsNullOrEmpty(network.Ssid);
            // With no trusted networks every network counts as untrusted, so a hidden name changes
            // nothing and the hero doesn't ask for Location.
            var asksForLocation = guardOn && !paused && needsLocation && SafetyStore.Data.TrustedNetworks.Count > 0;

            // AutomationProperties.Name outranks text content, so it must carry the live
            // state, or the toggle announces as permanently "off".
            GuardToggle.IsChecked = guardOn;
            AutomationProperties.SetName(GuardRow,
                "Connect automatically on untrusted Wi-Fi, " + (guardOn ? "on" : "off"));

            string headline, detail, washKey, strokeKey;
            // Priority is paused, then location, then on, then off. Paused implies guardOn, so an
            // off guard never shows as paused.
            if (paused)
            {
                headline = "Wi-Fi Guard is paused";
                detail = PausedText;
                washKey = "AmberWashBrush"; strokeKey = "AmberBrush";
            }
            else if (asksForLocation)
            {
                headline = "Wi-Fi Guard can't see Wi-Fi names";
                detail = HiddenText;
                washKey = "AmberWashBrush"; strokeKey = "AmberBrush";
            }
            else if (guardOn)
            {
                headline = "Wi-Fi Guard is on";
                detail = "Lanratra connects by itself whenever this PC joins Wi-Fi you haven't trusted, like a café, hotel or airport.";
                washKey = "GreenWashBrush"; strokeKey = "GreenBrush";
            }
            else
            {
                headline = "Wi-Fi Guard is off";
                detail = "Turn it on and Lanratra connects by itself whenever this PC joins Wi-Fi you haven't trusted.";
                washKey = "RaisedBrush"; strokeKey = "MutedBrush";
            }

            SetHeadline(headline);
            HeroNote.Text = detail;
            HeroBadge.SetResourceReference(Border.BackgroundProperty, washKey);
            HeroIcon.SetResourceReference(Shape.StrokeProperty, strokeKey);
            HeroIcon.Data = Geometry.Parse(asksForLocation ? WifiAlertIcon : WifiIcon);
            HeroLocationButton.Visibility = asksForLocation ? Visibility.Visible : Visibility.Collapsed;

            RenderNetwork(guardOn, asksForLocation);
            RenderTrusted();
        }

        /// <summary>
        /// A headline a screen reader will never announce again because it never changed is
        /// the same bug as a toggle stuck in one state — so it raises an event when it does.
        /// </summary>
        private void SetHeadline(string text)
        {
            // Unchanged text returns early, so repeated refreshes don't re-announce the same
            // headline.
            if (HeroTitle.Text == text) return;
            HeroTitle.Text = text;

            var peer = UIElementAutomationPeer.FromElement(HeroTitle);
            if (peer != null)
                peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }

        /// <summary>
        /// Names the network this PC is on now, and gives the one question people come with
        /// an answer: do I trust it? Trusting it is what tells Wi-Fi Guard to leave it be.
        /// </summary>
        private void RenderNetwork(bool guardOn, bool heroAsksForLocation)
        {
            var network = _network;

            TrustButton.Visibility = Visibility.Collapsed;
            LocationButton.Visibility = Visibility.Collapsed;

            if (!_networkLoaded)
            {
                SetNetworkLook(WifiIcon, "MutedBrush", "RaisedBrush");
                NetworkTitle.Text = "Checking…";
                NetworkDetail.Text = "";
                NetworkDetail.Visibility = Visibility.Collapsed;
            }
            else if (network == null || !network.OnWifi)
            {
                SetNetworkLook(WifiOffIcon, "MutedBrush", "RaisedBrush");
                NetworkTitle.Text = "Not on Wi-Fi";
                NetworkDetail.Text = "When you join a Wi-Fi network, its name and how well it's secured show up here.";
                NetworkDetail.Visibility = Visibility.Visible;
            }
            else if (string.IsNullOrEmpty(network.Ssid))
            {
                SetNetworkLook(network.IsRisky ? WifiAlertIcon : WifiIcon,
                               network.IsRisky ? "LanratraRedBrush" : "MutedBrush",
                               network.IsRisky ? "RedWashBrush" : "RaisedBrush");
                NetworkTitle.Text = "Wi-Fi name hidden";
                // Open networks get no security prefix; the detail is the Location text alone.
                string lock_ = network.Security == WifiSecurity.Open ? "" : network.SecurityText + ". ";
                NetworkDetail.Text = lock_ + HiddenText;
                NetworkDetail.Visibility = Visibility.Visible;
                // The hero already asks for location at its own scale — don't say it twice.
                LocationButton.Visibility = heroAsksForLocation ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                var trusted = SafetyStore.IsTrusted(network.Ssid);
                var stroke = network.IsRisky ? "LanratraRedBrush" : (trusted ? "GreenBrush" : "MutedBrush");
                var wash = network.IsRisky ? "RedWashBrush" : (trusted ? "GreenWashBrush" : "RaisedBrush");
                SetNetworkLook(network.IsRisky ? WifiAlertIcon : WifiIcon, stroke, wash);

                NetworkTitle.Text = network.Ssid;

                string note;
                // Risky outranks trusted: a trusted open network still gets the red look and a
                // warning.
                if (network.IsRisky && trusted)
                    note = "You trust it, but anyone nearby can read traffic that isn't encrypted. We recommend you stop trusting it so Wi-Fi Guard protects you here.";
                else if (network.IsRisky)
                    note = "Anyone nearby can read traffic that isn't encrypted. Keep Lanratra on here, and don't trust this network.";
                else if (trusted)
                    note = "Trusted. Wi-Fi Guard leaves the connection as you set it.";
                else
                    note = guardOn ? "Not trusted, so Wi-Fi Guard connects Lanratra here."
                                   : "Not trusted. Turn on Wi-Fi Guard to connect automatically here.";

                NetworkDetail.Text = network.SecurityText + ". " + note;
                NetworkDetail.Visibility = Visibility.Visible;

                TrustButton.Content = trusted ? "Stop trusting" : "Trust this network";
                AutomationProperties.SetName(TrustButton,
                    (trusted ? "Stop trusting " : "Trust ") + network.Ssid);
                TrustButton.Visibility = Visibility.Visible;
            }

            // Collapse the action row when neither button shows, so it leaves no empty gap.
            bool anyVisible = TrustButton.Visibility     == Visibility.Visible
                           || LocationButton.Visibility  == Visibility.Visible;
            // The row is collapsed whenever both buttons are, including while checking and when
            // not on Wi-Fi.
            NetworkActions.Visibility = anyVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetNetworkLook(string icon, string strokeKey, string washKey)
        {
            NetworkIcon.Data = Geometry.Parse(icon);
            NetworkIcon.SetResourceReference(Shape.StrokeProperty, strokeKey);
            NetworkBadge.SetResourceReference(Border.BackgroundProperty, washKey);
        }

        private void RenderTrusted()
        {
            // Snapshot before rebuilding, so the rows reflect one consistent read of the list.
            var trusted = SafetyStore.Data.TrustedNetworks.ToList();
            TrustedEmpty.Visibility = trusted.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // All rows are rebuilt on every refresh; the old buttons go away together with their
            // Click handlers.
            TrustedList.Children.Clear();

            // Null before the first read. An empty name from a hidden network matches no row,
            // because typed names are never empty.
            string? current = _network != null ? _network.Ssid : null;
            foreach (var ssid in trusted)
                TrustedList.Children.Add(TrustedRow(ssid, string.Equals(ssid, current, StringComparison.OrdinalIgnoreCase)));
        }

        private UIElement TrustedRow(string ssid, bool current)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new Path
            {
                Width = 16, Height = 16, Stretch = Stretch.Uniform, StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round, VerticalAlignment = VerticalAlignment.Center,
                Data = Geometry.Parse(HomeIcon)
            };
            icon.SetResourceReference(Shape.StrokeProperty, "MutedBrush");
            grid.Children.Add(icon);

            var body = new StackPanel { Margin = new Thickness(14, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            var title = new TextBlock { Text = ssid, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
            title.Style = (Style)FindResource("RowTitle");
            body.Children.Add(title);
            if (current)
            {
                var note = new TextBlock { Text = "You're on this network now." };
                note.Style = (Style)FindResource("RowNote");
                body.Children.Add(note);
            }
            Grid.SetColumn(body, 1);
            grid.Children.Add(body);

            // The Tag carries the network's name to the handler.
            var remove = new Button { Content = "Remove", Tag = ssid };
            remove.Style = (Style)FindResource("LinkButton");
            AutomationProperties.SetName(remove, "Remove " + ssid + " from trusted networks");
            remove.Click += Remove_Click;
            Grid.SetColumn(remove, 2);
            grid.Children.Add(remove);

            var row = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16, 11, 16, 11),
                Margin = new Thickness(0, 0, 0, 6),
                BorderThickness = new Thickness(1),
                Child = grid
            };
            row.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            row.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
            return row;
        }

        // ---------------------------------------------------------------------
        // Actions
        // ---------------------------------------------------------------------
        private void Back_Click(object sender, RoutedEventArgs e) => SafetyNav.Back(this);

        private void GuardRow_Click(object sender, RoutedEventArgs e)
        {
            var settings = LanratraSettings.Default;
            settings.AutoConnectUntrustedWifi = !settings.AutoConnectUntrustedWifi;
            // Persisted at once, so the choice survives a restart.
            settings.Save();
            // Turning it back on must win: an old pause would otherwise keep it asleep
            // until the next network change.
            WifiAutoConnect.ResetPause();
            Refresh();
        }

        private async void Trust_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var network = _network;
                // A hidden name can't be trusted; the button is also collapsed in that case.
                if (network == null || string.IsNullOrEmpty(network.Ssid)) return;
                // Captured before the dialog, so the trust goes to the network shown at click time
                // even if _network changes while the dialog is open.
                var ssid = network.Ssid;

                // Stopping trust needs no confirmation; only trusting a risky network asks.
                if (SafetyStore.IsTrusted(ssid))
                {
                    SafetyStore.SetTrusted(ssid, false);
                    Refresh();
                    return;
                }

                if (network.IsRisky)
                {
                    var sure = await LanratraDialog.ConfirmAsync(new LanratraDialogOptions
                    {
                        Tone = DialogTone.Danger,
                        // Triangle alert for a network that isn't safely locked.
                        Glyph = "M12 9v4M12 17h.01M10.3 3.9 1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0Z",
                        Title = "Trust this network?",
                        Body = "“" + ssid + "” isn't safely locked, so people nearby can watch traffic that isn't encrypted. Only trust it if you control it.",
                        PrimaryLabel = "Trust anyway",
                        CancelLabel = "Cancel"
                    });
                    // The page may have left while the dialog was open; in that case, or on
                    // Cancel, nothing is stored.
                    if (!sure || !_active) return;
                }

                SafetyStore.SetTrusted(ssid, true);
                Refresh();
            }
            catch (Exception ex) { VpnLog.Write("Wi-Fi Guard trust change failed: " + ex.Message, "Warning"); }
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // The name comes from the row's Tag; a sender without a string Tag does nothing.
            var name = (sender as Button)?.Tag as string;
            if (string.IsNullOrEmpty(name)) return;
            SafetyStore.SetTrusted(name, false);
            Refresh();
        }

        private void Add_Click(object sender, RoutedEventArgs e) => AddTyped();

        private void AddBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Marked handled so Return adds the name and goes no further.
            if (e.Key == Key.Return) { e.Handled = true; AddTyped(); }
        }

        private void AddTyped()
        {
            // Whitespace-only input adds nothing and leaves the box as typed, with focus returned
            // to it.
            var name = (AddBox.Text ?? "").Trim();
            if (name.Length == 0) { AddBox.Focus(); return; }

            // An already-trusted name is left as it is, but the box is still cleared.
            if (!SafetyStore.IsTrusted(name)) SafetyStore.SetTrusted(name, true);
            AddBox.Text = "";
            Refresh();
        }

        /// <summary>Location is the permission behind reading Wi-Fi names, so that is where we send people.</summary>
        private void Location_Click(object sender, RoutedEventArgs e)
        {
            SecurityCheckupService.Open("ms-settings:privacy-location");
        }
    }
}
