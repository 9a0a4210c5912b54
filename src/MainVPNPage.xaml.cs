using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Atom.Core.Models;
using Lanratra.VPN.Controls;
using Lanratra.VPN.Helpers;
using Lanratra.VPN.Services;
using Lanratra.VPN.Utils;

namespace Lanratra.VPN
{
    /// <summary>
    /// The connect page: the power button, the connection state and the chosen location. Its
    /// connect and disconnect also serve every RequestToggle (tray, compact window, Safety).
    /// </summary>
    public partial class MainVPNPage : Page
    {
        /// <summary>Counts the trial's data while a tunnel is up.</summary>
        private static readonly DataUsageTracker Usage = new DataUsageTracker();

        /// <summary>Reads the tunnel's byte totals for the count while the tunnel is up.</summary>
        private readonly DispatcherTimer _usageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// How old a stored allow may be to stand in while the backend can't be reached: the day
        /// for which a last-known subscription is trusted offline.
        /// </summary>
        private static readonly TimeSpan OfflineAllow = TimeSpan.FromDays(1);

        private static Task _engine;

        /// <summary>Null until this run has asked the backend itself, and again after a sign-out.</summary>
        private static bool? _isTrial;

        /// <summary>The last end of a data count, with its save and sync.</summary>
        private static Task _usageSaved = Task.CompletedTask;

        // The chosen location: a country (and city), the dedicated IP, or null for the
        // recommended country.
        private string _country, _city;
        private bool _dedicated;
        private ConnectPhase _shown;

        public MainVPNPage()
        {
            InitializeComponent();
            ConnectionStateService.Changed += (s, e) => Dispatcher.BeginInvoke(new Action(OnStateChanged));
            VpnEngine.Located += location => Dispatcher.BeginInvoke(new Action(() => ConnectionStateService.Describe(
                ConnectionStateService.ServerName ?? location.Country?.Name, location.Ip, ConnectionStateService.Protocol)));
            VpnEngine.ResumeRequested += Resume;
            _usageTimer.Tick += (s, e) => CountUsage();
            Usage.DataLimitReached += (s, e) => Dispatcher.BeginInvoke(new Action(async () =>
            {
                InvalidateSubscriptionCache();
                await VpnEngine.StopAsync();
                await SubscriptionPopup.ShowAsync(TrialDataMessage(e.LimitGB));
            }));
        }

        /// <summary>Forgets the cached connect answer, so the next connect asks the backend. Any thread.</summary>
        public static void InvalidateSubscriptionCache() => SessionCacheManager.Remove(EntitlementService.ConnectCacheKey);

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Attaching runs the check for a tunnel left from the last run, which may ask to resume.
            _ = StartEngineAsync();
            Render();
        }

        private static async Task StartEngineAsync()
        {
            try { await (_engine = _engine ?? VpnEngine.StartAsync()); }
            catch (Exception ex)
            {
                _engine = null;
                VpnLog.Write("The VPN engine did not start: " + ex.Message, "Warning");
            }
        }

        /// <summary>Dials a pick handed over by the location list or Pilot, read once.</summary>
        internal void TakePick()
        {
            var pick = LocationsService.PendingPick;
            bool dedicated = LocationsService.PendingDedicated;
            LocationsService.PendingPick = null;
            LocationsService.PendingDedicated = false;
            if (!dedicated && pick == null) return;
            // Only countries are dialled; a city row is shown under its country.
            Select(dedicated ? null : pick.Parent?.Name ?? pick.Name, dedicated ? null : pick.Parent != null ? pick.Name : null, dedicated);
            Connect();
        }

        /// <summary>Reconnects the tunnel that was up when the program last closed.</summary>
        private void Resume()
        {
            string target = VpnEngine.TakePendingResume();
            if (target == null) return;
            bool dedicated = target == "dedicated";
            Select(dedicated ? null : target, null, dedicated);
            Connect();
        }

        private void Select(string country, string city, bool dedicated)
        {
            _country = country;
            _city = city;
            _dedicated = dedicated;
            Render();
        }

        private void Power_Click(object sender, RoutedEventArgs e) => ConnectionStateService.RequestToggle();

        private void Location_Click(object sender, RoutedEventArgs e)
            => (Application.Current.MainWindow as MainContainerWindow)?.OpenLocations();

        // -------------------------------------------------------------------
        // Connect and disconnect
        // -------------------------------------------------------------------

