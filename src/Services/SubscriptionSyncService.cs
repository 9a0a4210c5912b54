using Lanratra.VPN.Models;
using Lanratra.VPN.Utils;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// Re-reads the subscription so an expiry that happens while the app is open
    /// is reflected immediately — not just on the next app launch, restart or
    /// connect attempt.
    ///
    /// Fail-open on purpose: a transient network failure must never lock a paid
    /// member out onto the gate for something as trivial as a dropped Wi-Fi
    /// connection. Only an authoritative "no access" result demotes anything.
    /// </summary>
    public static class SubscriptionSyncService
    {
        private const string TAG = "[SubscriptionSync]";
        public static readonly TimeSpan Interval = TimeSpan.FromHours(6);

        private static Timer _timer;
        private static readonly object _sync = new object();

        private static int _running; // 0 / 1 — guard against overlapping passes

        /// <summary>
        /// UTC time of the most recent pass that got a definite answer from the
        /// backend (even if that answer was "no access").
        /// </summary>
        public static DateTime? LastSyncUtc { get; private set; }

        public static void Start()
        {
            lock (_sync)
            {
                // Start can be called more than once; a second call keeps the existing timer.
                if (_timer != null) return;

                // The first pass runs 5 seconds after Start, then every 6 hours. The task is
                // discarded because SyncNowAsync catches its own errors.
                _timer = new Timer(_ => _ = SyncNowAsync(),
                    null,
                    TimeSpan.FromSeconds(5),
                    Interval);
            }
        }

        public static void Stop()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public static async Task SyncNowAsync()
        {
            var token = AuthTokenManager.CurrentToken;
            // Without a token the pass returns before taking the overlap guard, so the guard stays
            // free.
            if (string.IsNullOrEmpty(token))
                return;

            // Skip if a pass is already in flight (timer tick + manual refresh).
            if (Interlocked.Exchange(ref _running, 1) == 1)
                return;

            try
            {
                var result = await EntitlementService.EvaluateAsync(token).ConfigureAwait(false);

                // LastSyncUtc also stays unchanged, since no definite answer arrived.
                if (result.State == EntitlementState.Unknown || result.State == EntitlementState.NotLoggedIn)
                    return; // transient — leave the cache untouched

                LastSyncUtc = DateTime.UtcNow;

                if (result.CanConnect)
                {
                    // Refresh the entitlement cache.
                    EntitlementService.CacheResult(result, (int)Interval.TotalMinutes);
                    return;
                }

                // Authoritative: access has been lost. Evict the cached entitlement
                // and store the new state.
                SessionCacheManager.Remove("subscription_check_result");
                if (result.Subscription != null)
                    SessionCacheManager.SetSubscription(result.Subscription);

                EntitlementService.Persist(result);
            }
            catch (Exception)
            {
                // Fail open.
            }
            finally
            {
                // Reset in finally so that a failed pass never blocks later ones.
                _running = 0;
            }
        }
    }
}
