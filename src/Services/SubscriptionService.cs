using Lanratra.VPN.Models;
using Lanratra.VPN.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.TextFormatting;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// Fetches and caches the account's subscription, dashboard and trial status, decides when to
    /// prompt for a subscription, and refreshes the stored VPN sign-in as a side effect of the
    /// /auth/me call.
    /// </summary>
    public class SubscriptionService
    {
        private const string TAG = "[SubscriptionService]";

        // Cache keys and lifetimes, in minutes.
        private const string SubscriptionCacheKey = "subscription_response";
        /// <summary>
        /// Kept apart from the 30-minute key so that when the fresh entry has aged out, a network
        /// failure can still fall back to this copy for up to a day.
        /// </summary>
        private const string SubscriptionLastKnownKey = "subscription_last_known";
        private const string DashboardCacheKey = "dashboard_response";
        private const string DashboardLastKnownKey = "dashboard_last_known";
        private const int SubscriptionCacheMinutes = 30;
        private const int DashboardCacheMinutes = 5;
        // How long a last-known answer stays usable while the network is down.
        private const int LastKnownMinutes = 24 * 60;

        // What the last /auth/me refresh actually did with the VPN account.
        public static string LastVpnAccountStatus { get; private set; }

        // When the account was last refreshed SUCCESSFULLY, in UTC. DateTime.MinValue
        // until the first successful refresh.
        public static DateTime LastVpnAccountRefreshUtc { get; private set; } = DateTime.MinValue;

        // Marks the VPN account as never refreshed, so the next check treats the
        // credentials as stale.
        public static void ExpireVpnAccountRefresh()
        {
            // Any age check against DateTime.MinValue sees a refresh that is centuries old, so the
            // credentials count as stale straight away.
            LastVpnAccountRefreshUtc = DateTime.MinValue;
        }
        private static string API_ENDPOINT => ApiConfig.ApiBaseUrl + "/subscription/current";
        private static string DASHBOARD_ENDPOINT => ApiConfig.ApiBaseUrl + "/dashboard/user";
        // The only endpoint that carries the account's VPN username and password.
        private static string AUTH_ME_ENDPOINT => ApiConfig.ApiBaseUrl + "/auth/me";
        private static string TRIAL_STATUS_ENDPOINT => ApiConfig.ApiBaseUrl + "/subscription/trial-status";
        // Shared pooled client. The Authorization header is set per-request inside
        // each method, so one instance is safe.
        private static readonly HttpClient _httpClient = ApiClient.Http;

        // Persist a successful answer so a later network failure can be told
        // apart from the account just having no subscription.
        private static void CacheSubscription(SubscriptionResponse response)
        {
            // Both entries are written together, so the last-known copy is never older than the
            // fresh one.
            SessionCacheManager.Set(SubscriptionCacheKey, response, SubscriptionCacheMinutes);
            SessionCacheManager.Set(SubscriptionLastKnownKey, response, LastKnownMinutes);
            // Seed the session store with the subscription itself as well.
            if (response?.Data?.Subscription != null)
                SessionCacheManager.SetSubscription(response.Data.Subscription);
        }

        // Used only when the live call failed with a transport error. A successful
        // but "no subscription" answer never reaches here.
        private static SubscriptionResponse LastKnownSubscription(string reason)
        {
            // This returns null when nothing was stored, so callers must treat null as "unknown"
            // and not as a confirmed subscription.
            return SessionCacheManager.Get<SubscriptionResponse>(SubscriptionLastKnownKey);
        }

        /// <summary>
        /// Check if user needs to see subscription popup
        /// </summary>
        /// <param name="token">Authentication token</param>
        /// <returns>True if the popup should be shown, false otherwise</returns>
        public async Task<bool> ShouldShowSubscriptionPopupAsync(string token)
        {
            // Any exception ends in false, so a failed check never prompts the user.
            try
            {
                // Check if user is logged in
                var currentUser = await GetCurrentUserAsync(token);
                // A null user means no token, a non-success HTTP status or an exception. In each
                // case no popup is shown. This call also refreshes the cached VPN credentials.
                if (currentUser == null)
                {
                    return false;
                }

                // Check subscription status
                var subscriptionResponse = await GetCurrentSubscriptionAsync(token);

                // A null response covers no token, a successful answer with no subscription, and a
                // transport failure with no last-known copy. All of them prompt.
                if (subscriptionResponse?.Success == false || subscriptionResponse?.Data == null)
                {
                    return true;
                }

                var subscription = subscriptionResponse.Data?.Subscription;
               
                // Check if subscription is expired
                if (string.Equals(subscription.Status, "expired", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Check if subscription is cancelled
                if (string.Equals(subscription.Status, "cancelled", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Check if trial has expired
                if (subscription.IsTrial && string.Equals(subscription.Status, "active", StringComparison.OrdinalIgnoreCase))
                {
                    // Compares UtcNow with ExpiryDate, whose Kind comes from the JSON. A value
                    // without an offset is compared as if it were UTC.
                    if (DateTime.UtcNow > subscription.ExpiryDate)
                    {
                        return true;
                    }
                }

                if (string.Equals(subscription.Status, "active", StringComparison.OrdinalIgnoreCase) && !subscription.IsTrial)
                {
                    // Active paid subscription - no popup needed
                    return false;
                }

                // Every other case, such as a trial that is still running or an unrecognised
                // status, shows no popup.
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Show subscription popup if needed and handle payment navigation
        /// </summary>
        /// <param name="token">Authentication token</param>
        /// <returns>True if popup was shown and handled</returns>
        public async Task<bool> ShowSubscriptionPopupIfNeededAsync(string token)
        {
            try
            {
                // The subscription is fetched a second time below. That call is normally served
                // from the 30-minute cache filled by this check.
                var shouldShow = await ShouldShowSubscriptionPopupAsync(token);

                if (!shouldShow)
                {
                    return false;
                }

                // Get subscription details to determine message type
                var subscriptionResponse = await GetCurrentSubscriptionAsync(token);

                var popupMessage = GetSubscriptionPopupMessage(subscriptionResponse);

                // Show popup on UI thread
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ShowSubscriptionPopupWithNavigation(popupMessage);
                });

                return true;
            }
            catch (Exception ex)
            {
                ErrorPopup.ShowSafely($"Unable to check subscription status: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Show subscription popup unless the user is already on a payment page
        /// </summary>
        /// <param name="message">Popup message</param>
        private async void ShowSubscriptionPopupWithNavigation(string message)
        {
            try
            {
                // Check if user is already on payment or upgrade pages to avoid duplicate popups
                if (Application.Current.MainWindow is MainContainerWindow mainContainer)
                {
                    var currentPage = mainContainer.MainFrame?.Content;
                    // Avoids stacking a prompt on top of the page the user is already using to
                    // pay.
                    if (currentPage is PaymentPage || currentPage is SubscriptionUpgradePage)
                    {
                        return;
                    }
                }

                // Show the styled popup
                await SubscriptionPopup.ShowAsync(message);
            }
            catch (Exception ex)
            {
                // Fallback to simple message box
                InformationPopup.ShowInformation(message, "Subscription Required");
            }
        }

        /// <summary>
        /// Get appropriate popup message based on subscription status
        /// </summary>
        /// <param name="subscriptionResponse">Subscription response</param>
        /// <returns>Popup message</returns>
        public string GetSubscriptionPopupMessage(SubscriptionResponse subscriptionResponse)
        {
            // The same condition as in ShouldShowSubscriptionPopupAsync, so a missing subscription
            // gets the generic no-subscription text.
            if (subscriptionResponse?.Success == false || subscriptionResponse?.Data == null)
            {
                return "You don't have an active subscription. Please upgrade to continue using VPN services with unlimited access and premium features.";
            }

            var subscription = subscriptionResponse.Data?.Subscription;

            if (string.Equals(subscription.Status, "expired", StringComparison.OrdinalIgnoreCase))
            {
                // Month abbreviation, two-digit day and four-digit year, formatted with the
                // current culture.
                var expiredDate = subscription.ExpiryDate.ToString("MMM dd, yyyy");
                return $"Your {subscription.Plan} subscription expired on {expiredDate}. Please renew your subscription to continue enjoying VPN services.";
            }

            if (string.Equals(subscription.Status, "cancelled", StringComparison.OrdinalIgnoreCase))
            {
                return $"Your {subscription.Plan} subscription has been cancelled. Please subscribe to a new plan to continue using VPN services.";
            }

            if (subscription.IsTrial && DateTime.UtcNow > subscription.ExpiryDate)
            {
                // TimeSpan.Days is truncated. A span of 7 days and 23 hours reads as a 7-day
                // trial.
                var trialDays = (subscription.ExpiryDate - subscription.StartDate).Days;
                return $"Your {trialDays}-day free trial has ended. Upgrade to a premium plan to continue enjoying unlimited VPN access and advanced features.";
            }

            return "Please subscribe to a plan to continue using VPN services with full access to all features.";
        }


        /// <summary>
        /// Reports the JSON shape without its values. Used to find out what the backend
        /// actually returned when /auth/me carries no VPN credentials: a missing key, an
        /// empty string, and a differently-named one all produce the same thing at the call
        /// site, and only this distinguishes them.
        /// </summary>
        private static string DescribeShape(string json)
        {
            try
            {
                // JObject.Parse throws on a body that is not a JSON object, such as an array or
                // HTML, and that ends in "unparseable body".
                var root = JObject.Parse(json);
                var dataObj = root["data"] as JObject;

                // Example result: "root [success,data], data [id,email]". Values are never
                // included.
                return "root [" + FieldNames(root) + "], data [" + FieldNames(dataObj) + "]";
            }
            catch (Exception)
            {
                return "unparseable body";
            }
        }

        private static string FieldNames(JObject obj)
        {
            // "-" marks a missing or non-object "data", which keeps it distinct from an empty
            // object, since that yields an empty list.
            if (obj == null)
                return "-";

            var names = new System.Collections.Generic.List<string>();
            foreach (var property in obj.Properties())
                names.Add(property.Name);

            return string.Join(",", names);
        }

        /// <summary>
        /// Fetch the current account and, as a side effect, refresh the VPN username and
        /// password cached in <see cref="VpnCredentialsManager"/>.
        ///
        /// These credentials are read from GET /auth/me rather than the sign-in response,
        /// so a changed password reaches the app on the next call without a re-login.
        /// </summary>
        public async Task<UserResponse?> GetCurrentUserAsync(string token)
        {   
            try
            {
                // No request is sent without a token. The status records why the credentials were
                // not refreshed.
                if (string.IsNullOrWhiteSpace(token))
                {
                    LastVpnAccountStatus = "not refreshed - no sign-in token";
                    return null;
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, AUTH_ME_ENDPOINT);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                using var response = await _httpClient.SendAsync(request);

                // Runs before the success check, so a 401 reaches the session guard even though
                // the method then returns null.
                SessionGuard.HandleIfUnauthorized(response, "SubscriptionService");
                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var userResponse = JsonConvert.DeserializeObject<UserResponse>(jsonResponse);

                    var creds = userResponse?.Data?.VpnCredentials;
                    // A username or password that is empty counts as absent, so empty values never
                    // overwrite stored credentials.
                    var hasCreds = creds != null
                                   && !string.IsNullOrEmpty(creds.Username)
                                   && !string.IsNullOrEmpty(creds.Password);

                    // Refresh the cached VPN account too, so a new VPN password takes effect
                    // without signing out and back in.
                    //
                    // The token is re-checked here, after the await above. The response belongs
                    // to whoever was signed in WHEN THE REQUEST WAS SENT, and both checks are
                    // needed:
                    //
                    //   - token not null and not empty: nobody may be signed in any more.
                    //
                    //   - UserId comparison: if this request started while user A was signed in
                    //     and finished after someone else signed in, user B would be
                    //     overwritten with A's credentials. An empty UserId lets it through.
                    if (hasCreds
                        && !string.IsNullOrEmpty(AuthTokenManager.CurrentToken)
                        && (string.IsNullOrEmpty(AuthTokenManager.UserId) || AuthTokenManager.UserId == userResponse.Data.Id))
                    {
                        // The credentials are stored before the status and the timestamp. A
                        // refresh time is only recorded once the new pair is in place.
                        VpnCredentialsManager.SetCredentials(creds!.Username, creds.Password);
                        LastVpnAccountStatus = "received " + creds.Username;
                        LastVpnAccountRefreshUtc = DateTime.UtcNow;

                        // Ride along on the same response, so the dedicated IP needs no
                        // request of its own.
                        DedicatedIpService.NoteFromAuthMe(creds.DedicatedIP);
                    }
                    else
                    {
                        // Reported with its SHAPE but not its VALUES, so a missing key, an
                        // empty string and a renamed one can be told apart.
                        LastVpnAccountStatus = "vpnCredentials missing - " + DescribeShape(jsonResponse);
                    }

                    // The user is returned even when the credentials were missing or skipped, so
                    // callers still see a signed-in account.
                    return userResponse;
                }

                // The body is read before returning, so the response is fully consumed before it
                // is disposed.
                await response.Content.ReadAsStringAsync();
                LastVpnAccountStatus = $"not refreshed - HTTP {(int)response.StatusCode}";
                return null;
            }
            catch (Exception ex)
            {
                LastVpnAccountStatus = $"not refreshed - {ex.Message}";
                return null;
            }
        }

        /// <summary>
        /// Load dashboard, preferring the session cache. Successful answers — including
        /// an empty one — are stored; failures fall back to the last-known dashboard.
        /// </summary>
        public async Task<DashboardResponse> GetDashboardDataAsync(string token, bool forceRefresh = false)
        {
            try
            {
                // No token gives null without a request and without falling back to the last-known
                // dashboard.
                if (string.IsNullOrWhiteSpace(token))
                    return null;

                if (!forceRefresh)
                {
                    var cached = SessionCacheManager.Get<DashboardResponse>(DashboardCacheKey);
                    // forceRefresh skips only this read. A fresh success still overwrites both
                    // cache entries.
                    if (cached != null) return cached;
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, DASHBOARD_ENDPOINT);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                using var response = await _httpClient.SendAsync(request);
                SessionGuard.HandleIfUnauthorized(response, "SubscriptionService");
                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var dashboardResponse = JsonConvert.DeserializeObject<DashboardResponse>(jsonResponse);

                    // A successful answer with no subscription is cached too, so "nothing to show"
                    // is remembered rather than fetched again every call.
                    if (dashboardResponse?.Success == true)   // store EMPTY too
                    {
                        SessionCacheManager.Set(DashboardCacheKey, dashboardResponse, DashboardCacheMinutes);
                        SessionCacheManager.Set(DashboardLastKnownKey, dashboardResponse, LastKnownMinutes);
                    }

                    // An answer with Success false is returned as it is and not cached. A body of
                    // "null" returns null.
                    return dashboardResponse;
                }

                await response.Content.ReadAsStringAsync();
                // No fresh answer: show the last-known dashboard rather than nothing.
                return SessionCacheManager.Get<DashboardResponse>(DashboardLastKnownKey);
            }
            catch (Exception ex)
            {
                // Any failure, including malformed JSON, gives the last-known dashboard, or null
                // if there is none.
                return SessionCacheManager.Get<DashboardResponse>(DashboardLastKnownKey);
            }
        }


        /// <summary>
        /// Get user's current subscription from the API, preferring the session
        /// cache. A real answer is cached; a network error returns last-known
        /// data, while a successful empty answer remains none.
        /// </summary>
        public async Task<SubscriptionResponse> GetCurrentSubscriptionAsync(string token, bool forceRefresh = false)
        {
            try
            {
                // No token gives null without a request and without falling back to last-known
                // data.
                if (string.IsNullOrWhiteSpace(token))
                    return null;

                if (!forceRefresh)
                {
                    var cached = SessionCacheManager.Get<SubscriptionResponse>(SubscriptionCacheKey);
                    if (cached != null) return cached;
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, API_ENDPOINT);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                using var response = await _httpClient.SendAsync(request);

                SessionGuard.HandleIfUnauthorized(response, "SubscriptionService");
                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var subscriptionResponse = JsonConvert.DeserializeObject<SubscriptionResponse>(jsonResponse);

                    // A successful answer with no subscription returns null, stores nothing and
                    // does not consult the last-known copy, so "no subscription" is never masked
                    // by older data.
                    if (subscriptionResponse?.Success == true)
                    {
                        // Only an answer that carries a subscription is cached; a successful
                        // answer with NO subscription returns none.
                        if (subscriptionResponse.Data?.Subscription != null)
                        {
                            CacheSubscription(subscriptionResponse);
                            return subscriptionResponse;
                        }
                    }
return null;
                }

                await response.Content.ReadAsStringAsync();
                // No fresh answer: report the last-known subscription instead of "none".
                return LastKnownSubscription($"HTTP {(int)response.StatusCode}");
            }
            catch (HttpRequestException ex)
            {
                // A failure to connect or send falls back to the last-known subscription.
                return LastKnownSubscription("network error");
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient signals its timeout as TaskCanceledException, so a timeout also falls
                // back to last-known data.
                return LastKnownSubscription("timeout");
            }
            catch (JsonException ex)
            {
                // A malformed body returns null and does not fall back.
                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Calculate days until expiry from expiry date
        /// </summary>
        /// <param name="expiryDate">Expiry date</param>
        /// <returns>Days remaining until expiry</returns>
        public static int GetDaysUntilExpiry(DateTime expiryDate)
        {
            try
            {
                // Get current date/time in UTC
                var currentDateTime = DateTime.UtcNow;

                // Get expiry date in UTC
                DateTime expiryDateTime;
                // Both sides of the subtraction must share a clock. UTC expiry is compared with
                // UtcNow, and a Local expiry is compared with DateTime.Now.
                if (expiryDate.Kind == DateTimeKind.Utc)
                {
                    expiryDateTime = expiryDate;
                }
                else if (expiryDate.Kind == DateTimeKind.Local)
                {
                    currentDateTime = DateTime.Now;
                    expiryDateTime = expiryDate;
                }
                else
                {
                    // Assume UTC if kind is unspecified
                    expiryDateTime = DateTime.SpecifyKind(expiryDate, DateTimeKind.Utc);
                }

                // Calculate precise difference
                TimeSpan timeRemaining = expiryDateTime - currentDateTime;

                // Use Math.Ceiling for safer rounding
                int daysRemaining = (int)Math.Ceiling(timeRemaining.TotalDays);

                return daysRemaining;
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// Get remaining calendar days in the current billing cycle.
        /// Prefers the dashboard's computed remaining days; falls back to the
        /// subscription's expiry date when the dashboard is unavailable.
        /// </summary>
        /// <param name="token">Authentication token</param>
        /// <param name="subscriptionData">The already-loaded subscription (fallback source).</param>
        /// <returns>Remaining calendar days in the current cycle. 0 on any failure.</returns>
        public async Task<int> GetDaysRemainingAsync(string token, SubscriptionData? subscriptionData = null)
        {
            try
            {
                // The dashboard Subscription block carries the backend's computed remainingDays.
                var dashboard = await GetDashboardDataAsync(token);
                // A successful dashboard with no subscription block means 0 days. It does not fall
                // back to the expiry date.
                if (dashboard?.Success == true)
                {
                    if (dashboard.Data?.Subscription == null)
                        return 0;

                    int days = dashboard.Data.Subscription.RemainingDays;
                    // Clamped so that a negative value from the backend never shows.
                    return Math.Max(0, days);
                }

                // Dashboard unavailable: compute from expiry (no network needed).
                if (subscriptionData != null)
                {
                    int computed = GetDaysUntilExpiry(subscriptionData.ExpiryDate);
                    return Math.Max(0, computed);
                }
                return 0; // nothing knowable; never fabricate
            }
            catch (Exception)
            {
                // Falls back to the expiry date on a failure, without the network.
                if (subscriptionData != null)
                    return Math.Max(0, GetDaysUntilExpiry(subscriptionData.ExpiryDate));
                return 0;
            }
        }

        /// <summary>
        /// Get formatted subscription display name from PlanDetails or Plan
        /// </summary>
        /// <param name="subscriptionData">Subscription data</param>
        /// <returns>Formatted subscription name</returns>
        public static string GetSubscriptionDisplayName(SubscriptionData subscriptionData)
        {
            if (subscriptionData == null)
                return "Unknown";

            // Check if it's a trial first
            if (subscriptionData.IsTrial)
            {
                return "Free Trial";
            }

            // Then try to get name from PlanDetails
            if (subscriptionData.PlanDetails?.Name != null)
            {
                return subscriptionData.PlanDetails.Name;
            }

            // Handle plan ID mapping
            if (!string.IsNullOrEmpty(subscriptionData.Plan))
            {
                // The first match wins, so order matters. "semiannual" gives "6 Months Plan"
                // before the annual check is reached.
                var planId = subscriptionData.Plan.ToLower();

                if (planId.Contains("1month") || planId.Contains("1-month") || planId.Contains("monthly"))
                    return "1 Month Plan";
                if (planId.Contains("3month") || planId.Contains("3-month") || planId.Contains("quarterly"))
                    return "3 Months Plan";
                if (planId.Contains("6month") || planId.Contains("6-month") || planId.Contains("semi"))
                    return "6 Months Plan";
                if (planId.Contains("12month") || planId.Contains("12-month") || planId.Contains("annual") || planId.Contains("yearly"))
                    return "12 Months Plan";
                if (planId.Contains("24month") || planId.Contains("24-month") || planId.Contains("2year"))
                    return "24 Months Plan";

                // If no match, return the original plan ID
                return subscriptionData.Plan;
            }

            // If we have plan details but no proper name, try to format based on duration
            if (subscriptionData.PlanDetails?.Duration > 0)
            {
                int days = subscriptionData.PlanDetails.Duration;

                if (days <= 31) return "1 Month Plan";
                if (days <= 93) return "3 Months Plan";
                if (days <= 186) return "6 Months Plan";
                if (days <= 372) return "12 Months Plan";
                return "24 Months Plan";
            }

            return "Subscription";
        }

        /// <summary>
        /// Get subscription button text based on plan type
        /// </summary>
        /// <param name="subscriptionData">Subscription data</param>
        /// <returns>Button text for subscriptions</returns>
        public static string GetSubscriptionButtonText(SubscriptionData subscriptionData)
        {
            if (subscriptionData == null)
                return "Upgrade Now";

            // Check if it's a trial first
            if (subscriptionData.IsTrial)
            {
                return "Upgrade Now";
            }

            // Check if it's the 24-month plan (cannot be upgraded further)
            if (subscriptionData.PlanDetails?.Duration >= 720) // 24 months = 720 days
            {
                // Max plan already purchased, so no button text.
                return "";
            }

            if (!string.Equals(subscriptionData.Status, "active", StringComparison.OrdinalIgnoreCase))
                return "Upgrade Now";

            return "Upgrade Now";
        }


        /// <summary>
        /// Get current trial status including remaining days
        /// </summary>
        /// <param name="token">Authentication token</param>
        /// <returns>Trial status response with remaining days</returns>
        public async Task<TrialStatusResponse> GetTrialStatusAsync(string token)
        {   
            try
            {
                // Every failure, including Success false, gives null, so a null result never says
                // which one happened.
                if (string.IsNullOrWhiteSpace(token))
                {
                    return null;
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, TRIAL_STATUS_ENDPOINT);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                using var response = await _httpClient.SendAsync(request);

                SessionGuard.HandleIfUnauthorized(response, "SubscriptionService");
                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var trialResponse = JsonConvert.DeserializeObject<TrialStatusResponse>(jsonResponse);

                    if (trialResponse?.Success == true)
                    {
                        return trialResponse;
                    }
                    else
                    {
                        return null;
                    }
                }

                await response.Content.ReadAsStringAsync();
                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }
    }
}
