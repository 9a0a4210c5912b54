/*
 * Polls the current subscription until it turns active or a time window ends. StartMonitoring
 * records the start time and fires the first check at once, then every 5 seconds. Each check
 * force-refreshes the subscription. When the status is "active", it invalidates MainVPNPage's
 * cache, stops the timer and raises SubscriptionUpdated. After 35 minutes it stops and raises
 * PaymentTimeout. Both events are raised on thread-pool timer threads, so UI subscribers must
 * marshal to the dispatcher.
 */
using System;
using System.Threading;
using System.Windows;
using Lanratra.VPN.Models;

namespace Lanratra.VPN.Services
{
    public class SubscriptionMonitor
    {
        public event Action<SubscriptionData> SubscriptionUpdated;
        public event Action PaymentTimeout;

        private Timer _timer;
        private readonly SubscriptionService _subscriptionService;
        private DateTime _monitoringStartTime;
        private const int CHECK_INTERVAL_MS = 5000;
        private const int TIMEOUT_MINUTES = 35; // Stop monitoring after 35 minutes

        private const string TAG = "[SubscriptionMonitor]";

        public SubscriptionMonitor()
        {
            _subscriptionService = new SubscriptionService();
        }

        /// <summary>
        /// Uses the caller's SubscriptionService in place of creating one.
        /// </summary>
        public SubscriptionMonitor(SubscriptionService subscriptionService)
        {
            _subscriptionService = subscriptionService;
        }

        public void StartMonitoring()
        {
            try
            {
                _monitoringStartTime = DateTime.Now;

                // Start first check immediately, then every 5 seconds
                _timer = new Timer(CheckSubscriptionStatus, null, 0, CHECK_INTERVAL_MS);
            }
            catch (Exception)
            {
            }
        }

        public void StopMonitoring()
        {
            try
            {
                _timer?.Dispose();
                _timer = null;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Declared async void because the timer callback must return void; all exceptions are
        /// swallowed here, so a failed check just waits for the next tick.
        /// </summary>
        private async void CheckSubscriptionStatus(object state)
        {
            try
            {
                // Stop monitoring after timeout
                var elapsedMinutes = DateTime.Now.Subtract(_monitoringStartTime).TotalMinutes;
                // The comparison is strict: a check at exactly 35 minutes still polls, while one
                // at 35.1 minutes times out.
                if (elapsedMinutes > TIMEOUT_MINUTES)
                {
                    StopMonitoring();
                    PaymentTimeout?.Invoke();
                    return;
                }

                var token = AuthTokenManager.CurrentToken;
                if (string.IsNullOrEmpty(token))
                {
                    // With no token this tick is skipped, but polling continues until the timeout.
                    return;
                }

                var response = await _subscriptionService.GetCurrentSubscriptionAsync(token, forceRefresh: true);

                // A failed response or a non-active status leaves the timer running, so polling
                // continues.
                if (response?.Success == true && response.Data?.Subscription != null)
                {
                    var subscription = response.Data.Subscription;

                    // Check if subscription is active
                    if (string.Equals(subscription.Status, "active", StringComparison.OrdinalIgnoreCase))
                    {
                        // Subscription is active! Invalidate cache to force fresh data
                        MainVPNPage.InvalidateSubscriptionCache();
                        StopMonitoring();
                        SubscriptionUpdated?.Invoke(subscription);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public MonitoringStatus GetStatus()
        {
            // Before StartMonitoring, the start time is the default DateTime, so elapsed time is
            // huge and remaining time clamps to 0. After 10 minutes, remaining time is 25.
            var elapsedMinutes = DateTime.Now.Subtract(_monitoringStartTime).TotalMinutes;
            var remainingMinutes = Math.Max(0, TIMEOUT_MINUTES - elapsedMinutes);

            return new MonitoringStatus
            {
                IsMonitoring = _timer != null,
                ElapsedMinutes = elapsedMinutes,
                RemainingMinutes = remainingMinutes,
                NextCheckInSeconds = CHECK_INTERVAL_MS / 1000.0
            };
        }

        public void Dispose()
        {
            StopMonitoring();
        }
    }

    public class MonitoringStatus
    {
        public bool IsMonitoring { get; set; }
        public double ElapsedMinutes { get; set; }
        public double RemainingMinutes { get; set; }
        public double NextCheckInSeconds { get; set; }
    }
}
