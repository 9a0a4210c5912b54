using Lanratra.VPN.Models;
using System;
using System.Threading;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// Polls the subscription after a payment starts, until the status turns "active" or 35 minutes
    /// pass.
    /// </summary>
    public class SubscriptionMonitor
    {
        // Events
        public event Action<SubscriptionData> SubscriptionUpdated;
        public event Action PaymentTimeout;

        // Private fields
        private Timer _timer;
        private readonly SubscriptionService _subscriptionService;
        private DateTime _monitoringStartTime;

        // Constants
        private const int CHECK_INTERVAL_MS = 5000;
        /// <summary>
        /// Measured from the most recent StartMonitoring call.
        /// </summary>
        private const int TIMEOUT_MINUTES = 35;


        // Logging tag
        private const string TAG = "[SubscriptionMonitor]";

        // ==================== CONSTRUCTOR ====================

        public SubscriptionMonitor()
        {
            _subscriptionService = new SubscriptionService();
        }

        public SubscriptionMonitor(SubscriptionService subscriptionService)
        {
            _subscriptionService = subscriptionService;
        }

        // ==================== MAIN METHODS ====================

        /// <summary>
        /// Starts polling the subscription every 5 seconds, with a timeout
        /// </summary>
        public void StartMonitoring()
        {
            try
            {
                // Each StartMonitoring call restarts the timeout window.
                _monitoringStartTime = DateTime.Now;

                // Start timer immediately (0ms), then every 5 seconds
                _timer = new Timer(CheckSubscriptionStatus, null, 0, CHECK_INTERVAL_MS);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Stops the monitoring and releases resources
        /// </summary>
        public void StopMonitoring()
        {
            try
            {
                _timer?.Dispose();
                _timer = null;
            }
            catch (Exception ex)
            {
            }
        }

        // ==================== PRIVATE METHODS ====================

        /// <summary>
        /// Checks the subscription status every 5 seconds and checks for 35-minute timeout
        /// </summary>
        private async void CheckSubscriptionStatus(object state)
        {
            // Ticks run on pool threads and the timer does not wait for them, so a request slower
            // than 5 seconds can overlap the next tick. Exceptions must be caught here because
            // this method is async void.
            try
            {
                // Check if 35 minutes have passed
                TimeSpan elapsedTime = DateTime.Now.Subtract(_monitoringStartTime);

                // The limit is strictly more than 35 minutes and is checked only on ticks, so the
                // timeout fires up to 5 seconds late.
                if (elapsedTime.TotalMinutes > TIMEOUT_MINUTES)
                {

                    // Stopped before the event so no later tick runs. Both events are raised on a
                    // pool thread, not the UI thread.
                    StopMonitoring();
                    PaymentTimeout?.Invoke();
                    return;
                }

                // Get the current token
                string token = AuthTokenManager.CurrentToken;
                if (string.IsNullOrEmpty(token))
                {
                    // With no token this tick is skipped, but polling and the timeout continue.
                    return;
                }

                // Check current subscription status
                var response = await _subscriptionService.GetCurrentSubscriptionAsync(token, forceRefresh: true);

                if (response?.Success == true)
                {
                    if (response.Data?.Subscription != null)
                    {
                        var subscription = response.Data.Subscription;

                        // Check if subscription is now active
                        if (string.Equals(subscription.Status, "active", StringComparison.OrdinalIgnoreCase))
                        {
                            // Drop the main page's cached subscription status
                            MainVPNPage.InvalidateSubscriptionCache();

                            // Stopped before SubscriptionUpdated fires, so success is reported
                            // once from this tick.
                            StopMonitoring();
                            SubscriptionUpdated?.Invoke(subscription);
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Gets the current monitoring status
        /// </summary>
        public MonitoringStatus GetStatus()
        {
            // Before the first start the start time is DateTime.MinValue, so elapsed time is huge
            // and remaining time is 0.
            TimeSpan elapsedTime = DateTime.Now.Subtract(_monitoringStartTime);

            // NextCheckInSeconds is always the fixed interval of 5 seconds, not the time left
            // until the next tick.
            return new MonitoringStatus
            {
                IsMonitoring = _timer != null,
                ElapsedMinutes = elapsedTime.TotalMinutes,
                RemainingMinutes = Math.Max(0, TIMEOUT_MINUTES - elapsedTime.TotalMinutes),
                NextCheckInSeconds = CHECK_INTERVAL_MS / 1000
            };
        }

        /// <summary>
        /// Releases resources
        /// </summary>
        public void Dispose()
        {
            StopMonitoring();
        }
    }

    /// <summary>
    /// Class to represent the monitoring status
    /// </summary>
    public class MonitoringStatus
    {
        public bool IsMonitoring { get; set; }
        public double ElapsedMinutes { get; set; }
        public double RemainingMinutes { get; set; }
        public double NextCheckInSeconds { get; set; }
    }
}
