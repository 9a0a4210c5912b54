/*
 * Sends user activity events (logins, failures, email verification, TV linking, password changes)
 * to the backend's activity-log endpoint as best-effort background posts. Log reads the current
 * token and user id and returns at once when either is empty. Otherwise it hands the work to a
 * thread-pool task running SendAsync. SendAsync merges fixed device fields with the caller's
 * metadata, builds the JSON body, and posts it through ApiClient with a bearer header, swallowing
 * every exception. Each named helper only fixes the action text, level and metadata for one kind
 * of event.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lanratra.VPN.Services
{
    public static class ActivityLogService
    {
        private const string TAG = "[ActivityLog]";
        /// <summary>
        /// Computed on each access, so a changed ApiConfig.ApiBaseUrl is picked up by the next
        /// post.
        /// </summary>
        private static string Endpoint => ApiConfig.ApiBaseUrl + "/activity-logs";

        /// <summary>
        /// Sent as the lowercased name, so Level.Success becomes "success" in the request body.
        /// </summary>
        public enum Level { Info, Success, Warning, Error }

        /// <summary>
        /// Fire-and-forget log entry. Never blocks the calling thread and never throws.
        /// </summary>
        public static void Log(string action, string description, Level level = Level.Info,
            IDictionary<string, object> metadata = null)
        {
            // Token and user id are read here on the caller's thread and passed into the task, so
            // a logout that clears them afterwards does not change an entry that is already
            // queued.
            var token = AuthTokenManager.CurrentToken;
            var userId = AuthTokenManager.UserId;
            // With no signed-in user nothing is sent and no task is started.
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(userId)) return;

            // The task is discarded; SendAsync catches every exception, so a failed post never
            // surfaces as an unobserved task error.
            _ = Task.Run(() => SendAsync(token, userId, action, description, level, metadata));
        }

        private static async Task SendAsync(string token, string userId, string action,
            string description, Level level, IDictionary<string, object> metadata)
        {
            try
            {
                // Defaults go in first and caller metadata is copied over them, so a caller key
                // wins: LogTvLinked passes deviceType "windows", which replaces "desktop" in the
                // posted metadata. The timestamp is Unix milliseconds taken when the task runs,
                // not when Log was called.
                var enriched = new Dictionary<string, object>
                {
                    { "deviceType", "desktop" },
                    { "platform", "windows" },
                    { "appVersion", DeviceInfo.AppVersion },
                    { "timestamp", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }
                };
                if (metadata != null)
                    foreach (var kv in metadata) enriched[kv.Key] = kv.Value;

                var body = new
                {
                    userId,
                    action,
                    description,
                    ipAddress = DeviceInfo.UserAgent,
                    level = level.ToString().ToLowerInvariant(),
                    metadata = enriched
                };

                var request = ApiClient.CreateRequest(System.Net.Http.HttpMethod.Post, Endpoint, body);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                // The response is disposed without reading its body, and the outcome of the post
                // has no effect on the caller.
                using (var response = await ApiClient.Http.SendAsync(request).ConfigureAwait(false))
                {
                    _ = response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Convenience: log user login (best-effort).</summary>
        public static void LogUserLogin(string loginMethod = "email")
        {
            Log("User Login", "User logged in via Windows app", Level.Success,
                new Dictionary<string, object> { { "loginMethod", loginMethod } });
        }

        /// <summary>Convenience: log login failure entry.</summary>
        public static void LogLoginFailed(string email, string errorMessage, string errorCode)
        {
            // A null errorCode is sent as "UNKNOWN". The email appears both in the description
            // text and in the metadata; the two failure helpers below follow the same pattern.
            Log("User Login Failed", "Login failed for " + email + ": " + errorMessage, Level.Error,
                new Dictionary<string, object> { { "email", email }, { "errorCode", errorCode ?? "UNKNOWN" } });
        }

        /// <summary>Convenience: log logout entry.</summary>
        public static void LogUserLogout()
        {
            Log("User Logout", "User logged out from Windows app", Level.Info);
        }

        /// <summary>Log email verification success.</summary>
        public static void LogEmailVerification(string email)
        {
            Log("Email Verification", "User verified email address", Level.Success,
                new Dictionary<string, object> { { "email", email } });
        }

        /// <summary>Log email verification failure.</summary>
        public static void LogEmailVerificationFailed(string email, string errorMessage, string errorCode)
        {
            Log("Email Verification Failed", "Email verification failed for " + email + ": " + errorMessage, Level.Error,
                new Dictionary<string, object> { { "email", email }, { "errorCode", errorCode ?? "UNKNOWN" } });
        }

        /// <summary>Log registration failure.</summary>
        public static void LogRegistrationFailed(string email, string errorMessage, string errorCode)
        {
            Log("User Registration Failed", "Registration failed for " + email + ": " + errorMessage, Level.Error,
                new Dictionary<string, object> { { "email", email }, { "errorCode", errorCode ?? "UNKNOWN" } });
        }

        /// <summary>Log TV app connection.</summary>
        public static void LogTvLinked(string tvCode)
        {
            Log("TV App Linked", "User successfully linked TV app with code: " + tvCode, Level.Success,
                new Dictionary<string, object> { { "tvCode", tvCode }, { "deviceType", "windows" } });
        }

        /// <summary>Log password change.</summary>
        public static void LogPasswordChange()
        {
            Log("Password Change", "User changed account password", Level.Success);
        }
    }
}
