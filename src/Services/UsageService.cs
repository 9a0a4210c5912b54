/*
 * Reads and updates the user's data usage over the shared pooled ApiClient.Http client. Each
 * request first has the AuthService set the authorization header on that client, then hands the
 * response to SessionGuard.HandleIfUnauthorized before the status is checked. GetUsageAsync
 * returns the parsed usage, or null on any failure or incomplete payload. UpdateUsageAsync PUTs
 * used and limit gigabytes and reports whether the status was a success. TrackVpnUsageAsync passes
 * the transferred amount to UpdateUsageAsync, and returns false when GetCurrentUserId yields null
 * or empty.
 */
using Lanratra.VPN.Utils;
using Newtonsoft.Json;
using Lanratra.VPN.Models;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Lanratra.VPN.Services
{
    public class UsageService
    {
        private const string TAG = "[UsageService]";
        private readonly HttpClient _httpClient;
        private readonly AuthService _authService;
        private string BASE_URL => ApiConfig.ApiBaseUrl;

        /// <summary>
        /// Creates its own AuthService. Both constructors use the same pooled client.
        /// </summary>
        public UsageService()
        {
            _httpClient = ApiClient.Http;
            _authService = new AuthService();
        }

        // Accepts a shared AuthService
        public UsageService(AuthService authService)
        {
            _httpClient = ApiClient.Http;
            _authService = authService;
        }

        public async Task<UsageResponse?> GetUsageAsync()
        {            
            try
            {
                // Runs before every request in this class, since neither method attaches a header
                // to the request itself.
                _authService.SetAuthorizationHeader(_httpClient);

                var response = await _httpClient.GetAsync($"{BASE_URL}/users/usage");

                // Called ahead of the status check, so an unauthorized response reaches the guard
                // and also falls through to the null result below.
                SessionGuard.HandleIfUnauthorized(response, "UsageService");
                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var usageResponse = JsonConvert.DeserializeObject<UsageResponse>(jsonResponse);
                   // A success flag alone is not enough. A missing "data" object also leads to
                   // null, so a non-null result always has Data set.
                   if (usageResponse?.Success == true && usageResponse.Data != null)
                    {
return usageResponse;
                    }
                }

                // Reached for non-success status codes and for successful bodies that fail the
                // check above. The body is read here only to be discarded.
                await response.Content.ReadAsStringAsync();

                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public async Task<bool> UpdateUsageAsync(string userId, decimal usedGB, decimal limitGB = 5m)
        {           
            try
            {
                _authService.SetAuthorizationHeader(_httpClient);

                // Serialises to {"userId":…,"usage":{"used":…,"limit":…}}, with the gigabyte
                // values nested under "usage".
                var request = new { userId = userId, usage = new { used = usedGB, limit = limitGB } };
                var jsonContent = new StringContent(
                    JsonConvert.SerializeObject(request),
                    Encoding.UTF8,
                    "application/json"
                );

                var response = await _httpClient.PutAsync($"{BASE_URL}/users/usage", jsonContent);

                SessionGuard.HandleIfUnauthorized(response, "UsageService");
                // Only the status code decides the result. A successful body is never read.
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                else
                {
                    await response.Content.ReadAsStringAsync();
                    
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Track usage after VPN session ends
        /// </summary>
        /// <param name="sessionDuration">Session duration</param>
        /// <param name="dataTransferred">Data transferred in GB</param>
        /// <returns>Success status</returns>
        public async Task<bool> TrackVpnUsageAsync(double sessionDuration, decimal dataTransferred)
        {
            try
            {

                var currentUserId = GetCurrentUserId();

                if (string.IsNullOrEmpty(currentUserId))
                {
                    return false;
                }

                // dataTransferred becomes the "used" figure, and the limit is passed explicitly as
                // 5.
                var usageUpdated = await UpdateUsageAsync(currentUserId,
                    dataTransferred,
                    limitGB: 5m
                );

                return usageUpdated;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Get current user ID
        /// </summary>
        /// <returns>User ID or null</returns>
        private string GetCurrentUserId()
        {
            return "current_user_id";
        }

        /// <summary>
        /// Disposes the AuthService even when it came in through the sharing constructor, so a
        /// shared instance ends with this service.
        /// </summary>
        public void Dispose()
        {
            _authService?.Dispose();
        }
    }
}
