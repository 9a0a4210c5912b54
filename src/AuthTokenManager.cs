using System;
using System.IO;
using Lanratra.VPN.Services;
using Newtonsoft.Json;

namespace Lanratra.VPN
{
    /// <summary>
    /// Every read and write of the cached session goes through _sync, so getters never see a
    /// half-updated session while another thread saves tokens.
    /// </summary>
    public static class AuthTokenManager
    {
        private static readonly object _sync = new object();

        /// <summary>Tokens with less than five minutes of life count as expiring soon.</summary>
        private static readonly TimeSpan ExpiryBuffer = TimeSpan.FromMinutes(5);

        private static readonly string TokenFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LanratraVPN", "auth_token.dat");

        private static StoredSession _session;
        private static bool _loaded;

        private sealed class StoredSession
        {
            [JsonProperty("accessToken")]
            public string AccessToken { get; set; }

            [JsonProperty("refreshToken")]
            public string RefreshToken { get; set; }

            /// <summary>UTC instant at which the access token lapses, computed at receipt.</summary>
            [JsonProperty("expiresAtUtc")]
            public DateTime? ExpiresAtUtc { get; set; }

            [JsonProperty("userId")]
            public string UserId { get; set; }

            [JsonProperty("email")]
            public string Email { get; set; }
        }

