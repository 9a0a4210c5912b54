/*
 * Wraps the account deletion endpoints for the UI: RequestAsync schedules deletion, CancelAsync
 * undoes it and GetStatusAsync reads the account's status and deletion time. Each call goes
 * through ApiClient, reads the body as text and returns a result object instead of throwing, so
 * callers only branch on Success and show Message. Failure bodies are parsed by ApiErrors.Parse
 * and mapped to user text here. ReadData and ReadDate pull the schedule and store subscriptions
 * out of either a "data" envelope or the bare root. The static helpers build the reason string and
 * the store names and links shown beside those results.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Lanratra.VPN.Services
{
    public static class AccountDeletionService
    {
        private const string TAG = "[AccountDeletionService]";

        /// <summary>
        /// Fixed choices for the deletion form: Code is the short value meant for ComposeReason,
        /// and Label is the text shown. AsReadOnly stops callers from adding, removing or
        /// reordering entries.
        /// </summary>
        public static readonly System.Collections.Generic.IList<DeletionReason> Reasons =
            new System.Collections.Generic.List<DeletionReason>
            {
                new DeletionReason { Code = "too_expensive",     Label = "It costs too much" },
                new DeletionReason { Code = "not_using_it",      Label = "I don't use it enough" },
                new DeletionReason { Code = "performance",       Label = "Connection or speed problems" },
                new DeletionReason { Code = "missing_locations", Label = "Missing servers or locations" },
                new DeletionReason { Code = "usability",         Label = "The app is hard to use" },
                new DeletionReason { Code = "switching_provider",Label = "I'm switching to another VPN" },
                new DeletionReason { Code = "privacy",           Label = "Privacy or trust concerns" },
                new DeletionReason { Code = "other",             Label = "Something else" }
            }.AsReadOnly();

        /// <summary>
        /// Maps a store key to the page where the user cancels that store's subscription. The key
        /// is lowercased first, so "Apple" and "apple" both match. Null or unknown keys return
        /// null, which callers must handle.
        /// </summary>
        public static string StoreCancellationUrl(string store)
        {
            switch ((store ?? string.Empty).ToLowerInvariant())
            {
                case "google_play": return "https://play.google.com/store/account/subscriptions";
                case "apple":       return "https://apps.apple.com/account/subscriptions";
                case "amazon":      return "https://www.amazon.com/gp/help/customer/display.html?nodeId=201357590";
                default:            return null;
            }
        }

        /// <summary>
        /// Display name for a store key, matched the same case-insensitive way as
        /// StoreCancellationUrl. An unknown key comes back unchanged, and null stays null.
        /// </summary>
        public static string StoreName(string store)
        {
            switch ((store ?? string.Empty).ToLowerInvariant())
            {
                case "google_play": return "Google Play";
                case "apple":       return "the App Store";
                case "amazon":      return "the Amazon Appstore";
                default:            return store;
            }
        }

        /// <summary>
        /// Joins a reason code with optional free text. Traces: ("privacy", "  slow app ") gives
        /// "privacy: slow app"; (null, " slow ") gives "slow"; ("other", "   ") gives "other";
        /// (null, null) gives null. Only the extra text is trimmed; the code is used as given.
        /// </summary>
        public static string ComposeReason(string code, string extra)
        {
            var hasExtra = !string.IsNullOrWhiteSpace(extra);
            if (string.IsNullOrEmpty(code))
                return hasExtra ? extra.Trim() : null;
            return hasExtra ? (code + ": " + extra.Trim()) : code;
        }

        /// <summary>
        /// Asks the server to schedule deletion. A non-success status is mapped by RequestMessage.
        /// Any exception, including a failed connection or a timeout, yields the network error
        /// message with Error left null.
        /// </summary>
        public static async Task<AccountDeletionResult> RequestAsync(string password, string reason)
        {
            try
            {
                var body = new JObject();
                // Fields are left out rather than sent empty: there is no password key when it is
                // null or empty, and no reason key when it is blank.
                if (!string.IsNullOrEmpty(password))
                    body["password"] = password;
                if (!string.IsNullOrWhiteSpace(reason))
                    body["reason"] = reason.Trim();

                using (var response = await ApiClient.PostJsonAsync(ApiConfig.ApiBaseUrl + "/users/me/delete", body).ConfigureAwait(false))
                {
                    // The body is read before the status check because both branches hand the same
                    // text to ReadData.
                    var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (response.IsSuccessStatusCode)
                    {
                        var okResult = new AccountDeletionResult { Success = true };
                        ReadData(raw, okResult);
                        return okResult;
                    }

                    var error = ApiErrors.Parse((int)response.StatusCode, raw);
                    var failResult = new AccountDeletionResult
                    {
                        Success = false,
                        Error = error,
                        Message = RequestMessage(error)
                    };
                    // Failure bodies go through ReadData too, so a rejection that still reports a
                    // schedule or store subscriptions fills those fields.
                    ReadData(raw, failResult);
                    return failResult;
                }
            }
            catch (Exception)
            {
                return new AccountDeletionResult
                {
                    Success = false,
                    Message = "Network error. Please check your connection and try again."
                };
            }
        }

        /// <summary>
        /// Posts an empty JSON object, so the request still carries a JSON body.
        /// </summary>
        public static async Task<AccountDeletionResult> CancelAsync()
        {
            try
            {
                using (var response = await ApiClient.PostJsonAsync(
                    ApiConfig.ApiBaseUrl + "/users/me/delete/cancel",
                    new JObject()).ConfigureAwait(false))
                {
                    var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (response.IsSuccessStatusCode)
                        return new AccountDeletionResult { Success = true, Message = "Your account has been restored." };

                    var error = ApiErrors.Parse((int)response.StatusCode, raw);
                    // A 400 is always reported as "not scheduled", whatever the server said. Other
                    // failures use the server message when it has one, else a generic text.
                    var message = error.StatusCode == 400
                        ? "This account is not scheduled for deletion."
                        : (!string.IsNullOrWhiteSpace(error.Message) ? error.Message : "Could not restore the account. Please try again.");
                    return new AccountDeletionResult { Success = false, Error = error, Message = message };
                }
            }
            catch (Exception)
            {
                return new AccountDeletionResult
                {
                    Success = false,
                    Message = "Network error. Please check your connection and try again."
                };
            }
        }

        /// <summary>
        /// Returns null on any non-success status, unparsable body or exception, so null means the
        /// status is unknown.
        /// </summary>
        public static async Task<AccountStatus> GetStatusAsync()
        {
            try
            {
                using (var response = await ApiClient.GetAsync(ApiConfig.ApiBaseUrl + "/auth/me").ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                        return null;

                    var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var root = JObject.Parse(raw);
                    // Accepts both an envelope with a "data" object and a bare object. If "data"
                    // is missing or not an object, fields are read from the root.
                    var data = root["data"] as JObject ?? root;

                    return new AccountStatus
                    {
                        Status = data.Value<string>("status"),
                        DeletionScheduledAt = ReadDate(data["deletionScheduledAt"])
                    };
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the scheduled time and store subscriptions from a response body onto result.
        /// Blank bodies are skipped. Parse errors are swallowed, and whatever was already set
        /// stays.
        /// </summary>
        private static void ReadData(string json, AccountDeletionResult result)
        {
            if (string.IsNullOrWhiteSpace(json))
                return;

            try
            {
                var root = JObject.Parse(json);
                var data = root["data"] as JObject ?? root;

                // scheduledAt wins; deletionScheduledAt is used only when scheduledAt is absent,
                // null or unparsable.
                result.ScheduledAt = ReadDate(data["scheduledAt"]) ?? ReadDate(data["deletionScheduledAt"]);

                if (data["storeSubscriptions"] is JArray stores)
                {
                    foreach (var entry in stores)
                    {
                        // Only non-blank string entries are kept; numbers, objects and nulls in
                        // the array are dropped.
                        var store = entry.Type == JTokenType.String ? entry.Value<string>() : null;
                        if (!string.IsNullOrWhiteSpace(store))
                            result.StoreSubscriptions.Add(store);
                    }
                }
            }
            catch
            {
                // Non-JSON bodies simply carry no extra detail.
            }
        }

        /// <summary>
        /// Parses a token as a timestamp and returns it in local time. AssumeUniversal treats a
        /// string with no offset as UTC, and AdjustToUniversal makes the parsed value UTC, so
        /// ToLocalTime converts from a known base. A missing, null or unparsable token yields null.
        /// </summary>
        private static DateTime? ReadDate(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
                return null;
            return DateTime.TryParse(token.ToString(), null,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var value)
                ? (DateTime?)value.ToLocalTime()
                : null;
        }

        /// <summary>
        /// Maps a deletion failure to user text by status: 401 means the password was wrong, and
        /// 403, 409 and 429 have fixed messages. Anything else uses the server message or a generic
        /// fallback. This includes a null error, which is treated as status 0.
        /// </summary>
        private static string RequestMessage(ApiError error)
        {
            switch (error?.StatusCode ?? 0)
            {
                case 401: return "That password is not correct. Please try again.";
                case 403: return "Contact support to close this account.";
                case 409: return "This account is already scheduled for deletion.";
                case 429: return "Too many attempts, try again later.";
                default:
                    return string.IsNullOrWhiteSpace(error?.Message)
                        ? "Could not delete the account. Please try again."
                        : error.Message;
            }
        }
    }
}
