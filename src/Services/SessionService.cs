/*
 * Lists and ends the member's sign-ins. SessionInfo is deserialized from GET /sessions and
 * computes the title, subtitle, current-device label and revoke visibility that a view binds to.
 * SessionService calls ApiClient and never throws. A list that cannot be loaded comes back as
 * null, while a server list that is missing comes back empty. A revoke always returns a
 * SessionActionResult with a user-facing message.
 */
using Lanratra.VPN.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// One of the member's sign-ins as returned by GET /api/sessions.
    /// </summary>
    public sealed class SessionInfo
    {
        /// <summary>Session identifier; "_id" is read as a fallback.</summary>
        [JsonProperty("id")] public string Id { get; set; }
        /// <summary>
        /// Used only through SessionId, which prefers Id when it is non-empty.
        /// </summary>
        [JsonProperty("_id")] public string LegacyId { get; set; }

        [JsonProperty("deviceId")] public string DeviceId { get; set; }
        [JsonProperty("device")] public string Device { get; set; }
        [JsonProperty("browser")] public string Browser { get; set; }
        [JsonProperty("os")] public string Os { get; set; }
        [JsonProperty("ipAddress")] public string IpAddress { get; set; }
        [JsonProperty("lastActive")] public string LastActive { get; set; }
        [JsonProperty("createdAt")] public string CreatedAt { get; set; }

        /// <summary>True for the session of this device.</summary>
        [JsonProperty("isCurrent")] public bool IsCurrent { get; set; }

        public string SessionId => !string.IsNullOrEmpty(Id) ? Id : LegacyId;

        // ---- UI helpers ----
        public string Title
        {
            // Os and Device are trimmed and joined only when they differ ignoring case. "Windows
            // 11" with "Desktop" gives "Windows 11 - Desktop", while "Windows" with "windows"
            // gives "Windows". Otherwise the first present of Os, Device and Browser is used, then
            // "Unknown device".
            get
            {
                var os = string.IsNullOrWhiteSpace(Os) ? null : Os.Trim();
                var dev = string.IsNullOrWhiteSpace(Device) ? null : Device.Trim();
                if (os != null && dev != null && !string.Equals(os, dev, StringComparison.OrdinalIgnoreCase))
                    return os + " - " + dev;
                return os ?? dev ?? Browser ?? "Unknown device";
            }
        }

        public string CurrentLabel => IsCurrent ? "  CURRENT DEVICE" : string.Empty;

        public string Subtitle
        {
            get
            {
                // Blank browser or IP parts are left out. With both blank the result is just, for
                // example, "Last active 2 hours ago".
                var parts = new List<string> { "Last active " + FormatRelative(LastActive) };
                if (!string.IsNullOrWhiteSpace(Browser)) parts.Add(Browser.Trim());
                if (!string.IsNullOrWhiteSpace(IpAddress)) parts.Add(IpAddress.Trim());
                return string.Join(" • ", parts);
            }
        }

        /// <summary>
        /// Returns WPF Visibility names as strings, so the current device shows no revoke control.
        /// </summary>
        public string RevokeVisibility => IsCurrent ? "Collapsed" : "Visible";

        /// <summary>
        /// A timestamp without an offset is taken as UTC and compared with UtcNow. A 90-minute span
        /// falls under one day; TotalHours 1.5 truncates to 1, giving "1 hour ago". A future time
        /// gives a negative span and reads "just now". From 30 days on, the local date is shown
        /// instead. A blank or unparseable value reads "recently".
        /// </summary>
        private static string FormatRelative(string iso)
        {
            DateTime dt;
            if (string.IsNullOrWhiteSpace(iso) ||
                !DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dt))
                return "recently";

            var span = DateTime.UtcNow - dt;
            if (span < TimeSpan.FromMinutes(1)) return "just now";
            if (span < TimeSpan.FromHours(1)) return string.Format("{0} minute{1} ago", (int)span.TotalMinutes, (int)span.TotalMinutes == 1 ? "" : "s");
            if (span < TimeSpan.FromDays(1)) return string.Format("{0} hour{1} ago", (int)span.TotalHours, (int)span.TotalHours == 1 ? "" : "s");
            if (span < TimeSpan.FromDays(30)) return string.Format("{0} day{1} ago", (int)span.TotalDays, (int)span.TotalDays == 1 ? "" : "s");
            return dt.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>GET /api/sessions envelope.</summary>
    public sealed class SessionsResponse
    {
        [JsonProperty("success")] public bool Success { get; set; }
        [JsonProperty("sessions")] public List<SessionInfo> Sessions { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }

    /// <summary>Outcome of a remote sign-out (DELETE /api/sessions/:id).</summary>
    public sealed class SessionActionResult
    {
        /// <summary>
        /// Also filled from the DELETE response body; Newtonsoft matches "success" and "message" to
        /// these properties ignoring case.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// GET /api/sessions + DELETE /api/sessions/:id.
    /// </summary>
    public sealed class SessionService
    {
        private const string TAG = "[SessionService]";

        /// <summary>
        /// Null when the list could not be loaded (treated as "unknown", not empty,
        /// so the caller keeps showing what it had).
        /// </summary>
        public async Task<List<SessionInfo>> GetActiveSessionsAsync()
        {
            try
            {
                using (var response = await ApiClient.GetAsync(ApiConfig.ApiBaseUrl + "/sessions"))
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // A non-2xx status gives null, not an empty list, so the caller can keep its
                    // current list.
                    if (!response.IsSuccessStatusCode) return null;

                    var dto = JsonConvert.DeserializeObject<SessionsResponse>(content);
                    // A body whose success is not true also gives null. A successful body without
                    // a sessions array gives an empty list.
                    return dto?.Success != true ? null : (dto.Sessions ?? new List<SessionInfo>());
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public async Task<SessionActionResult> RevokeSessionAsync(string sessionId)
        {
            // An empty id fails at once, and no request is sent.
            if (string.IsNullOrEmpty(sessionId))
                return new SessionActionResult { Success = false, Message = "Unknown session." };

            try
            {
                using (var response = await ApiClient.DeleteAsync(
                    ApiConfig.ApiBaseUrl + "/sessions/" + Uri.EscapeDataString(sessionId)))
                {
                    var content = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        SessionActionResult dto = null;
                        try { dto = JsonConvert.DeserializeObject<SessionActionResult>(content); } catch { }
                        // A 2xx with an empty or unparseable body counts as success with "Session
                        // ended." When a body is read, its own success flag decides the outcome.
                        return new SessionActionResult { Success = dto == null || dto.Success, Message = dto?.Message ?? "Session ended." };
                    }
                    // The error body's message is preferred; the generic text is used only when
                    // none is parsed.
                    var error = ApiErrors.Parse((int)response.StatusCode, content);
                    return new SessionActionResult { Success = false, Message = error.Message ?? "Could not end that session." };
                }
            }
            catch (Exception ex)
            {
                // Any exception, from the network or elsewhere, gets the same connection message.
                return new SessionActionResult { Success = false, Message = "Network error. Please check your connection and try again." };
            }
        }
    }
}
