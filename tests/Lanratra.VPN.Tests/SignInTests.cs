/*
 * Exercises sign-in, token refresh and the pending-deletion check against a FakeBackend that
 * answers each "METHOD path" route with a canned status and body and records every call in order,
 * with its path, body and Authorization header. The tests then check what AuthService, ApiClient
 * and AccountDeletionService sent, and what AuthTokenManager kept in its static session and on
 * disk. That session is shared by every test. The "Backend" collection keeps these tests from
 * running alongside the other backend tests.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Lanratra.VPN.Services;
using Xunit;

namespace Lanratra.VPN.Tests
{
    [Collection("Backend")]
    public class SignInTests
    {
        /// <summary>
        /// The login test reads this file to prove the refresh token was written to disk, not only
        /// kept in memory.
        /// </summary>
        private static readonly string TokenFile = Path.Combine(TestEnvironment.Home, ".config", "LanratraVPN", "auth_token.dat");

        /// <summary>
        /// xUnit builds a new instance for every test, so this runs first each time and stops a
        /// token left by an earlier test from being sent.
        /// </summary>
        public SignInTests() => AuthTokenManager.CurrentToken = null;

        [Fact]
        public async Task SignIn_StoresTheWholeSession_ThenOffersToRestoreAPendingDeletion()
        {
            // Login returns both tokens and the user id, /auth/me reports the account as pending
            // deletion, and the cancel route accepts.
            using var api = new FakeBackend()
                .On("POST /auth/login", 200, "{\"success\":true,\"data\":{\"accessToken\":\"a1\",\"refreshToken\":\"r1\",\"expiresIn\":\"3600\",\"user\":{\"_id\":\"u1\"}}}")
                .On("GET /auth/me", 200, "{\"data\":{\"status\":\"pending_deletion\",\"deletionScheduledAt\":\"2030-01-02T00:00:00Z\"}}")
                .On("POST /users/me/delete/cancel", 200, "{}");

            Assert.True(await new AuthService().LoginAsync("me@x.io", "pw"));
            // The email comes from the LoginAsync argument, since the login response carries only
            // the user's _id.
            Assert.Equal(("a1", "r1", "u1", "me@x.io"), (AuthTokenManager.CurrentToken, AuthTokenManager.RefreshToken, AuthTokenManager.UserId, AuthTokenManager.UserEmail));
            // expiresIn arrives as the string "3600" and still counts as a full hour, so a fresh
            // session is not about to expire.
            Assert.False(AuthTokenManager.IsTokenExpiringSoon);
            Assert.Contains("\"refreshToken\":\"r1\"", File.ReadAllText(TokenFile));
            // The login body uses PascalCase Email and Password names, and the sign-in request
            // itself carries no bearer header.
            Assert.Equal("{\"Email\":\"me@x.io\",\"Password\":\"pw\"}", api.Calls[0].Body);
            Assert.Null(api.Calls[0].Authorization);

            var status = await AccountDeletionService.GetStatusAsync();
            Assert.True(status.IsPendingDeletion);
            // Calls made after sign-in send the access token that login stored.
            Assert.Equal("Bearer a1", api.Calls.Last().Authorization);
            Assert.True((await AccountDeletionService.CancelAsync()).Success);
        }

        [Fact]
        public async Task SignIn_Refused_KeepsTheErrorForThePage_AndStoresNothing()
        {
            using var api = new FakeBackend()
                .On("POST /auth/login", 403, "{\"success\":false,\"error\":{\"code\":\"EMAIL_NOT_VERIFIED\",\"message\":\"Verify first\"}}");
            var auth = new AuthService();

            Assert.False(await auth.LoginAsync("me@x.io", "pw"));
            // The refused sign-in keeps the backend's error so the page can tell an unverified
            // account apart.
            Assert.True(ApiErrors.IsUnverifiedAccount(auth.LastError));
            Assert.Null(AuthTokenManager.CurrentToken);

            // A 200 that the server marks unsuccessful is refused too.
            api.On("POST /auth/login", 200, "{\"success\":false,\"data\":{\"token\":\"t\"},\"message\":\"No\"}");
            // Re-registering the route replaces the 403. Here success false outweighs the 200
            // status and the token in data, and the top-level message is what LoginMessage shows.
            Assert.False(await auth.LoginAsync("me@x.io", "pw"));
            Assert.Equal("No", ApiErrors.LoginMessage(auth.LastError));
            Assert.Null(AuthTokenManager.CurrentToken);
        }

        [Fact]
        public async Task A401_RefreshesTheToken_AndRetriesWithTheNewOne()
        {
            // /auth/me succeeds only when the retried request carries the refreshed token, so a
            // retry that sent the old one would fail the test.
            using var api = new FakeBackend()
                .On("GET /auth/me", c => c.Authorization == "Bearer new" ? (200, "{}") : (401, "{}"))
                .On("POST /auth/refresh-token", 200, "{\"success\":true,\"accessToken\":\"new\",\"refreshToken\":\"r2\",\"expiresIn\":\"1h\"}");
            // The session is seeded directly so that the first request goes out with "old".
            AuthTokenManager.SaveTokens("old", "r1", "3600");

            using (var response = await ApiClient.GetAsync(ApiConfig.ApiBaseUrl + "/auth/me"))
                Assert.Equal(200, (int)response.StatusCode);
            // There is exactly one refresh and one retry, in this order.
            Assert.Equal(new[] { "/auth/me", "/auth/refresh-token", "/auth/me" }, api.Calls.Select(c => c.Path));
            // The refresh request posts the stored refresh token.
            Assert.Contains("\"refreshToken\":\"r1\"", api.Calls[1].Body);
            Assert.Equal(("new", "r2"), (AuthTokenManager.CurrentToken, AuthTokenManager.RefreshToken));
        }

        [Fact]
        public async Task A401_WhenTheRefreshFailsOnTheServer_KeepsTheSession_AndDoesNotRetry()
        {
            using var api = new FakeBackend()
                .On("GET /auth/me", 401, "{}")
                .On("POST /auth/refresh-token", 500, "{}");
            AuthTokenManager.SaveTokens("old", "r1", "3600");

            using (var response = await ApiClient.GetAsync(ApiConfig.ApiBaseUrl + "/auth/me"))
                Assert.Equal(401, (int)response.StatusCode);
            // After the refresh fails there is no retry: the caller gets the original 401, and the
            // stored tokens stay as they were.
            Assert.Equal(2, api.Calls.Count);
            Assert.Equal(("old", "r1"), (AuthTokenManager.CurrentToken, AuthTokenManager.RefreshToken));
        }
    }
}
