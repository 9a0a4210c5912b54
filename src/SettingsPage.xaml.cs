/*
 * Backs the settings page: Page_Loaded fills every control from the saved settings, the registry,
 * the protocol preference and the split-tunnel store, and the click handlers write each change
 * back as it happens. The _loading flag is set for the length of that fill, and the handlers that
 * persist changes check it so that filling the page does not write anything back. Most toggles
 * save through Settings.Default, while launch-at-sign-in also writes a per-user Run registry
 * entry. The split-tunnel app list is held in one collection bound to the list and saved as a
 * whole after each edit.
 */
using Lanratra.VPN.Properties;
using Lanratra.VPN.Services;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Lanratra.VPN
{
    public partial class SettingsPage : Page
    {
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "Lanratra VPN";
        /// <summary>
        /// Older entry name, still checked when reading and removed whenever the entry is written.
        /// </summary>
        private const string LegacyRunValue = "LanratraVPN";

        /// <summary>
        /// The one collection bound as the list's ItemsSource, so adding to it updates the list on
        /// screen.
        /// </summary>
        private readonly ObservableCollection<SplitApp> _splitApps = new ObservableCollection<SplitApp>();
        /// <summary>
        /// True only while Page_Loaded is copying stored values into the controls.
        /// </summary>
        private bool _loading;

        public SettingsPage()
        {
            InitializeComponent();
            LegalVersionText.Text = "Last updated " + PolicyService.LastUpdatedDate(PolicyKind.Terms);
        }

        private void Legal_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when the page is hosted in any other kind of window.
            if (Window.GetWindow(this) is MainContainerWindow host)
                host.NavigateToLegalPage(false);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _loading = true;

            // Joins the two parts with a middle dot, giving for example "Version 3.1.0 · Adapter
            // installed".
            VersionText.Text = string.Join(" · ",
                "Version " + AppVersion(),
                AdapterInstalled() ? "Adapter installed" : "Adapter not installed");

            Settings s = Settings.Default;
            // Reflects the registry rather than the saved flag, which is used only when the
            // registry cannot be read.
            LaunchToggle.IsChecked = IsRunOnStartupRegistered(s.LaunchAtSignIn);
            TrayToggle.IsChecked = s.StartMinimisedToTray;
            WifiToggle.IsChecked = s.AutoConnectUntrustedWifi;
            KillSwitchToggle.IsChecked = s.KillSwitch;
            NotificationsToggle.IsChecked = s.AllowNotifications;
            SplitToggle.IsChecked = s.SplitTunnelingEnabled;

            SelectProtocol(ProtocolPreference.Current);

            // Loaded comes again when the page is returned to from the history, so the list is
            // refilled rather than added to.
            _splitApps.Clear();
            foreach (SplitApp a in SplitTunnelService.Load())
                _splitApps.Add(a);
            SplitAppList.ItemsSource = _splitApps;
            ApplySplitEnabled();

            _loading = false;
        }

        // -------------------------------------------------------------------
        // Updates
        // -------------------------------------------------------------------

        private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            // The link stays disabled while the check is awaited, so a second click cannot start
            // another check; a null result puts the original label back.
            UpdateLink.IsEnabled = false;
            UpdateText.Text = "Checking for updates...";
            string result = await UpdateService.CheckNowAsync();
            UpdateText.Text = result ?? "Check for updates";
            UpdateLink.IsEnabled = true;
        }

        private static string AppVersion()
        {
            try { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
            catch (Exception) { return "2.4.0"; }
        }

        private static bool AdapterInstalled()
        {
            return AdapterService.IsInstalled();
        }

        // -------------------------------------------------------------------
        // Protocol
        // -------------------------------------------------------------------

        private void SelectProtocol(string protocol)
        {
            // A null or unknown value leaves both of these unchecked, so Automatic is selected;
            // for example "OpenVPN TCP/443" checks OpenVPN and shows the note about blocked
            // networks.
            ProtocolWireGuard.IsChecked = protocol == "WireGuard";
            // ProtocolPage stores "OpenVPN UDP" and "OpenVPN TCP/443"; both are OpenVPN here.
            ProtocolOpenVpn.IsChecked = protocol != null && protocol.StartsWith("OpenVPN");
            ProtocolAutomatic.IsChecked = !ProtocolWireGuard.IsChecked.Value
                                          && !ProtocolOpenVpn.IsChecked.Value;

            ProtocolNote.Text = ProtocolWireGuard.IsChecked.Value
                ? "Fastest and recommended. Modern cryptography, quick reconnects."
                : ProtocolOpenVpn.IsChecked.Value
                    ? "Slower to connect, but it gets through networks that block everything else."
                    : "Lanratra picks the fastest protocol that the current network allows.";
        }

        private void Protocol_Click(object sender, RoutedEventArgs e)
        {
            // Buttons are told apart by reference; any sender other than the two named buttons
            // counts as Automatic, and OpenVPN is stored without a transport suffix.
            string protocol = sender == ProtocolWireGuard ? "WireGuard"
                : sender == ProtocolOpenVpn ? "OpenVPN"
                : "Automatic";

            SelectProtocol(protocol);
            if (!_loading) ProtocolPreference.Set(protocol);
        }

        // -------------------------------------------------------------------
        // Toggle rows — the whole row is the control, not just the switch
        // -------------------------------------------------------------------

        private void ToggleRow_Click(object sender, RoutedEventArgs e)
        {
            // The row, not the switch, receives the click, so each branch flips its switch by hand
            // and then copies the new value into the settings.
            if (_loading) return;

            Settings s = Settings.Default;

            if (sender == LaunchRow)
            {
                LaunchToggle.IsChecked = !LaunchToggle.IsChecked.Value;
                s.LaunchAtSignIn = LaunchToggle.IsChecked.Value;
                SetRunOnStartup(s.LaunchAtSignIn);
            }
            else if (sender == TrayRow)
            {
                TrayToggle.IsChecked = !TrayToggle.IsChecked.Value;
                s.StartMinimisedToTray = TrayToggle.IsChecked.Value;
            }
            else if (sender == WifiRow)
            {
                WifiToggle.IsChecked = !WifiToggle.IsChecked.Value;
                s.AutoConnectUntrustedWifi = WifiToggle.IsChecked.Value;
            }
            else if (sender == KillSwitchRow)
            {
                KillSwitchToggle.IsChecked = !KillSwitchToggle.IsChecked.Value;
                s.KillSwitch = KillSwitchToggle.IsChecked.Value;

                // Turning the kill switch off while disconnected lifts the
                // block at once, without having to connect first.
                ConnectPhase phase = ConnectionStateService.State;
                // Only Off-type phases qualify; with the tunnel On or Mid the block is left as it
                // is.
                if (!s.KillSwitch && phase != ConnectPhase.On && phase != ConnectPhase.Mid)
                    VpnEngine.LiftKillSwitchAsync();
            }
            else if (sender == NotificationsRow)
            {
                NotificationsToggle.IsChecked = !NotificationsToggle.IsChecked.Value;
                s.AllowNotifications = NotificationsToggle.IsChecked.Value;
            }
            else { return; }

            // One save after whichever branch ran, so each toggle change is written at once.
            Save();
        }

        // -------------------------------------------------------------------
        // Run at sign-in
        // -------------------------------------------------------------------

        private static bool IsRunOnStartupRegistered(bool fallback)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, false))
                {
                    if (k == null) return fallback;
                    // Either entry name counts as enabled, so a machine that still has only the
                    // old name shows as on.
                    return k.GetValue(RunValue) != null || k.GetValue(LegacyRunValue) != null;
                }
            }
            catch (Exception) { return fallback; }
        }

        private static void SetRunOnStartup(bool enable)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    // A missing Run key is not created, so the setting is saved but no entry is
                    // written.
                    if (k == null) return;

                    // Retire the old entry name so the PC doesn't launch twice.
                    k.DeleteValue(LegacyRunValue, false);

                    if (enable)
                        k.SetValue(RunValue, "\"" + Assembly.GetExecutingAssembly().Location + "\"");
                    else
                        k.DeleteValue(RunValue, false);
                }
            }
            catch (Exception) { /* shell policy may block Run/startup entries — nothing to do */ }
        }

        // -------------------------------------------------------------------
        // Split tunnelling
        // -------------------------------------------------------------------

        private void SplitToggle_Click(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            // Unlike the rows, this toggle flips itself, so its new state is read directly.
            Settings.Default.SplitTunnelingEnabled = SplitToggle.IsChecked.Value;
            Save();
            ApplySplitEnabled();
        }

        private void ApplySplitEnabled()
        {
            // Comparing with true treats an unset state as off.
            bool on = SplitToggle.IsChecked == true;
            SplitSection.Opacity = on ? 1.0 : 0.45;
            // Dimmed and with hit testing off, the section's controls stop taking mouse clicks
            // while split tunnelling is off.
            SplitSection.IsHitTestVisible = on;
        }

        private void SplitMode_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext is the list item, so the handler ignores clicks
            // that do not come from a SplitApp row.
            if (!(sender is FrameworkElement element) || !(element.DataContext is SplitApp app))
                return;

            app.Bypass = !app.Bypass;
            // The whole list is saved again after each flip, not just the changed entry.
            SplitTunnelService.Save(_splitApps);
            // Marked handled so the click does not go on to the row or list around the button.
            e.Handled = true;
        }

        private void AddApp_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Choose an app",
                Filter = "Programs (*.exe)|*.exe",
                CheckFileExists = true
            };
            if (dialog.ShowDialog() != true) return;

            string path = dialog.FileName;
            // Paths are compared ignoring case, so a file picked a second time under different
            // casing is not added twice.
            if (_splitApps.Any(a => string.Equals(a.Path, path, StringComparison.OrdinalIgnoreCase)))
                return;

            _splitApps.Add(new SplitApp
            {
                Name = System.IO.Path.GetFileNameWithoutExtension(path),
                Path = path
            });
            SplitTunnelService.Save(_splitApps);
        }

        private static void Save()
        {
            // A failed save loses nothing for the current session, since the values stay in
            // Settings.Default in memory.
            try { Settings.Default.Save(); }
            catch (Exception) { /* not persisted — defaults still work for this session */ }
        }
    }
}
