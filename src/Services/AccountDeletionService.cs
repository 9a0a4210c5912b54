/*
 * Wraps the account-deletion endpoints of the API: requesting deletion with an optional password
 * and reason, cancelling a pending deletion, and reading the account's status. Each call goes
 * through ApiClient and turns the HTTP outcome into a result object instead of throwing, mapping
 * known status codes to user-facing messages. Both successful and failed deletion responses pass
 * through ReadData, which pulls a scheduled date and a list of store subscription codes from
 * either a data envelope or the bare body. StoreName and StoreCancellationUrl then turn those
 * store codes into display text and cancel pages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lanratra.VPN.Services
{
   
    /// <summary>
    /// Pairs a machine code with the text shown for it in the Reasons list.
    /// </summary>
    public sealed class DeletionReason
    {
        public string Code { get; set; }
        public string Label { get; set; }
    }

    
    /// <summary>
    /// Outcome of a deletion request or cancel. On failure, Message holds user-facing text. Error
    /// is set only when the server answered, so a network failure leaves Error null.
    /// </summary>
    public sealed class AccountDeletionResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public ApiError Error { get; set; }
        public DateTime? ScheduledAt { get; set; }
        public IList<string> StoreSubscriptions { get; set; }

        /// <summary>
        /// True only for a 409 answer, which RequestMessage reports as a deletion that is already
        /// scheduled.
        /// </summary>
        public bool AlreadyPending
        {
            get { return Error != null && Error.StatusCode == 409; }
        }

        /// <summary>
        /// StoreSubscriptions starts as an empty list, so ReadData can append without a null check.
        /// </summary>
        public AccountDeletionResult()
        {
            StoreSubscriptions = new List<string>();
        }
    }

    public sealed class AccountStatus
    {
        public string Status { get; set; }
        public DateTime? DeletionScheduledAt { get; set; }

        /// <summary>
        /// Compared case-insensitively, so any casing of pending_deletion counts; a null Status
        /// gives false.
        /// </summary>
        public bool IsPendingDeletion
        {
            get { return string.Equals(Status, "pending_deletion", StringComparison.OrdinalIgnoreCase); }
        }
    }

   
    public static class AccountDeletionService
    {
        private const string TAG = "[AccountDeletionService]";

        /// <summary>
        /// Fixed list of reasons, wrapped read-only so callers can't add or remove entries.
        /// </summary>
        public static readonly IList<DeletionReason> Reasons = new List<DeletionReason>
        {
            new DeletionReason { Code = "too_expensive", Label = "It costs too much" },
            new DeletionReason { Code = "not_using_it", Label = "I don't use it enough" },
            new DeletionReason { Code = "performance", Label = "Connection or speed problems" },
            new DeletionReason { Code = "missing_locations", Label = "Missing servers or locations" },
            new DeletionReason { Code = "usability", Label = "The app is hard to use" },
            new DeletionReason { Code = "switching_provider", Label = "I'm switching to another VPN" },
            new DeletionReason { Code = "privacy", Label = "Privacy or trust concerns" },
            new DeletionReason { Code = "other", Label = "Something else" }
        }.AsReadOnly();

        /// <summary>A cancel page for a store we know, or null for one we don't.</summary>
        public static string StoreCancellationUrl(string store)
        {
            // Null becomes empty and the code is lower-cased, so any casing of the three known
            // codes matches and everything else falls to null.
            switch ((store ?? string.Empty).ToLowerInvariant())
            {
                case "google_play": return "https://play.google.com/store/account/subscriptions";
                case "apple": return "https://apps.apple.com/account/subscriptions";
                case "amazon": return "https://www.amazon.com/gp/help/customer/display.html?nodeId=201357590";
                default: return null;
            }
        }

        /// <summary>The name to show for a store code.</summary>
        public static string StoreName(string store)
        {
            switch ((store ?? string.Empty).ToLowerInvariant())
            {
                case "google_play": return "Google Play";
                case "apple": return "the App Store";
                case "amazon": return "the Amazon Appstore";
                // Unknown codes, including null, come back unchanged.
                default: return store;
            }
        }

        /// <summary>Joins the picked reason with optional extra detail.</summary>
        public static string ComposeReason(string code, string extra)
        {
            // Whitespace-only extra counts as absent. Examples: ("privacy", "  no logs ") gives
            // "privacy: no logs"; ("privacy", " ") gives "privacy"; (null, " x ") gives "x"; ("",
            // null) gives null.
            bool hasExtra = !string.IsNullOrWhiteSpace(extra);
            if (string.IsNullOrEmpty(code))
                return hasExtra ? extra.Trim() : null;
            if (!hasExtra)
                return code;
            return code + ": " + extra.Trim();
        }

        /// <summary>
        /// Posts the deletion request and never throws. An HTTP error becomes a failed result with
        /// Error set, and any exception, including one while reading the body, becomes a generic
        /// network message.
        /// </summary>
        public static async Task<AccountDeletionResult> RequestAsync(string password, string reason)
        {
            try
            {
                var body = new JObject();
                // Password and reason are only sent when present, so the body can be an empty
                // object.
                if (!string.IsNullOrEmpty(password))
                    body["password"] = password;
                if (!string.IsNullOrWhiteSpace(reason))
                    body["reason"] = reason.Trim();

                using (HttpResponseMessage response = await ApiClient.PostJsonAsync(
                    ApiConfig.ApiBaseUrl + "/users/me/delete", body).ConfigureAwait(false))
                {
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        var ok = new AccountDeletionResult { Success = true };
                        ReadData(json, ok);
                        return ok;
                    }

                    // Failures still run ReadData, so a failed response that carries a scheduled
                    // date or store list fills those fields too.
                    ApiError error = ApiErrors.Parse((int)response.StatusCode, json);
                    var fail = new AccountDeletionResult { Success = false, Error = error, Message = RequestMessage(error) };
                    ReadData(json, fail);
                    return fail;
                }
            }
            catch (Exception)
            {
                return new AccountDeletionResult { Success = false, Message = "Network error. Please check your connection and try again." };
            }
        }

        /// <summary>
        /// Asks the server to drop a pending deletion. A 400 is read as there being nothing to
        /// cancel; other errors use the server's message when it isn't blank.
        /// </summary>
        public static async Task<AccountDeletionResult> CancelAsync()
        {
            try
            {
                using (HttpResponseMessage response = await ApiClient.PostJsonAsync(
                    ApiConfig.ApiBaseUrl + "/users/me/delete/cancel", new JObject()).ConfigureAwait(false))
                {
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                        return new AccountDeletionResult { Success = true, Message = "Your account has been restored." };

                    ApiError error = ApiErrors.Parse((int)response.StatusCode, json);
                    return new AccountDeletionResult
                    {
                        Success = false,
                        Error = error,
                        Message = error.StatusCode == 400
                            ? "This account is not scheduled for deletion."
                            : (!string.IsNullOrWhiteSpace(error.Message) ? error.Message : "Could not restore the account. Please try again.")
                    };
                }
            }
            catch (Exception)
            {
                return new AccountDeletionResult { Success = false, Message = "Network error. Please check your connection and try again." };
            }
        }

        /// <summary>
        /// Returns null for a non-success status or any exception, so callers must treat null as
        /// unknown rather than as not pending.
        /// </summary>
        public static async Task<AccountStatus> GetStatusAsync()
        {
            try
            {
                using (HttpResponseMessage response = await ApiClient.GetAsync(ApiConfig.ApiBaseUrl + "/auth/me").ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                        return null;

                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JObject body = JObject.Parse(json);
                    // Accepts both a body wrapped in a data object and a bare user object.
                    JObject user = (body["data"] as JObject) ?? body;

                    return new AccountStatus
                    {
                        Status = (string)user.Value<string>("status"),
                        DeletionScheduledAt = ReadDate(user["deletionScheduledAt"])
                    };
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Fills ScheduledAt and StoreSubscriptions from a response body. Blank or unparsable JSON
        /// leaves the result as it was, and an error partway through keeps whatever was already
        /// set.
        /// </summary>
        private static void ReadData(string json, AccountDeletionResult result)
        {
            if (string.IsNullOrWhiteSpace(json))
                return;
            try
            {
                JObject body = JObject.Parse(json);
                JObject data = (body["data"] as JObject) ?? body;

                // scheduledAt wins; deletionScheduledAt is used only when the first is missing,
                // null or unparsable.
                result.ScheduledAt = ReadDate(data["scheduledAt"]) ?? ReadDate(data["deletionScheduledAt"]);

                JArray stores = data["storeSubscriptions"] as JArray;
                if (stores != null)
                {
                    foreach (JToken store in stores)
                    {
                        // Only string entries with visible text are kept, so numbers, objects and
                        // blank strings are skipped.
                        string name = store.Type == JTokenType.String ? store.Value<string>() : null;
                        if (!string.IsNullOrWhiteSpace(name))
                            result.StoreSubscriptions.Add(name);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Converts a JSON value to local time, or returns null when it is absent, JSON null or
        /// unparsable.
        /// </summary>
        private static DateTime? ReadDate(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
                return null;
            // Json.NET's default reader already turns ISO-8601 strings into Date tokens, which
            // take this branch.
            if (token.Type == JTokenType.Date)
                return token.Value<DateTime>().ToLocalTime();
            DateTime parsed;
            // Other text is parsed with the current culture. A value with no zone is read as UTC
            // and then shifted to local time.
            return DateTime.TryParse(token.ToString(), null,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)
                ? (DateTime?)parsed.ToLocalTime()
                : null;
        }

        /// <summary>
        /// Maps deletion-request failures to messages. A null error switches on 0 and lands in the
        /// default branch, which falls back to generic text when the server gave no message.
        /// </summary>
        private static string RequestMessage(ApiError error)
        {
            switch (error == null ? 0 : error.StatusCode)
            {
                case 401: return "That password is not correct. Please try again.";
                case 403: return "Contact support to close this account.";
                case 409: return "This account is already scheduled for deletion.";
                case 429: return "Too many attempts, try again later.";
                default:
                    return string.IsNullOrWhiteSpace(error?.Message) ? "Could not delete the account. Please try again." : error.Message;
            }
        }
    }
}
