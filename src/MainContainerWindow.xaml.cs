using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Lanratra.VPN.Helpers;
using Lanratra.VPN.Properties;
using Lanratra.VPN.Safety;
using Lanratra.VPN.Services;
using Forms = System.Windows.Forms;

namespace Lanratra.VPN
{
    /// <summary>
    /// The main window: the sidebar, the frame every page opens in, the popup layer, the toasts
    /// and the tray icon. Closing it hides it to the tray when the user asked for that; the
    /// program ends only through QuitApplication.
    /// </summary>
    public partial class MainContainerWindow : Window
    {
        /// <summary>
        /// One connect page for the whole run, so the tray, the compact window and the Safety
        /// buttons all reach the same connect and disconnect through ToggleRequested.
        /// </summary>
        private readonly MainVPNPage _home = new MainVPNPage();
        private readonly Dictionary<Button, Type> _sections;
        private readonly Forms.NotifyIcon _tray;
        private CompactWindow _compact;
        private bool _navigated, _quitting, _firstFrame = true, _registered;

        public MainContainerWindow()
        {
            InitializeComponent();
            RestorePlacement();
            ToastService.Attach(ToastHost);
            PopupOverlayHelper.Initialize(PopupOverlay);

            _sections = new Dictionary<Button, Type>
            {
                [HomeButton] = typeof(MainVPNPage), [LocationsButton] = typeof(ServerLocationPage),
                [SafetyButton] = typeof(SafetyPage), [ToolsButton] = typeof(ToolsPage),
                [AccountButton] = typeof(AccountPage), [SubscriptionButton] = typeof(ActiveSubscriptionPage),
                [SettingsButton] = typeof(SettingsPage), [MenuButton] = typeof(Pages.MenuPage),
            };

            // The tray icon: a click opens the flyout; its menu carries the same toggle.
            var menu = new Forms.ContextMenuStrip();
            var toggle = menu.Items.Add("Connect", null, (s, e) => ConnectionStateService.RequestToggle());
            menu.Items.Add("Open Lanratra", null, (s, e) => ShowFromTray());
            menu.Items.Add("Quit", null, (s, e) => QuitApplication());
            menu.Opening += (s, e) => toggle.Text = ConnectionStateService.State == ConnectPhase.On
                || ConnectionStateService.State == ConnectPhase.Mid ? "Disconnect" : "Connect";
            _tray = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Shield, ContextMenuStrip = menu, Visible = true };
            _tray.MouseClick += (s, e) => { if (e.Button == Forms.MouseButtons.Left) new TrayFlyoutWindow().PlaceAndShow(); };
            ShowTrayState();

            // ToastService only asks when the user allows notifications.
            ToastService.WindowsNotificationRequested += (s, message) =>
                _tray.ShowBalloonTip(5000, "Lanratra VPN", message, Forms.ToolTipIcon.None);
            ConnectionStateService.Changed += (s, e) => Dispatcher.BeginInvoke(new Action(ShowTrayState));
            ConnectionStateService.ToggleRequested += (s, e) => Dispatcher.BeginInvoke(new Action(_home.Toggle));
            Application.Current.Exit += (s, e) => _tray.Dispose();

            // A window opened with no page named (after e-mail verification) shows the default one.
            Loaded += (s, e) =>
            {
                if (_navigated) return;
                if (AuthTokenManager.IsLoggedIn) NavigateToMainVPNPage();
                else NavigateToLoginPage();
            };
            ContentRendered += (s, e) =>
            {
                if (!_firstFrame) return;
                _firstFrame = false;
                if (Settings.Default.StartMinimisedToTray && AuthTokenManager.IsLoggedIn) Hide();
            };
        }

        // -------------------------------------------------------------------
        // Pages
        // -------------------------------------------------------------------

        private void Navigate(Page page)
        {
            _navigated = true;
            MainFrame.Navigate(page);
        }

        /// <summary>
        /// The connect page, or the adapter setup while it is still due. A signed-in start
        /// also starts the background services that run for the session.
        /// </summary>
        public void NavigateToMainVPNPage()
        {
            if (AdapterSetupPage.ShouldShow())
            {
                Navigate(new AdapterSetupPage());
                return;
            }
            if (AuthTokenManager.IsLoggedIn)
            {
                SubscriptionSyncService.Start();
                WifiAutoConnect.Start();
                if (!_registered) PushService.Register();
                _registered = true;
            }
            Navigate(_home);
            _home.TakePick();
        }

        public void NavigateToLoginPage() => Navigate(new LoginPage());

