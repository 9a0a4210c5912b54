/*
 * Checks the plan, payment-session and current-subscription calls against a FakeBackend, including
 * how each service reads success, error and non-JSON replies and what it caches. Plans and the
 * subscription pass through SessionCacheManager, which, like AuthTokenManager's token, is static
 * and shared by every test. For that reason, each test starts and ends by clearing the cache and
 * setting or dropping the token. Routes are re-registered mid-test to change the backend's answer,
 * and the count of recorded calls then shows which calls reached the backend and which were served
 * from cache.
 */
using System;
using System.Configuration;
using System.Threading.Tasks;
using Lanratra.VPN.Services;
using Lanratra.VPN.Utils;
using Xunit;

namespace Lanratra.VPN.Tests
{
    /// <summary>What the menu, subscription and payment pages rest on: plans, payment sessions, the subscription.</summary>
    [Collection("Backend")]
    public class SubscriptionPaymentTests : IDisposable
    {
        /// <summary>
        /// xUnit runs this before each test and Dispose after it, so no cached plan, subscription
        /// or token outlives the test.
        /// </summary>
        public SubscriptionPaymentTests()
        {
            SessionCacheManager.Clear();
            // Authorized calls then send "Bearer tok".
            AuthTokenManager.CurrentToken = "tok";
        }

        public void Dispose()
        {
            AuthTokenManager.CurrentToken = null;
            SessionCacheManager.Clear();
        }

        [Fact]
        public async Task Plans_AreReadAndCached_WhileAFailureOrAnEmptyListIsAskedForAgain()
        {
            using var api = new FakeBackend().On("GET /subscription/plans", 200,
                "{\"success\":true,\"data\":[{\"_id\":\"p12\",\"name\":\"12 Months\",\"price\":79.99,\"duration\":12}]}");
            var plans = await new PlanService().GetPlansAsync();
            Assert.Equal(("p12", 12, 79.99m), (Assert.Single(plans).Id, plans[0].Duration, plans[0].Price));
            // A new PlanService instance is still served from the shared cache, so the backend
            // sees only one call.
            await new PlanService().GetPlansAsync();
            Assert.Single(api.Calls);

            SessionCacheManager.Clear();
            api.On("GET /subscription/plans", 500, "{}");
            // A 500 gives an empty list rather than an exception, and is not cached.
            Assert.Empty(await new PlanService().GetPlansAsync());
            api.On("GET /subscription/plans", 200, "{\"success\":true,\"data\":[]}");
            Assert.Empty(await new PlanService().GetPlansAsync());
            Assert.Empty(await new PlanService().GetPlansAsync());
            // Four calls: the first list, then the 500, then two empty lists. An empty answer is
            // asked for again instead of being cached.
            Assert.Equal(4, api.Calls.Count);
        }

        [Fact]
        public async Task PaymentSession_IsCreatedForThePlan_AndItsStatusRead()
        {
            using var api = new FakeBackend()
                .On("POST /payment/create-session", 200,
                    "{\"success\":true,\"data\":{\"sessionId\":\"s1\",\"paymentUrl\":\"https://pay.example/s1\",\"trial\":true,\"trialDays\":7}}")
                .On("GET /payment/public/session/s1", 200,
                    "{\"success\":true,\"data\":{\"status\":\"completed\",\"plan\":{\"name\":\"1 Month\",\"price\":12.99}}}");
            var payments = new PaymentService();

            var session = await payments.CreatePaymentSessionAsync("p1", "yearly");
            Assert.True(session.Success);
            Assert.Equal(("s1", "https://pay.example/s1", true, 7), (session.Data.SessionId, session.Data.PaymentUrl, session.Data.Trial, session.Data.TrialDays));
            var status = await payments.GetPaymentSessionStatusAsync("s1");
            Assert.Equal(("completed", 12.99m), (status.Data.Status, status.Data.Plan.Price));

            // The session body uses camelCase planId and billingCycle, unlike the PascalCase login
            // body.
            Assert.Equal("{\"planId\":\"p1\",\"billingCycle\":\"yearly\"}", api.Calls[0].Body);
            Assert.Equal("Bearer tok", api.Calls[0].Authorization);
            // The public status call goes out without a bearer header, even though a token is set.
            Assert.Null(api.Calls[1].Authorization);
        }

