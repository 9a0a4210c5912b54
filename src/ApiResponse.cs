/*
 * Maps the JSON body of a login reply onto plain objects through Newtonsoft property names, then
 * lets callers take one session token from whichever of two token fields the server filled.
 */
using Newtonsoft.Json;

namespace Lanratra.VPN
{
    /// <summary>
    /// ApiResponse - Response model for login API
    /// </summary>
    public class LoginApiResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        [JsonProperty("expiresIn")]
        public string ExpiresIn { get; set; }

        [JsonProperty("user")]
        public UserData User { get; set; }

        [JsonProperty("userId")]
        public string UserId { get; set; }

        /// <summary>
        /// AccessToken wins unless it is null, empty or only whitespace; then Token is returned
        /// even if it is null too. For example, AccessToken "  " with Token "abc" gives "abc".
        /// </summary>
        public string GetToken()
        {
            // Try accessToken first, then token
            return string.IsNullOrWhiteSpace(AccessToken) ? Token : AccessToken;
        }
    }

    /// <summary>
    /// User data from login response
    /// </summary>
    public class UserData
    {
        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }
    }
}