        public void NavigateToChoosePlanPage() => Navigate(new ChoosePlanPage());
        public void NavigateToSettingsPage() => Navigate(new SettingsPage());
        public void NavigateToAccountPage() => Navigate(new AccountPage());
        public void NavigateToLegalPage(bool showPrivacy) => Navigate(new LegalPage(showPrivacy));
        public void OpenLocations() => Navigate(new ServerLocationPage());

        private void Sidebar_Click(object sender, RoutedEventArgs e)
        {
            if (sender == HomeButton) NavigateToMainVPNPage();
            else Navigate((Page)Activator.CreateInstance(_sections[(Button)sender]));
        }

        private void MainFrame_Navigated(object sender, NavigationEventArgs e)
        {
            // Pages sit in a frame, which passes no inherited values on: they take the app's
            // ink and font here.
            if (e.Content is Page page)
            {
                page.SetResourceReference(Page.ForegroundProperty, "InkBrush");
                page.SetResourceReference(Page.FontFamilyProperty, "PoppinsRegular");
            }
            Sidebar.Visibility = AuthTokenManager.IsLoggedIn ? Visibility.Visible : Visibility.Collapsed;
            // Signed out, nothing behind the login page may be gone back to.
            if (e.Content is LoginPage)
                while (MainFrame.CanGoBack) MainFrame.RemoveBackEntry();

            // A page of a section's own keeps that section lit.
            var type = e.Content?.GetType();
            if (!_sections.ContainsValue(type)) return;
            foreach (var pair in _sections) pair.Key.Tag = pair.Value == type ? "on" : null;
        }

        // -------------------------------------------------------------------
        // Tray, compact mode and quitting
        // -------------------------------------------------------------------

        private void ShowTrayState()
        {
            // The tray tooltip holds at most 63 characters.
            var text = ConnectionStateService.TrayTooltip;
            _tray.Text = text.Length > 63 ? text.Substring(0, 63) : text;
        }

        public void ShowFromTray()
        {
            _compact?.Close();
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>The compact window closes itself right after this.</summary>
        public void LeaveCompactMode()
        {
            _compact = null;
            ShowFromTray();
        }

        /// <summary>Swaps the main window for the compact one.</summary>
        private void CompactButton_Click(object sender, RoutedEventArgs e)
        {
            if (_compact != null) return;
            _compact = new CompactWindow();
            _compact.Closed += (s, a) => { if (_compact == s) _compact = null; };
            _compact.Show();
            Hide();
        }

        /// <summary>Closing hides to the tray when the user chose that, else it quits.</summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (_quitting) return;
            e.Cancel = true;
            if (Settings.Default.StartMinimisedToTray)
            {
                SavePlacement();
                Hide();
                ToastService.Show("Lanratra is still running. The tunnel stays up.", alsoNotify: true);
            }
            else QuitApplication();
        }

        /// <summary>Closes the tunnel, then ends the program.</summary>
        public async void QuitApplication()
        {
            if (_quitting) return;
            _quitting = true;
            SavePlacement();
            Hide();
            _compact?.Close();
            _tray.Visible = false;
            try
            {
                if (ConnectionStateService.State != ConnectPhase.Off) await VpnEngine.StopAsync();
            }
            catch (Exception ex) { VpnLog.Write("Closing the tunnel on quit failed: " + ex.Message, "Warning"); }
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Signs out: the activity log, the tunnel and its data count while the session is still
        /// there, the stored session (already gone on a 401), the background sync, then the login
        /// page.
        /// </summary>
        public async void LogOut()
        {
            ActivityLogService.LogUserLogout();
            try
            {
                if (ConnectionStateService.State != ConnectPhase.Off) await VpnEngine.StopAsync();
                await _home.EndSessionAsync();
            }
            catch (Exception ex) { VpnLog.Write("Closing the tunnel on sign-out failed: " + ex.Message, "Warning"); }
            if (AuthTokenManager.IsLoggedIn) AuthTokenManager.Logout();
            SubscriptionSyncService.Stop();
            NavigateToLoginPage();
        }

        // -------------------------------------------------------------------
        // Placement, shared with the splash screen
        // -------------------------------------------------------------------

        private void RestorePlacement()
        {
            SplashScreen.ApplySavedBounds(this, Settings.Default);
            if (Settings.Default.WindowMaximised) WindowState = WindowState.Maximized;
        }

        private void SavePlacement()
        {
            try
            {
                var s = Settings.Default;
                var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
                if (bounds.IsEmpty) return;
                s.WindowMaximised = WindowState == WindowState.Maximized;
                s.WindowLeft = bounds.Left;
                s.WindowTop = bounds.Top;
                s.WindowWidth = bounds.Width;
                s.WindowHeight = bounds.Height;
                s.Save();
            }
            catch (Exception) { /* placement is a convenience */ }
        }
    }
}
