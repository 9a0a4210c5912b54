/*
 * Drives a small window that mirrors the shared connection state and hands off to the main window
 * for anything larger. Changes from ConnectionStateService and LocationsService both lead to
 * Render, which rebuilds every label from the service's current values and then repaints the power
 * button's template parts and the map marker. The power button and Ctrl+Shift+C only ask the
 * service to toggle. The server card, shortcuts, Escape and the expand button go through Expand,
 * which leaves compact mode on the main window and closes this one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Lanratra.VPN.Controls;
using Lanratra.VPN.Properties;
using Lanratra.VPN.Services;

namespace Lanratra.VPN
{
    /// <summary>
    /// The small window. Opening it never touches the tunnel.
    /// </summary>
    public partial class CompactWindow : Window
    {
        public CompactWindow()
        {
            InitializeComponent();

            // Both events are static, so the handlers are removed on Closed; otherwise the
            // services would keep a closed window alive and go on rendering into it.
            ConnectionStateService.Changed += State_Changed;
            LocationsService.Changed += State_Changed;
            Closed += (s, e) =>
            {
                ConnectionStateService.Changed -= State_Changed;
                LocationsService.Changed -= State_Changed;
            };

            // The first render waits for Loaded so the named elements and the button template
            // exist; later renders come from the events.
            Loaded += (s, e) => Render();
        }

        private void State_Changed(object sender, EventArgs e)
        {
            // The services may raise Changed on any thread. On the UI thread the render happens at
            // once; from elsewhere it is queued with BeginInvoke, so the raising thread is not
            // blocked.
            if (Dispatcher.CheckAccess())
                Render();
            else
                Dispatcher.BeginInvoke((Action)Render);
        }

        private void Render()
        {
            var state = ConnectionStateService.State;

            bool off = state == ConnectPhase.Off;
            bool connecting = state == ConnectPhase.Mid;
            bool connected = state == ConnectPhase.On;
            bool failed = state == ConnectPhase.Err;

            var server = string.IsNullOrWhiteSpace(ConnectionStateService.ServerName)
                ? "the server"
                : ConnectionStateService.ServerName;

            var protocol = ConnectionStateService.Protocol ?? "Automatic";

            Tracking.SetText(EyebrowText, connected
                ? "PROTECTED · " + ConnectionStateService.Elapsed
                : connecting ? "CONNECTING" : failed ? "CONNECTION FAILED" : "NOT CONNECTED");
            // For example, a failed attempt with a blank ServerName shows "Couldn't reach the
            // server" and "Try another server.", with protocol "Not in use", IP "—" and the
            // tooltip "Retry".
            HeadlineText.Text = off ? "Unprotected" : failed ? "Couldn't reach " + server : server;
            SublineText.Text = connected
                ? "Seen as " + (ConnectionStateService.ExitIp ?? "your new IP")
                : connecting ? "Establishing the tunnel…" : failed ? "Try another server." : "Tap to connect.";

            ServerCard.Tag = connected ? "CONNECTED TO" : connecting ? "CONNECTING TO" : failed ? "FAILED" : "CONNECT TO";
            ServerCard.Content = server;
            ProtocolText.Text = off || failed ? "Not in use" : protocol;
            // The exit IP is shown only when connected. While connecting the field reads
            // "Changing…", and any other state shows a dash.
            IpText.Text = connected ? ConnectionStateService.ExitIp ?? "—" : connecting ? "Changing…" : "—";

            PaintButton(state);
            PaintMap(state, server);

            PowerButton.ToolTip = off ? "Connect (Ctrl+Shift+C)" : connecting ? "Cancel"
                : failed ? "Retry" : "Disconnect (Ctrl+Shift+C)";
        }

        private void PaintButton(ConnectPhase state)
        {
            // ApplyTemplate makes sure the template's named parts exist before they are looked up.
            // Each part below is optional and is skipped when it is missing or of another type.
            PowerButton.ApplyTemplate();
            var template = PowerButton.Template;
            if (template == null) return;

            if (template.FindName("Disc", PowerButton) is Border disc)
                disc.SetResourceReference(Border.BackgroundProperty,
                    state == ConnectPhase.Off ? "PowerButtonBrush" : "PowerButtonDarkBrush");

            if (template.FindName("Ring", PowerButton) is Border ring)
            {
                // The ring is hidden when off or connecting, partly visible when connected, and
                // fully visible on failure; its brush is green only when connected.
                ring.Opacity = state == ConnectPhase.On ? 0.6 : state == ConnectPhase.Err ? 1 : 0;
                ring.SetResourceReference(Border.BorderBrushProperty,
                    state == ConnectPhase.On ? "GreenBrush" : "LanratraRedBrush");
            }

            if (template.FindName("Glyph", PowerButton) is Shape glyph)
            {
                if (state == ConnectPhase.Off)
                    glyph.SetResourceReference(Shape.StrokeProperty, "InkBrush");
                else
                    glyph.Stroke = new SolidColorBrush(ConnectionStateService.StateColor());
            }

            // The glow is a GradientStop inside the template, so it needs an explicit handle.
            if (template.FindName("GlowStop", PowerButton) is GradientStop glow)
                glow.Color = state == ConnectPhase.On ? Color.FromArgb(0x38, 0x2F, 0xD0, 0x7A)
                    : state == ConnectPhase.Mid ? Color.FromArgb(0x42, 0xFF, 0xB0, 0x20)
                    : Color.FromArgb(0x4D, 0xE8, 0x17, 0x2E);
        }

        /// <summary>Lights the server's country when it is known, otherwise clears the marker.</summary>
        private void PaintMap(ConnectPhase state, string server)
        {
            // The lookup uses the raw ServerName rather than the "the server" fallback, and in the
            // failed and connecting states the marker's label becomes "Unreachable" or
            // "Connecting" instead of the name.
            if (WorldMapView.TryCountryCentre(ConnectionStateService.ServerName, out var lon, out var lat))
                MapView.Render(state, lon, lat, ConnectionStateService.ServerName,
                    state == ConnectPhase.Err ? "Unreachable" : state == ConnectPhase.Mid ? "Connecting" : server);
            else
                MapView.Render(state, null, null, null, "");
        }

        // -------------------------------------------------------------------
        // Behaviour
        // -------------------------------------------------------------------

        private void Power_Click(object sender, RoutedEventArgs e)
        {
            // Only a request is made here; the window changes once the service raises Changed and
            // Render runs.
            ConnectionStateService.RequestToggle();
        }

        private void ServerCard_Click(object sender, RoutedEventArgs e)
        {
            var main = Expand();
            main?.OpenLocations();
        }

        private void Shortcut_Click(object sender, RoutedEventArgs e)
        {
            var main = Expand();
            if (main == null) return;

            if (sender == ShortcutLocations) main.OpenLocations();
            else if (sender == ShortcutSettings) main.NavigateToSettingsPage();
            else if (sender == ShortcutAccount) main.NavigateToAccountPage();
        }

        private void Expand_Click(object sender, RoutedEventArgs e) => Expand();

        /// <summary>Shows the main window first and only then removes this one, so there is never a moment with no window to attach to.</summary>
        private MainContainerWindow Expand()
        {
            // When MainWindow is not a MainContainerWindow, nothing is shown, this window still
            // closes and null is returned, so callers open nothing further.
            var main = Application.Current.MainWindow as MainContainerWindow;
            main?.LeaveCompactMode();
            Close();
            return main;
        }

        private void Minimise_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // With this setting on, the window is only hidden, so Closed does not fire and the
            // state handlers stay subscribed. Otherwise the whole application quits through the
            // main window, or just this window closes if there is none.
            if (Settings.Default.StartMinimisedToTray)
            {
                Hide();
                ToastService.Show("Lanratra is still running. The tunnel stays up.", alsoNotify: true);
            }
            else
            {
                if (Application.Current.MainWindow is MainContainerWindow main)
                    main.QuitApplication();
                else
                    Close();
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Modifiers must equal exactly Ctrl+Shift, so also holding Alt or the Windows key does
            // not trigger the toggle.
            if (e.Key == Key.Escape) Expand();
            // The power button's shortcut, as its tooltip says.
            else if (e.Key == Key.C && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)) Power_Click(sender, e);
        }
    }
}
