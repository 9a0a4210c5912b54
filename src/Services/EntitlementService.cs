/*
 * Decides whether the signed-in user may connect, and remembers that decision. EvaluateAsync asks
 * SubscriptionService for trial status, the popup flag and the current subscription, and reduces
 * them to one EntitlementState. CacheResult puts the connect flag and subscription into the
 * session cache, then calls Persist. Persist writes a small JSON record, tagged with the current
 * user ID, to AppData. TryGetRecentAllow reads that record back and grants access only if it
 * allowed connecting, is recent enough and does not belong to a different user. Unknown and
 * NotLoggedIn results are never cached or written.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Lanratra.VPN.Models;
using Lanratra.VPN.Utils;
using Newtonsoft.Json;

namespace Lanratra.VPN.Services
{
    public sealed class EntitlementResult
    {
        public EntitlementState State { get; set; } = EntitlementState.Unknown;
        public SubscriptionData Subscription { get; set; }
        public SubscriptionResponse SubscriptionResponse { get; set; }
        public TrialInfo Trial { get; set; }
        public bool ShouldShowPopup { get; set; }
        public string PopupMessage { get; set; }
        public double DataLimitGB { get; set; }
        /// <summary>
        /// Set when the result is constructed, that is, when evaluation starts. Persist stores this
        /// time, and TryGetRecentAllow measures age against it.
        /// </summary>
        public DateTime CheckedAtUtc { get; set; } = DateTime.UtcNow;

        public bool CanConnect
        {
            // Only Allowed grants access; every other state, including Unknown, denies.
            get { return State == EntitlementState.Allowed; }
        }
    }

    public static class EntitlementService
    {
        private const string TAG = "[Entitlement]";
        private static readonly string StateFile = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "LanratraVPN", "entitlement_state.json");

        /// <summary>
        /// Public so that other code can drop the same session-cache entry when access is lost.
        /// </summary>
        public const string ConnectCacheKey = "subscription_check_result";

        public static async Task<EntitlementResult> EvaluateAsync(string token)
        {
            var result = new EntitlementResult();
            // Without a token, no network call is made.
            if (string.IsNullOrEmpty(token))
            {
                result.State = EntitlementState.NotLoggedIn;
                return result;
            }

            try
            {
                var subscriptionService = new SubscriptionService();
                var trialStatus = await subscriptionService.GetTrialStatusAsync(token);
                if (trialStatus != null && trialStatus.Success && trialStatus.Data != null)
                {
                    var trialInfo = trialStatus.Data.TrialInfo;
                    result.Trial = trialInfo;
                    // The trial checks run only for an active trial and before any subscription
                    // lookup. A trial with DaysRemaining of zero or less, or with usage at its
                    // limit, returns early.
                    if (trialInfo != null && trialInfo.IsActive)
                    {
                        if (trialInfo.DaysRemaining <= 0)
                        {
                            result.State = EntitlementState.TrialExpired;
                            return result;
                        }
                        // Usage equal to the limit counts as reached; for example, Used 5 and
                        // Limit 5 gives TrialDataLimitReached.
                        if (trialInfo.DataUsage != null && trialInfo.DataUsage.Used >= trialInfo.DataUsage.Limit)
                        {
                            result.State = EntitlementState.TrialDataLimitReached;
                            result.DataLimitGB = System.Convert.ToDouble(trialInfo.DataUsage.Limit);
                            return result;
                        }
                    }
                }

                var shouldShowPopup = await subscriptionService.ShouldShowSubscriptionPopupAsync(token);
                var currentSub = await subscriptionService.GetCurrentSubscriptionAsync(token, false);
                // None of the three calls answered: the backend is out of reach, which is Unknown.
                if (trialStatus == null && !shouldShowPopup && currentSub == null) return result;
                result.SubscriptionResponse = currentSub;
                result.Subscription = currentSub?.Data?.Subscription;

                bool hasValidSubscription = false;
                var sub = result.Subscription;
                if (currentSub != null && currentSub.Success && sub != null)
                {
                    // The status comparison ignores case, so "ACTIVE" counts. Expiry is inclusive
                    // against UtcNow: status "active" with an ExpiryDate a day ahead gives
                    // Allowed, while one already past gives NoActiveSubscription.
                    var status = sub.Status?.ToLowerInvariant() ?? string.Empty;
                    hasValidSubscription = status == "active" && DateTime.UtcNow <= sub.ExpiryDate;
                }

                if (hasValidSubscription)
                {
                    result.State = EntitlementState.Allowed;
                }
                else
                {
                    result.State = EntitlementState.NoActiveSubscription;
                    result.ShouldShowPopup = shouldShowPopup;
                    // The popup message is built even when currentSub is null, and the null is
                    // passed through.
                    result.PopupMessage = subscriptionService.GetSubscriptionPopupMessage(currentSub);
                }

                return result;
            }
            catch (Exception)
            {
                // A thrown exception means "can't tell". CacheResult and Persist both ignore this
                // state, so earlier stored decisions survive.
                result.State = EntitlementState.Unknown;
                return result;
            }
        }

        /// <summary>
        /// Caches the result for UI gating and persists it durably, keyed by user.
        /// Unknown and NotLoggedIn are not persisted (they encode "can't tell", which
        /// must never be served as a durable answer on a later offline launch).
        /// </summary>
        public static void CacheResult(EntitlementResult result, int minutes)
        {
            if (result == null || result.State == EntitlementState.Unknown
                || result.State == EntitlementState.NotLoggedIn)
            {
                return;
            }

            // The session cache holds only the boolean CanConnect, for the given number of
            // minutes.
            SessionCacheManager.Set(ConnectCacheKey, result.CanConnect, minutes);
            if (result.Subscription != null)
            {
                SessionCacheManager.SetSubscription(result.Subscription);
            }

            Persist(result);
        }

        /// <summary>
        /// Also callable on its own, so that a denial (for example TrialExpired) can be recorded
        /// durably without refreshing the session cache.
        /// </summary>
        public static void Persist(EntitlementResult result)
        {
            if (result == null || result.State == EntitlementState.Unknown
                || result.State == EntitlementState.NotLoggedIn)
            {
                return;
            }

            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StateFile));
                // UserId is taken from AuthTokenManager at write time, not from the result.
                var persisted = new PersistedState
                {
                    CanConnect = result.CanConnect,
                    State = result.State.ToString(),
                    CheckedAtUtc = result.CheckedAtUtc,
                    UserId = AuthTokenManager.UserId
                };
                // Replaces any earlier record. If the write fails, the exception is swallowed and
                // the previous file is left as it was.
                System.IO.File.WriteAllText(StateFile, JsonConvert.SerializeObject(persisted));
            }
            catch (System.Exception)
            {
            }
        }

        public static bool TryGetRecentAllow(System.TimeSpan maxAge)
        {
            try
            {
                if (!System.IO.File.Exists(StateFile))
                {
                    return false;
                }

                var persisted = JsonConvert.DeserializeObject<PersistedState>(System.IO.File.ReadAllText(StateFile));
                // A denied, empty or undeserializable record never grants access.
                if (persisted == null || !persisted.CanConnect)
                {
                    return false;
                }

                // A user mismatch rejects the record only when both IDs are known; if either side
                // is empty, the record is accepted.
                if (!string.IsNullOrEmpty(persisted.UserId)
                    && !string.IsNullOrEmpty(AuthTokenManager.UserId)
                    && persisted.UserId != AuthTokenManager.UserId)
                {
                    return false;
                }

                var age = System.DateTime.UtcNow - persisted.CheckedAtUtc;
                // For example, with maxAge of 24 hours, a record checked 30 hours ago returns
                // false.
                return age <= maxAge;
            }
            catch
            {
                return false;
            }
        }

        public static void ClearPersistedState()
        {
            try
            {
                if (File.Exists(StateFile))
                {
                    File.Delete(StateFile);
                }
            }
            catch { }
        }

        /// <summary>
        /// The JSON property names here fix the on-disk format shared by Persist and
        /// TryGetRecentAllow.
        /// </summary>
        private sealed class PersistedState
        {
            [JsonProperty("canConnect")]
            public bool CanConnect { get; set; }

            [JsonProperty("state")]
            public string State { get; set; }

            [JsonProperty("checkedAtUtc")]
            public DateTime CheckedAtUtc { get; set; }

            [JsonProperty("userId")]
            public string UserId { get; set; }
        }
    }
}
