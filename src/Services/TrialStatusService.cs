using System;
using System.Threading.Tasks;
using Lanratra.VPN.Models;
using Lanratra.VPN.Logging;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// The signed-in customer's own free trial status, read from the server through
    /// <see cref="SubscriptionService"/>.
    ///
    /// <para>
    /// This service asks the server whether the customer still holds the free trial
    /// offer, rather than guessing from plan names in the catalogue.
    /// </para>
    ///
    /// <para>
    /// Best-effort throughout. If this cannot be read the caller falls back to the
    /// plan catalogue, so a failure here can only hide or show the offer, never
    /// break the subscription screen.
    /// </para>
    /// </summary>
    public static class TrialStatusService
    {
        private const string TAG = "[TrialStatus]";

        private static readonly object _gate = new object();
        private static TrialStatusData _cached;
        private static DateTime _fetchedUtc = DateTime.MinValue;
        /// <summary>
        /// Reads within two minutes of each other reuse the same answer unless a refresh is forced.
        /// </summary>
        private static readonly TimeSpan Fresh = TimeSpan.FromMinutes(2);

        /// <summary>The last status read, or null. No network.</summary>
        public static TrialStatusData Cached
        {
            get { lock (_gate) return _cached; }
        }

        /// <summary>Whether this status says the customer still holds the offer.</summary>
        public static bool IsEligible(TrialStatusData status)
        {
            return status != null && status.TrialEligible;
        }

        /// <summary>Forget the cached answer, e.g. after claiming the trial or signing out.</summary>
        public static void Invalidate()
        {
            lock (_gate)
            {
                _cached = null;
                _fetchedUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// The status, re-using a recent read unless <paramref name="forceRefresh"/>.
        /// Returns null if there is no signed-in customer or the server could not be
        /// reached. Never throws.
        /// </summary>
        public static async Task<TrialStatusData> GetAsync(bool forceRefresh = false)
        {
            if (!forceRefresh)
            {
                lock (_gate)
                {
                    // A null cache is never treated as fresh, so failed reads are retried on the
                    // next call.
                    if (_cached != null && DateTime.UtcNow - _fetchedUtc < Fresh)
                        return _cached;
                }
            }

            var token = AuthTokenManager.CurrentToken;
            // With no signed-in customer the server is never asked and the cache is left
            // untouched.
            if (string.IsNullOrEmpty(token)) return null;

            try
            {
                var response = await new SubscriptionService().GetTrialStatusAsync(token).ConfigureAwait(false);

                // Failed or empty replies are not cached, so the previous good answer stays
                // available through Cached.
                if (response == null || !response.Success || response.Data == null)
                {
                    return null;
                }

                lock (_gate)
                {
                    _cached = response.Data;
                    _fetchedUtc = DateTime.UtcNow;
                }
                return response.Data;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
