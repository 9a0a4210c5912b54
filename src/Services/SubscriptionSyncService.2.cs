using System;
using System.Threading;
using System.Threading.Tasks;
using Lanratra.VPN.Utils;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// Background re-validation of the signed-in user's entitlement,
    /// decoupled from app launch. Trial expiry, data exhaustion and a lapsed
    /// subscription are enforced within one cycle instead of only at the next launch.
    ///
    /// A cycle with a decisive answer updates the cached/persisted entitlement.
    /// An undecidable cycle (Unknown, including network failure) changes
    /// nothing: the previously cached state stays authoritative.
    /// </summary>
    public static class SubscriptionSyncService
    {
        private const string TAG = "[SubscriptionSync]";

        /// <summary>Re-validation cadence.</summary>
        public static readonly TimeSpan Interval = TimeSpan.FromHours(6);

        private static readonly object _sync = new object();
        private static Timer _timer;
        /// <summary>
        /// Acts as a 0/1 flag guarded by Interlocked so timer ticks and manual calls never evaluate
        /// concurrently.
        /// </summary>
        private static int _running;

        /// <summary>Timestamp of the last decisive cycle (null if never).</summary>
        public static DateTime? LastSyncUtc { get; private set; }

        /// <summary>Begins background re-validation. Idempotent.</summary>
        public static void Start()
        {
            lock (_sync)
            {
                if (_timer != null)
                {
                    return;
                }

                // The first cycle runs 5 seconds after Start, then every 6 hours; the returned
                // task is discarded, so its errors stay inside SyncNowAsync.
                _timer = new Timer(_ => { var ignore = SyncNowAsync(); }, null,
                    dueTime: TimeSpan.FromSeconds(5), period: Interval);
            }
        }

        /// <summary>Stops background re-validation.</summary>
        public static void Stop()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// Performs one re-validation cycle now. Safe to call anytime; overlapping
        /// calls are coalesced. Failure leaves the cached entitlement untouched.
        /// </summary>
        public static async Task SyncNowAsync()
        {
            var token = AuthTokenManager.CurrentToken;
            // The token check comes before claiming the flag, so an early return never leaves it
            // set.
            if (string.IsNullOrEmpty(token))
            {
                return;
            }

            // A call arriving while a cycle runs is dropped, not queued.
            if (Interlocked.Exchange(ref _running, 1) == 1)
            {
                return;
            }

            try
            {
                var result = await EntitlementService.EvaluateAsync(token).ConfigureAwait(false);
                if (result.State == EntitlementState.Unknown || result.State == EntitlementState.NotLoggedIn)
                {
                    // Inconclusive or signed out: don't change the cached entitlement.
                    return;
                }

                // Set only for decisive answers, so it records the last time the server actually
                // settled the entitlement.
                LastSyncUtc = DateTime.UtcNow;

                if (result.CanConnect)
                {
                    // Refresh the session cache and the durable record.
                    EntitlementService.CacheResult(result, (int)Interval.TotalMinutes);
                }
                else
                {
                    // Trial expired / data limit / subscription lapsed: revoke locally
                    // now rather than waiting for the next launch.
                    SessionCacheManager.Remove(EntitlementService.ConnectCacheKey);
                    if (result.Subscription != null)
                    {
                        SessionCacheManager.SetSubscription(result.Subscription);
                    }
                    // Persisting a denial overwrites any earlier allow on disk, so an offline
                    // launch cannot reuse it.
                    EntitlementService.Persist(result);
                }
            }
            catch (Exception)
            {
                // Network failures and the like — retry next cycle.
            }
            finally
            {
                // Released in finally so an exception or early return cannot block all later
                // cycles.
                _running = 0;
            }
        }
    }
}