        [Fact]
        public async Task PaymentErrors_KeepTheBackendsMessageCodeAndBilling_ElseGiveTheHttpLine()
        {
            using var api = new FakeBackend().On("POST /payment/create-session", 409,
                "{\"success\":false,\"message\":\"Billed by your reseller\",\"code\":\"BILLED_ELSEWHERE\",\"data\":{\"billing\":{\"isReseller\":true,\"resellerId\":\"R-17\"}}}");
            var payments = new PaymentService();

            // The 409 is still parsed as JSON, so its message, code and billing block all reach
            // the page.
            var locked = await payments.CreatePaymentSessionAsync("p1");
            Assert.False(locked.Success);
            Assert.Equal(("Billed by your reseller", "BILLED_ELSEWHERE", true, "R-17"),
                (locked.Message, locked.Code, locked.Data.Billing.IsReseller, locked.Data.Billing.ResellerId));

            api.On("POST /payment/create-session", 502, "<html>bad gateway</html>");
            var plain = await payments.CreatePaymentSessionAsync("p1");
            // When the body is not JSON, the message becomes "HTTP " plus the status name, a colon
            // and the raw body, and Code stays null.
            Assert.Equal(("HTTP BadGateway: <html>bad gateway</html>", null), (plain.Message, plain.Code));

            // No route answers "gone", and the reply's message begins with "HTTP NotFound".
            var missing = await payments.GetPaymentSessionStatusAsync("gone");
            Assert.False(missing.Success);
            Assert.StartsWith("HTTP NotFound", missing.Message);
        }

        [Fact]
        public async Task Subscription_IsCached_AndTheLastKnownCopyCoversFailures_ButNeverAnEmptyAnswer()
        {
            using var api = new FakeBackend().On("GET /subscription/current", 200,
                "{\"success\":true,\"data\":{\"subscription\":{\"plan\":\"1month\",\"status\":\"active\"}}}");
            var service = new SubscriptionService();

            // An empty token returns null before any request is made, as the single recorded call
            // shows.
            Assert.Null(await service.GetCurrentSubscriptionAsync(""));
            Assert.Equal("1month", (await service.GetCurrentSubscriptionAsync("tok")).Data.Subscription.Plan);
            await service.GetCurrentSubscriptionAsync("tok");
            Assert.Single(api.Calls);

            api.On("GET /subscription/current", 503, "{}");
            // Passing true forces a request. Its 503 is covered by the copy cached from the
            // earlier success.
            Assert.Equal("1month", (await service.GetCurrentSubscriptionAsync("tok", true))?.Data.Subscription.Plan);
            api.On("GET /subscription/current", 200, "{\"success\":true,\"data\":{}}");
            // A successful reply without a subscription gives null instead of the cached copy, and
            // so does unparseable JSON below it.
            Assert.Null(await service.GetCurrentSubscriptionAsync("tok", true));
            api.On("GET /subscription/current", 200, "not json");
            Assert.Null(await service.GetCurrentSubscriptionAsync("tok", true));
            Assert.Equal(4, api.Calls.Count);

            // Nothing listens on port 1 of this machine: a transport failure also reads the last-known copy.
            ConfigurationManager.AppSettings.Set("ApiBaseUrl", "http://127.0.0.1:1");
            // The last-known copy survived both null answers above.
            Assert.Equal("1month", (await service.GetCurrentSubscriptionAsync("tok", true))?.Data.Subscription.Plan);
        }
    }
}
