/*
 * Models and API calls for the account's signed-in sessions. SessionInfo mirrors one server entry
 * and derives display strings from its raw fields: title, subtitle with a relative time,
 * current-device label and revoke-button visibility. SessionsResponse wraps the GET /sessions
 * payload. SessionService fetches the list and revokes one session by ID through ApiClient. HTTP,
 * parse and network failures are turned into a null list or a SessionActionResult with a
 * user-facing message.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;

namespace Lanratra.VPN.Services
{
    public sealed class SessionInfo
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("_id")] public string LegacyId { get; set; }
        [JsonProperty("deviceId")] public string DeviceId { get; set; }
        [JsonProperty("device")] public string Device { get; set; }
        [JsonProperty("browser")] public string Browser { get; set; }
        [JsonProperty("os")] public string Os { get; set; }
        [JsonProperty("ipAddress")] public string IpAddress { get; set; }
        [JsonProperty("lastActive")] public string LastActive { get; set; }
        [JsonProperty("createdAt")] public string CreatedAt { get; set; }
        [JsonProperty("isCurrent")] public bool IsCurrent { get; set; }

        public string SessionId
        {
            // Prefers "id" and falls back to "_id"; for example, an empty Id with LegacyId "abc"
            // gives "abc".
            get { return string.IsNullOrEmpty(Id) ? LegacyId : Id; }
        }

        public string Title
        {
            get
            {
                var os = string.IsNullOrWhiteSpace(Os) ? null : Os.Trim();
                var device = string.IsNullOrWhiteSpace(Device) ? null : Device.Trim();
                // OS and device are joined only when both are present and differ ignoring case.
                // "Windows" with "Laptop" gives "Windows - Laptop", while "Android" with "android"
                // gives just "Android". With neither present, Browser is used, then "Unknown
                // device".
                if (os != null && device != null && !string.Equals(os, device, StringComparison.OrdinalIgnoreCase))
                {
                    return os + " - " + device;
                }
                return os ?? device ?? Browser ?? "Unknown device";
            }
        }

        public string CurrentLabel
        {
            // The leading spaces act as padding when the label follows other text.
            get { return IsCurrent ? "  CURRENT DEVICE" : string.Empty; }
        }

        public string Subtitle
        {
            get
            {
                var parts = new List<string>();
                // The last-active part is always first; browser and IP follow only when non-blank.
                // A full example is "Last active 2 hours ago • <browser> • <ip>".
                parts.Add("Last active " + FormatRelative(LastActive));
                if (!string.IsNullOrWhiteSpace(Browser))
                {
                    parts.Add(Browser.Trim());
                }
                if (!string.IsNullOrWhiteSpace(IpAddress))
                {
                    parts.Add(IpAddress.Trim());
                }
                return string.Join(" • ", parts);
            }
        }

        public string RevokeVisibility
        {
            // Returns strings matching WPF Visibility names, so the current session's revoke
            // control is collapsed.
            get { return IsCurrent ? "Collapsed" : "Visible"; }
        }

        private static string FormatRelative(string iso)
        {
            DateTime when;
            // AssumeUniversal treats timestamps without a zone as UTC, and AdjustToUniversal keeps
            // the result in UTC. This makes the subtraction from UtcNow consistent. Blank or
            // unparseable input gives "recently".
            if (string.IsNullOrWhiteSpace(iso) ||
                !DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out when))
            {
                return "recently";
            }

            var age = DateTime.UtcNow - when;
            if (age < TimeSpan.FromMinutes(1)) return "just now";
            // Counts are truncated, not rounded: 59.9 minutes gives "59 minutes ago", 1.5 minutes
            // gives "1 minute ago", and 36 hours falls to the day branch as "1 day ago".
            if (age < TimeSpan.FromHours(1)) return string.Format("{0} minute{1} ago", (int)age.TotalMinutes, (int)age.TotalMinutes == 1 ? "" : "s");
            if (age < TimeSpan.FromDays(1)) return string.Format("{0} hour{1} ago", (int)age.TotalHours, (int)age.TotalHours == 1 ? "" : "s");
            if (age < TimeSpan.FromDays(30)) return string.Format("{0} day{1} ago", (int)age.TotalDays, (int)age.TotalDays == 1 ? "" : "s");
            // At 30 days or more, the age is shown as an absolute local date: day, abbreviated
            // English month, then year.
            return when.ToLocalTime().ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public sealed class SessionsResponse
    {
        [JsonProperty("success")] public bool Success { get; set; }
        [JsonProperty("sessions")] public System.Collections.Generic.List<SessionInfo> Sessions { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }

    public sealed class SessionActionResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public sealed class SessionService
    {
        private const string TAG = "[SessionService]";

        /// <summary>
        /// GET /sessions
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<SessionInfo>> GetActiveSessionsAsync()
        {
            try
            {
                using (var response = await ApiClient.GetAsync(ApiConfig.ApiBaseUrl + "/sessions"))
                {
                    var json = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        // Null means the call failed. A successful call with no sessions returns
                        // an empty list instead, so callers can tell the two apart.
                        return null;
                    }
                    var parsed = JsonConvert.DeserializeObject<SessionsResponse>(json);
                    if (parsed == null || !parsed.Success)
                    {
                        return null;
                    }
                    return parsed.Sessions ?? new System.Collections.Generic.List<SessionInfo>();
                }
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// DELETE /sessions/{sessionId}
        /// </summary>
        public async System.Threading.Tasks.Task<SessionActionResult> RevokeSessionAsync(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                // Rejected locally, so no request is sent for an empty ID.
                return new SessionActionResult { Success = false, Message = "Unknown session." };
            }

            try
            {
                // Escaping keeps IDs containing characters such as "/" or "?" inside a single path
                // segment.
                var url = ApiConfig.ApiBaseUrl + "/sessions/" + Uri.EscapeDataString(sessionId);
                using (var response = await ApiClient.DeleteAsync(url))
                {
                    var json = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        SessionActionResult parsed = null;
                        // On a 2xx status, an empty or unparseable body still counts as success.
                        // Only a body that explicitly reports success false turns it into a
                        // failure.
                        try { parsed = JsonConvert.DeserializeObject<SessionActionResult>(json); } catch { }
                        return new SessionActionResult
                        {
                            Success = parsed == null || parsed.Success,
                            Message = parsed?.Message ?? "Session ended."
                        };
                    }

                    var error = ApiErrors.Parse((int)response.StatusCode, json);
                    // The fallback text is used when the parsed error carries no message.
                    return new SessionActionResult { Success = false, Message = error.Message ?? "Could not end that session." };
                }
            }
            catch (Exception)
            {
                // Reached when the request throws, for example on a network failure.
                return new SessionActionResult { Success = false, Message = "Network error. Please check your connection and try again." };
            }
        }
    }
}
