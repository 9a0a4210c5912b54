/*
 * Fetches the subscription plan list from the backend with the caller's authorization and keeps a
 * successful result in the session cache under subscription_plans. A single plan is found by id
 * from that list. Failures become an empty list or null rather than an exception, so callers
 * cannot tell an outage from a catalog with no plans.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Lanratra.VPN.Models;

namespace Lanratra.VPN.Services
{
    public class PlanService
    {
        private readonly HttpClient _httpClient;
        private readonly AuthService _authService;
        private const string TAG = "[PlanService]";

        private string BASE_URL => ApiConfig.ApiBaseUrl;

        // The single boot-time HttpClient, cached to skip the per-call chain lookup.
        public PlanService()
        {
            _httpClient = ApiClient.Http;
            _authService = new AuthService();
        }

        // Dependency injection method
        public PlanService(AuthService authService)
        {
            _httpClient = ApiClient.Http;
            _authService = authService;
        }

        public async Task<List<Plan>> GetPlansAsync()
        {
            try
            {
                // Check cache first
                var cachedPlans = Lanratra.VPN.Utils.SessionCacheManager.Get<List<Plan>>(
                    "subscription_plans");

                // An empty cached list counts as a miss and triggers a fresh request.
                if (cachedPlans != null && cachedPlans.Count > 0)
                    return cachedPlans;

                _authService.SetAuthorizationHeader(_httpClient);

                var response = await _httpClient.GetAsync($"{BASE_URL}/subscription/plans");

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var plansResponse = JsonConvert.DeserializeObject<PlansResponse>(content);

                    // Both success true and a non-null data array are required. An empty array is
                    // still cached and returned, but the check above ignores it on the next read.
                    if (plansResponse?.Success == true && plansResponse.Data != null)
                    {
                        // Cache the result — plans change rarely
                        Lanratra.VPN.Utils.SessionCacheManager.Set(
                            "subscription_plans",
                            plansResponse.Data,
                            60);

                        return plansResponse.Data;
                    }
                }

                // API failed or returned unsuccessful — return empty list (no hardcoded fallback)
                await response.Content.ReadAsStringAsync();
                // Every path returns a list and never null, so GetPlanByIdAsync can call Find on
                // the result directly.
                return new List<Plan>();
            }
            catch (Exception)
            {
                return new List<Plan>();
            }
        }

        /// <summary>
        /// Searches the cached or freshly fetched list. It returns null when no plan matches, which
        /// includes a failed fetch, and the first match if ids repeat. The comparison is exact and
        /// case-sensitive.
        /// </summary>
        public async Task<Plan> GetPlanByIdAsync(string planId)
        {
            try
            {
                var plans = await GetPlansAsync();
                return plans.Find(p => p.Id == planId);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Disposes the AuthService, including one passed to the second constructor; the shared
        /// HttpClient is not touched.
        /// </summary>
        public void Dispose()
        {
            _authService?.Dispose();
        }
    }

    // Plan API Response Models
    public class PlansResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("data")]
        public List<Plan> Data { get; set; }
    }

    public class Plan
    {
        /// <summary>
        /// Unlike PlanData and PaymentPlan, this id is read from the _id field.
        /// </summary>
        [JsonProperty("_id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("duration")]
        public int Duration { get; set; }

        [JsonProperty("features")]
        public List<string> Features { get; set; }

        [JsonProperty("isPopular")]
        public bool IsPopular { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("dataLimit")]
        public int DataLimit { get; set; }

        [JsonProperty("deviceLimit")]
        public int DeviceLimit { get; set; }

        /// <summary>
        /// Non-nullable, so a missing createdAt or updatedAt deserializes as DateTime.MinValue.
        /// </summary>
        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("updatedAt")]
        public DateTime UpdatedAt { get; set; }
    }
}
