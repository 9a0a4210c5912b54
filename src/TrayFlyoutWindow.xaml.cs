/*
 * Drives a flyout that summarises the shared connection state and dismisses itself on Escape,
 * after any of its actions, or when it loses activation. Changed events from
 * ConnectionStateService feed Render, which rewrites the labels and recolours shapes found in the
 * power button's template. PlaceAndShow is the way to open it, since it positions the window only
 * after it has been shown and laid out. The Switch, Open and Quit actions close the flyout first
 * and then forward to the main window when it is a MainContainerWindow.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Lanratra.VPN.Controls;
using Lanratra.VPN.Services;

namespace Lanratra.VPN
{
    /// <summary>
    /// The tray flyout. It closes as soon as it loses focus.
    /// </summary>
    public partial class TrayFlyoutWindow : Window
    {
        /// <summary>
        /// Set once closing begins and never cleared, since a closed window cannot be shown again;
        /// Window_Deactivated reads it.
        /// </summary>
        private bool _closing;

        public TrayFlyoutWindow()
        {
            InitializeComponent();

            ConnectionStateService.Changed += State_Changed;
            // The static event is unhooked on Closed so the service does not hold on to a
            // dismissed flyout.
            Closed += (s, e) => ConnectionStateService.Changed -= State_Changed;
            Closing += (s, e) => _closing = true;
            // Render runs here, before the window is shown; FindTemplateChild applies the button
            // template itself, so the parts are already available.
            Render();
        }

        private void State_Changed(object sender, EventArgs e)
        {
            // Changed may be raised off the UI thread, so such calls are queued onto the
            // dispatcher rather than run directly.
            if (Dispatcher.CheckAccess())
                Render();
            else
                Dispatcher.BeginInvoke((Action)Render);
        }

        private void Render()
        {
            var state = ConnectionStateService.State;

            bool connected = state == ConnectPhase.On;
            bool connecting = state == ConnectPhase.Mid;
            bool failed = state == ConnectPhase.Err;

            var server = string.IsNullOrWhiteSpace(ConnectionStateService.ServerName)
                ? "the server" : ConnectionStateService.ServerName;

            Tracking.SetText(EyebrowText, connected
                ? "PROTECTED · " + ConnectionStateService.Elapsed
                : connecting ? "CONNECTING" : failed ? "CONNECTION FAILED" : "NOT CONNECTED");
            HeadlineText.Text = connected ? server
                : connecting ? "Connecting…" : failed ? "Couldn't reach " + server : "Unprotected";
            // When connected, the subline joins the exit IP and protocol, giving "New IP ·
            // Automatic" when neither is known yet.
            SublineText.Text = connected ? (ConnectionStateService.ExitIp ?? "New IP") + " · " + (ConnectionStateService.Protocol ?? "Automatic")
                : connecting ? "Establishing the tunnel…" : failed ? "Try another server." : "Click to connect.";
            ServerText.Text = server;

            var disc = FindTemplateChild("Disc");
            var ring = FindTemplateChild("Ring");
            // Each lookup gives null when the part is missing or not a Shape, and the matching
            // update below is then skipped.
            var glyph = FindTemplateChild("Glyph") as Shape;

            if (disc != null)
                disc.SetResourceReference(Shape.FillProperty,
                    state == ConnectPhase.Off ? "PowerButtonBrush" : "PowerButtonDarkBrush");

            if (ring != null)
            {
                // The ring is hidden when off or connecting, at 0.6 opacity when connected, and
                // fully visible on failure.
                ring.Opacity = connected ? 0.6 : failed ? 1 : 0;
                ring.SetResourceReference(Shape.StrokeProperty,
                    connected ? "GreenBrush" : "LanratraRedBrush");
            }

            if (glyph != null)
            {
                if (state == ConnectPhase.Off)
                    glyph.SetResourceReference(Shape.StrokeProperty, "InkBrush");
                else
                    glyph.Stroke = new SolidColorBrush(ConnectionStateService.StateColor());
            }

            PowerButton.ToolTip = connected ? "Disconnect" : connecting ? "Cancel" : failed ? "Retry" : "Connect";
        }

        private Shape FindTemplateChild(string name)
        {
            PowerButton.ApplyTemplate();
            // The null-conditional covers a button with no template, and the as cast turns a part
            // of any other type into null.
            return PowerButton.Template?.FindName(name, PowerButton) as Shape;
        }

        // -------------------------------------------------------------------
        // Placement and dismissal
        // -------------------------------------------------------------------

        public void PlaceAndShow()
        {
            // WorkArea is the screen minus the taskbar, in device-independent units.
            var work = SystemParameters.WorkArea;

            Show();
            // UpdateLayout forces a layout pass so ActualHeight holds the rendered height before
            // it is used below.
            UpdateLayout();

            // The flyout is pinned to the bottom-right corner of the work area: for a work area
            // ending at 1920 by 1040, with Width 360 and ActualHeight 480, Left is 1560 and Top is
            // 560.
            Left = work.Right - Width;
            Top = work.Bottom - ActualHeight;
            // Activating and focusing the flyout means a later click elsewhere raises Deactivated,
            // which dismisses it.
            Activate();
            Focus();
        }

        private void Power_Click(object sender, RoutedEventArgs e) => ConnectionStateService.RequestToggle();

        private void Switch_Click(object sender, RoutedEventArgs e)
        {
            // The flyout is closed before the main window is brought up; if MainWindow is not a
            // MainContainerWindow, the flyout simply closes.
            Close();
            if (Application.Current.MainWindow is MainContainerWindow main)
            {
                main.ShowFromTray();
                main.OpenLocations();
            }
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            Close();
            if (Application.Current.MainWindow is MainContainerWindow main)
                main.ShowFromTray();
        }

        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            Close();
            if (Application.Current.MainWindow is MainContainerWindow main)
                main.QuitApplication();
        }

        /// <summary>
        /// Any click outside the flyout deactivates it, and deactivation dismisses it. Closing the
        /// active flyout deactivates it too, and a second Close would throw.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            if (!_closing) Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Close();
        }
    }
}