        /// <summary>Connect, or break the session that is up or being set up.</summary>
        internal async void Toggle()
        {
            var state = ConnectionStateService.State;
            if (state != ConnectPhase.On && state != ConnectPhase.Mid)
            {
                Connect();
                return;
            }
            ConnectionStateService.TogglesSuspended = true;
            try { await VpnEngine.StopAsync(); }
            catch (Exception ex) { VpnLog.Write("Disconnect failed: " + ex.Message, "Warning"); }
            finally { ConnectionStateService.TogglesSuspended = false; }
        }

        /// <summary>
        /// Dials the chosen location once the backend allows it; a refusal is explained after
        /// the toggles are free again, since a checkout can take a while.
        /// </summary>
        private async void Connect()
        {
            if (ConnectionStateService.TogglesSuspended) return;
            ConnectionStateService.TogglesSuspended = true;
            // A pick while connected comes here with the tunnel up or being set up.
            bool up = ConnectionStateService.State == ConnectPhase.On || ConnectionStateService.State == ConnectPhase.Mid;
            ConnectionStateService.Set(ConnectPhase.Mid);
            EntitlementResult result = null;
            try
            {
                result = await CheckAsync();
                // Without an allow, no tunnel stays up under the Off or Err shown next.
                if (up && !result.CanConnect) await VpnEngine.StopAsync();
                if (result.State == EntitlementState.Unknown)
                    ConnectionStateService.Set(ConnectPhase.Err, "Lanratra couldn't check your subscription. Check your internet connection and try again.");
                else if (!result.CanConnect)
                    ConnectionStateService.Set(ConnectPhase.Off);
                else
                    await DialAsync();
            }
            catch (Exception ex)
            {
                VpnLog.Write("Connect failed: " + ex.Message, "Error");
                VpnEngine.Fail("Lanratra could not start the connection. Try again.");
            }
            finally { ConnectionStateService.TogglesSuspended = false; }

            if (result != null && !result.CanConnect && await ExplainRefusalAsync(result)) Connect();
        }

        /// <summary>
        /// What the backend says about connecting. The answer is cached for the sync period;
        /// with the backend out of reach, a recent stored allow for this user stands in.
        /// </summary>
        private static async Task<EntitlementResult> CheckAsync()
        {
            if (_isTrial.HasValue && SessionCacheManager.Get<bool?>(EntitlementService.ConnectCacheKey) == true)
                return new EntitlementResult { State = EntitlementState.Allowed };

            var result = await EntitlementService.EvaluateAsync(AuthTokenManager.CurrentToken);
            if (result.State == EntitlementState.Unknown)
            {
                if (EntitlementService.TryGetRecentAllow(OfflineAllow)) result.State = EntitlementState.Allowed;
                return result;
            }
            EntitlementService.CacheResult(result, (int)SubscriptionSyncService.Interval.TotalMinutes);
            _isTrial = result.Trial?.IsActive == true || result.Subscription?.IsTrial == true;
            return result;
        }

        /// <summary>The dedicated IP, the chosen country, else the recommended one.</summary>
        private async Task DialAsync()
        {
            await StartEngineAsync();
            string protocol = ProtocolPreference.Current;
            if (_dedicated)
            {
                ConnectionStateService.Describe(DedicatedIpService.Current?.CountryName ?? "your dedicated IP", null, protocol);
                _ = VpnEngine.ConnectDedicatedAsync();
                return;
            }

            string wanted = _country;
            Country country = await Task.Run(() => wanted == null ? AtomHelper.GetRecommendedCountry()
                : AtomHelper.GetCountriesCached()?.FirstOrDefault(c => string.Equals(c.Name, wanted, StringComparison.OrdinalIgnoreCase)));
            if (wanted == null && country != null) Select(country.Name, null, false);
            ConnectionStateService.Describe(_country, null, protocol);
            // No country makes the engine say the locations are still loading.
            _ = VpnEngine.ConnectAsync(country);
        }

