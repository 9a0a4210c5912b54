/*
 * Runs EntitlementService against a FakeBackend that answers the trial-status, profile and
 * current-subscription routes with canned JSON, then checks the state it decides. Evaluate starts
 * from an empty session cache every time and creates a fresh backend. The second test shows what
 * the stored allow decides when the backend answers no route, and how a change of user or a stored
 * refusal removes it. The tests share the Backend collection because they change the static
 * tokens, the cache and the API address.
 */
using System;
using System.Threading.Tasks;
using Lanratra.VPN.Services;
using Lanratra.VPN.Utils;
using Xunit;

namespace Lanratra.VPN.Tests
{
    /// <summary>The connect page's gate: what EntitlementService decides, and what stands in offline.</summary>
    [Collection("Backend")]
    public class ConnectGateTests
    {
        private const string NoTrial = "{\"success\":true,\"data\":{\"trialEligible\":false}}";
        /// <summary>
        /// Left open after daysRemaining so callers append the number and the closing braces. For
        /// example, Trial + "0}}}" is an active trial with zero days left.
        /// </summary>
        private const string Trial = "{\"success\":true,\"data\":{\"trialInfo\":{\"isActive\":true,\"daysRemaining\":";

        /// <summary>
        /// The expiry is set relative to now. Plan("active", -2) is therefore a plan still marked
        /// active whose date passed two days ago.
        /// </summary>
        private static string Plan(string status, int days) =>
            "{\"success\":true,\"data\":{\"subscription\":{\"plan\":\"1month\",\"status\":\"" + status +
            "\",\"expiryDate\":\"" + DateTime.UtcNow.AddDays(days).ToString("o") + "\"}}}";

        private static async Task<EntitlementResult> Evaluate(string trial, string subscription)
        {
            SessionCacheManager.Clear();
            using var api = new FakeBackend()
                .On("GET /subscription/trial-status", 200, trial)
                .On("GET /auth/me", 200, "{\"success\":true,\"data\":{\"id\":\"u1\"}}")
                .On("GET /subscription/current", 200, subscription);
            return await EntitlementService.EvaluateAsync("tok");
        }

        [Fact]
        public async Task Evaluate_AllowsAnActivePlan_AndNamesEachRefusal()
        {
            AuthTokenManager.SaveTokens("tok", null, "3600", "u1");
            Assert.True((await Evaluate(NoTrial, Plan("active", 30))).CanConnect);

            // The status alone does not allow a connection: an "active" plan with a past expiry is
            // refused, and the result still carries the plan.
            var ended = await Evaluate(NoTrial, Plan("active", -2));
            Assert.Equal(EntitlementState.NoActiveSubscription, ended.State);
            Assert.Equal("1month", ended.Subscription.Plan);   // the plan the checkout offers again

            var none = await Evaluate(NoTrial, "{\"success\":true,\"data\":{\"subscription\":null}}");
            Assert.Equal(EntitlementState.NoActiveSubscription, none.State);
            Assert.True(none.ShouldShowPopup);
            Assert.StartsWith("You don't have an active subscription", none.PopupMessage);

            // An active trial with zero days left gives TrialExpired even though a paid plan is
            // current, so here the trial answer decides.
            Assert.Equal(EntitlementState.TrialExpired, (await Evaluate(Trial + "0}}}", Plan("active", 30))).State);
            // Using 5 of a 5 limit counts as reached, and the limit comes back as DataLimitGB.
            var capped = await Evaluate(Trial + "3,\"dataUsage\":{\"used\":5,\"limit\":5}}}}", Plan("active", 30));
            Assert.Equal(EntitlementState.TrialDataLimitReached, capped.State);
            Assert.Equal(5, capped.DataLimitGB);

            // A null token gives NotLoggedIn. By this point the last backend has been disposed and
            // ApiBaseUrl is blank.
            Assert.Equal(EntitlementState.NotLoggedIn, (await EntitlementService.EvaluateAsync(null)).State);
        }

        [Fact]
        public async Task UnreachableBackend_IsUnknown_AndOnlyThisUsersStoredAllowStandsIn()
        {
            AuthTokenManager.SaveTokens("tok", null, "3600", "u1");
            SessionCacheManager.Clear();
            EntitlementService.ClearPersistedState();
            EntitlementResult offline;
            // A FakeBackend with no routes answers 404 to every request, and the result is Unknown
            // rather than a refusal.
            using (new FakeBackend()) offline = await EntitlementService.EvaluateAsync("tok");
            Assert.Equal(EntitlementState.Unknown, offline.State);

            // "Can't tell" is never stored, so it cannot wipe an earlier allow.
            EntitlementService.CacheResult(new EntitlementResult { State = EntitlementState.Allowed }, 360);
            EntitlementService.CacheResult(offline, 360);
            Assert.True(SessionCacheManager.Get<bool?>(EntitlementService.ConnectCacheKey));
            Assert.True(EntitlementService.TryGetRecentAllow(TimeSpan.FromDays(1)));

            // Switching the saved user id to u2 hides the allow that was stored for u1.
            AuthTokenManager.SaveTokens("tok", null, "3600", "u2");
            Assert.False(EntitlementService.TryGetRecentAllow(TimeSpan.FromDays(1)));

            AuthTokenManager.SaveTokens("tok", null, "3600", "u1");
            // Back as u1, a stored refusal replaces the earlier allow.
            EntitlementService.CacheResult(new EntitlementResult { State = EntitlementState.TrialExpired }, 360);
            Assert.False(EntitlementService.TryGetRecentAllow(TimeSpan.FromDays(1)));
        }
    }
}
