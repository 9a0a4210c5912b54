/*
 * Fetches the subscription plan catalogue from the backend and keeps it in SessionCacheManager
 * under "subscription_plans" for 60 seconds. GetPlansAsync returns a non-empty cached list if
 * there is one. Otherwise it sets the authorization header on the shared client, requests the
 * plans, and caches them only when the reply reports success with data. GetPlanByIdAsync looks up
 * one plan in that same list, so repeated lookups within the cache window make no request.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Collections.Generic;
using Lanratra.VPN.Utils;

namespace Lanratra.VPN.Services
{
    public class PlanService
    {
        private readonly HttpClient _httpClient;
        private readonly AuthService _authService;
        private const string TAG = "[PlanService]";

        private string BASE_URL => ApiConfig.ApiBaseUrl;

        public PlanService()
        {
            _httpClient = ApiClient.Http;
            _authService = new AuthService();
        }

        /// <summary>
        /// Dispose disposes whichever AuthService is held, including one supplied through this
        /// constructor.
        /// </summary>
        public PlanService(AuthService authService)
        {
            _httpClient = ApiClient.Http;
            _authService = authService;
        }

        /// <summary>
        /// Get all subscription plans from backend
        /// </summary>
        public async Task<List<Plan>> GetPlansAsync()
        {
            try
            {
                // 60s TTL for the plan catalogue.
                var cached = SessionCacheManager.Get<List<Plan>>("subscription_plans");
                // An empty cached list counts as a miss and triggers a new request.
                if (cached != null && cached.Count > 0) return cached;

                _authService.SetAuthorizationHeader(_httpClient);

                var response = await _httpClient.GetAsync($"{BASE_URL}/subscription/plans");
                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var plansResponse = JsonConvert.DeserializeObject<PlansResponse>(responseContent);
                    // Unsuccessful or data-less replies and exceptions are not cached, so the next
                    // call tries the server again.
                    if (plansResponse?.Success == true && plansResponse.Data != null)
                    {
                        SessionCacheManager.Set("subscription_plans", plansResponse.Data, 60);
                        return plansResponse.Data;
                    }
                }

                
                // The method never returns null: any failure, including an exception, yields an
                // empty list.
                return new List<Plan>();
            }
            catch (Exception)
            {
                return new List<Plan>();
            }
        }

        /// <summary>
        /// Get plan details by ID
        /// </summary>
        public async Task<Plan> GetPlanByIdAsync(string planId)
        {
            try
            {
                var plans = await GetPlansAsync();
                // The match is by exact, case-sensitive id. Null comes back when no plan has that
                // id or the list is empty.
                return plans.Find(p => p.Id == planId);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Dispose()
        {
            _authService?.Dispose();
        }
    }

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
        /// Maps the "_id" field, unlike the payment models, which read "id".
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

        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("updatedAt")]
        public DateTime UpdatedAt { get; set; }
    }
}
