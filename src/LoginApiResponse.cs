/*
 * Maps a login reply's JSON fields onto nullable properties, with user details in a nested
 * UserData object. GetToken returns AccessToken when it has non-whitespace text and otherwise
 * Token, which may also be null.
 */
using Newtonsoft.Json;

namespace Lanratra.VPN
{
    public class LoginApiResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("token")]
        public string? Token { get; set; }

        [JsonProperty("accessToken")]
        public string? AccessToken { get; set; }

        [JsonProperty("refreshToken")]
        public string? RefreshToken { get; set; }

        /// <summary>
        /// The expiry is kept as text rather than a number, so any parsing falls to the code that
        /// reads it.
        /// </summary>
        [JsonProperty("expiresIn")]
        public string? ExpiresIn { get; set; }

        [JsonProperty("user")]
        public UserData? User { get; set; }
        
        [JsonProperty("userId")]
        public string? UserId { get; set; }

        public string? GetToken()
        {
            return !string.IsNullOrWhiteSpace(AccessToken) ? AccessToken : Token;
        }
    }

    public class UserData
    {
        [JsonProperty("username")]
        public string? Username { get; set; }

        [JsonProperty("email")]
        public string? Email { get; set; }

        [JsonProperty("id")]
        public string? Id { get; set; }
    }
}