        /// <summary>Tells the user why the connect was refused; true once a purchase went through.</summary>
        private async Task<bool> ExplainRefusalAsync(EntitlementResult result)
        {
            var main = Application.Current.MainWindow as MainContainerWindow;
            main?.ShowFromTray();
            switch (result.State)
            {
                case EntitlementState.NotLoggedIn:
                    main?.NavigateToLoginPage();
                    return false;
                case EntitlementState.TrialExpired:
                    await SubscriptionPopup.ShowAsync("Your free trial has ended. Choose a plan to stay protected.");
                    return false;
                case EntitlementState.TrialDataLimitReached:
                    await SubscriptionPopup.ShowAsync(TrialDataMessage((decimal)result.DataLimitGB));
                    return false;
                case EntitlementState.Unknown:
                    return false;
            }

            // A paid plan that has ended is offered again as it was.
            var sub = result.Subscription;
            var plan = sub == null || sub.IsTrial || sub.ExpiryDate > DateTime.UtcNow ? null
                : await new PlanService().GetPlanByIdAsync(sub.Plan);
            if (plan != null)
            {
                var checkout = await CheckoutDialog.ShowAsync(plan, sub.ExpiryDate.ToLocalTime().ToString("d MMMM yyyy"), sub.DedicatedIP != null);
                if (checkout.ChangePlan) main?.MainFrame.Navigate(new ActiveSubscriptionPage());
                return checkout.Confirmed && await new PaymentHandler().HandlePlanPurchaseAsync(
                    plan.Id, plan.Duration >= 12 ? "yearly" : "monthly", plan.Duration);
            }

            if (!await new SubscriptionService().ShowSubscriptionPopupIfNeededAsync(AuthTokenManager.CurrentToken))
                await SubscriptionPopup.ShowAsync(result.PopupMessage);
            return false;
        }

        private static string TrialDataMessage(decimal limitGB)
            => "You've used the " + limitGB.ToString("0.#") + " GB of data in your free trial. Choose a plan to keep browsing privately.";

        // -------------------------------------------------------------------
        // State
        // -------------------------------------------------------------------

        private void OnStateChanged()
        {
            var state = ConnectionStateService.State;
            if (state != _shown)
            {
                // The trial's data is counted while the tunnel is up and saved when it drops.
                if (state == ConnectPhase.On)
                {
                    Usage.StartTracking();
                    _ = Usage.RefreshUsageFromBackendAsync(AuthTokenManager.CurrentToken);
                    _usageTimer.Start();
                }
                else if (_shown == ConnectPhase.On)
                {
                    _usageTimer.Stop();
                    _usageSaved = Usage.StopTrackingAsync(AuthTokenManager.CurrentToken, _isTrial == true);
                }
                LocationsService.SetCurrent(_dedicated ? null : _country, state, _city);
                _shown = state;
            }
            Render();
        }

        /// <summary>
        /// Before a sign-out clears the session: ends the data count of a tunnel that has just
        /// closed and waits for its save, then forgets this account's trial.
        /// </summary>
        internal Task EndSessionAsync()
        {
            OnStateChanged();
            _isTrial = null;
            return _usageSaved;
        }

        /// <summary>Hands the tunnel adapters' byte totals to the data count.</summary>
        private static void CountUsage()
        {
            try
            {
                long received = 0, sent = 0;
                foreach (var adapter in VpnEngine.TunnelInterfaces())
                {
                    var stats = adapter.GetIPv4Statistics();
                    received += stats.BytesReceived;
                    sent += stats.BytesSent;
                }
                Usage.UpdateStats(received, sent, _isTrial == true);
            }
            catch (Exception ex) { VpnLog.Write("Data usage not read: " + ex.Message, "Warning"); }
        }

        private void Render()
        {
            var state = ConnectionStateService.State;
            bool on = state == ConnectPhase.On, mid = state == ConnectPhase.Mid, off = state == ConnectPhase.Off;
            string server = string.IsNullOrWhiteSpace(ConnectionStateService.ServerName) ? "the server" : ConnectionStateService.ServerName;

            Tracking.SetText(EyebrowText, on ? "PROTECTED · " + ConnectionStateService.Elapsed
                : mid ? "CONNECTING" : off ? "NOT CONNECTED" : "CONNECTION FAILED");
            HeadlineText.Text = on ? server : mid ? "Connecting…" : off ? "Unprotected" : "Couldn't reach " + server;
            SublineText.Text = on ? "Seen as " + (ConnectionStateService.ExitIp ?? "your new IP") + " · " + (ConnectionStateService.Protocol ?? "Automatic")
                : mid ? "Establishing the tunnel…" : off ? "Click to connect." : ConnectionStateService.ErrorReason ?? "Try another server.";

            PowerButton.SetResourceReference(Control.BackgroundProperty, off ? "PowerButtonBrush" : "PowerButtonDarkBrush");
            PowerButton.SetResourceReference(Control.ForegroundProperty, off ? "InkBrush" : "ConnectionStateBrush");
            PowerButton.ToolTip = on ? "Disconnect" : mid ? "Cancel" : off ? "Connect" : "Retry";

            LocationCaption.Text = on ? "CONNECTED TO" : mid ? "CONNECTING TO" : "CONNECT TO";
            LocationText.Text = _dedicated ? DedicatedIpService.Title
                : _country == null ? "Recommended location" : _city == null ? _country : _city + ", " + _country;
        }
    }
}