        /// <summary>
        /// The in-memory access token. Setting it (even to null) takes ownership of the
        /// session outright: supplied tokens are stored without an expiry or refresh
        /// token, and supplying none at all clears the session.
        /// </summary>
        public static string CurrentToken
        {
            get => Session.AccessToken;
            set
            {
                // The lock is re-entrant, so calling Clear, Session and Save from inside it does
                // not deadlock.
                lock (_sync)
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        Clear();
                        return;
                    }

                    var session = Session;
                    session.AccessToken = value;
                    // A bare access token cannot be paired with the previous refresh token or
                    // expiry, so both are dropped; IsTokenExpiringSoon then stays false for this
                    // token.
                    session.RefreshToken = null;
                    session.ExpiresAtUtc = null;
                    Save();
                }
            }
        }

        public static string RefreshToken => Session.RefreshToken;

        public static DateTime? TokenExpiresAtUtc => Session.ExpiresAtUtc;

        /// <summary>Cached user id of the stored session.</summary>
        public static string UserId => Session.UserId;

        /// <summary>Cached email of the stored session.</summary>
        public static string UserEmail => Session.Email;

        public static bool IsLoggedIn => !string.IsNullOrEmpty(CurrentToken);

        public static bool IsTokenExpiringSoon
        {
            get
            {
                var expiry = Session.ExpiresAtUtc;
                // A session without a known expiry never reports expiring soon. With a one-hour
                // token received at 10:00 UTC, this turns true from 10:55.
                return expiry.HasValue
                    && DateTime.UtcNow >= expiry.Value - ExpiryBuffer;
            }
        }

        /// <summary>
        /// Stores a login or refresh result. Always replaces the access token and its
        /// expiry; replaces the refresh token only when a new one is supplied (rotation).
        /// </summary>
        public static void SaveTokens(
            string accessToken,
            string refreshToken,
            string expiresIn,
            string userId = null,
            string email = null)
        {
            // An empty access token is ignored rather than treated as a sign-out, so a failed
            // refresh response cannot wipe the session.
            if (string.IsNullOrEmpty(accessToken))
                return;

            lock (_sync)
            {
                var session = Session;
                session.AccessToken = accessToken;
                if (!string.IsNullOrEmpty(refreshToken))
                    session.RefreshToken = refreshToken;

                // The expiry is taken from the local clock at receipt, so a service lifetime of
                // "3600" stores now plus one hour.
                session.ExpiresAtUtc = DateTime.UtcNow + ParseExpiresIn(expiresIn);

                if (!string.IsNullOrEmpty(userId))
                    session.UserId = userId;
                if (!string.IsNullOrEmpty(email))
                    session.Email = email;

                Save();
            }
        }

        /// <summary>Updates cached identity fields without touching the tokens.</summary>
        public static void SetUser(string userId, string email)
        {
            lock (_sync)
            {
                var session = Session;
                if (!string.IsNullOrEmpty(userId))
                    session.UserId = userId;
                if (!string.IsNullOrEmpty(email))
                    session.Email = email;
                Save();
            }
        }

        /// <summary>Drops a rejected refresh token while keeping the access token in use.</summary>
        public static void InvalidateRefreshToken()
        {
            lock (_sync)
            {
                Session.RefreshToken = null;
                Save();
            }
        }

        public static void Logout()
        {
            // Only the token clear runs under the lock; the other services are cleared outside it
            // so their own locking cannot nest inside _sync.
            lock (_sync)
            {
                Clear();
            }

            VpnCredentialsManager.ClearCredentials();
            AccountCredentialsManager.ClearCredentials();
            DedicatedIpService.Clear();

            // Runs outside the try blocks, so an exception here stops the settings and cache
            // clearing below.
            SubscriptionService.ExpireVpnAccountRefresh();
            try
            {
                Properties.Settings.Default.CumulativeUsageGB = 0;
                Properties.Settings.Default.Save();
            }
            catch (Exception) { /* local settings unavailable */ }

            try
            {
                Utils.SessionCacheManager.Clear();
                EntitlementService.ClearPersistedState();
            }
            catch (Exception) { /* cache will refresh on next login */ }
        }

        private static StoredSession Session
        {
            get
            {
                lock (_sync)
                {
                    if (!_loaded)
                    {
                        Load();
                        // Marked loaded even when Load fails, so a corrupt file is read once per
                        // run rather than on every property access.
                        _loaded = true;
                    }
                    // A missing or empty file, or one whose JSON is the literal null, leaves
                    // _session null; a fresh empty session is created here so callers never have
                    // to check for null.
                    return _session ?? (_session = new StoredSession());
                }
            }
        }

        /// <summary>
        /// Turns the auth service's <c>expires_in</c> string ("1h", "24h", or seconds)
        /// into a lifetime.
        /// </summary>
        private static TimeSpan ParseExpiresIn(string expiresIn)
        {
            if (string.IsNullOrWhiteSpace(expiresIn))
                return TimeSpan.FromHours(1);

            var value = expiresIn.Trim().ToLowerInvariant();
            switch (value)
            {
                case "1h":
                    return TimeSpan.FromHours(1);
                case "24h":
                    return TimeSpan.FromHours(24);
            }

            // Covers other hour values such as "12h" or "0.5h"; zero or negative hours fall
            // through to the seconds parse, which also rejects them, and end at the one-hour
            // default.
            if (value.EndsWith("h")
                && double.TryParse(value.TrimEnd('h'), out var hours)
                && hours > 0)
            {
                return TimeSpan.FromHours(hours);
            }

            // The parse uses the current culture, so a value like "1.5" may be read differently on
            // machines with a comma decimal separator.
            if (double.TryParse(value, out var seconds) && seconds > 0)
                return TimeSpan.FromSeconds(seconds);

            return TimeSpan.FromHours(1);
        }

        private static void Load()
        {
            try
            {
                if (!File.Exists(TokenFile))
                    return;

                var raw = File.ReadAllText(TokenFile).Trim();
                // A file starting with "{" is the JSON session format; any other non-empty text is
                // the older plain-token file.
                if (raw.StartsWith("{"))
                {
                    _session = JsonConvert.DeserializeObject<StoredSession>(raw);
                }
                else if (raw.Length > 0)
                {
                    /* Migrate the old single-line access-token file. Its expiry is unknown. */
                    _session = new StoredSession { AccessToken = raw };
                }
            }
            catch (Exception)
            {
                /* Leave the session empty rather than crashing. */
            }
        }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(TokenFile));
                File.WriteAllText(TokenFile, JsonConvert.SerializeObject(_session));
            }
            catch (Exception)
            {
                /* Session still works in memory for this run. */
            }
        }

        private static void Clear()
        {
            _session = new StoredSession();
            // Setting _loaded stops the next Session access from reloading the file, which matters
            // if the delete below failed and the old token is still on disk.
            _loaded = true;
            try
            {
                if (File.Exists(TokenFile))
                    File.Delete(TokenFile);
            }
            catch (Exception)
            {
                /* The file is overwritten on the next login. */
            }
        }
    }
}
