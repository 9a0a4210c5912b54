using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lanratra.VPN.Logging;
using Lanratra.VPN.Models;

namespace Lanratra.VPN.Services
{
    public class AuthService
    {
        private readonly HttpClient _httpClient;
        private const string TAG = "[AuthService]";
        /// <summary>
        /// Read on each use, so an environment switch after construction also moves sign-in to the
        /// new backend.
        /// </summary>
        private string BASE_URL => ApiConfig.ApiBaseUrl;

        public AuthService()
        {
            // Use the shared client rather than constructing another HttpClient.
            _httpClient = ApiClient.Http;
        }
		/// <summary>Why the last LoginAsync failed; null after a success or a network failure.</summary>
		public ApiError LastError { get; private set; }

		/// <summary>
		/// Reports success only when the server says so and returns a non-empty token, which is
		/// stored with its refresh token, expiry and user before returning true.
		/// </summary>
		public async Task<bool> LoginAsync(string email, string password)
        {
			LastError = null;
			try
			{
				var loginData = new { Email = email, Password = password };
				var json = JsonConvert.SerializeObject(loginData);
				var content = new StringContent(json, Encoding.UTF8, "application/json");

				var loginUrl = BASE_URL + "/auth/login";
			
				var response = await _httpClient.PostAsync(loginUrl, content);

				if (response.IsSuccessStatusCode)
				{
					var responseString = await response.Content.ReadAsStringAsync();
				
					var loginResponse = JsonConvert.DeserializeObject<LoginResponse>(responseString);
					var session = ApiErrors.ExtractSession(responseString);
				
					if (loginResponse?.Success == true)
					{
						if (session.HasToken)
						{
							// Persist the session via the centralized token manager
							AuthTokenManager.SaveTokens(session.AccessToken, session.RefreshToken,
								session.ExpiresIn, session.UserId, session.Email ?? email);
							return true;
						}
					}
				}

				LastError = await ApiErrors.ParseAsync(response);
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

        /// <summary>
        /// Null rather than a bare "Bearer " when nobody is signed in.
        /// </summary>
        public string GetAuthHeader()
        {
            var token = GetToken();
            return !string.IsNullOrEmpty(token) ? $"Bearer {token}" : null;
        }

        public string GetToken()
        {
            return AuthTokenManager.CurrentToken;
        }

        public bool IsAuthenticated()
        {
            return !string.IsNullOrEmpty(GetToken());
        }

        public void Logout()
        {
            AuthTokenManager.Logout();
        }
        public void SetAuthorizationHeader(HttpClient client)
        {
            // Intentional no-op: no header is stamped on the shared HttpClient instance.
        }

        public void Dispose()
        {
        }
    }


    public class LoginResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        
        [JsonProperty("message")]
        public string Message { get; set; }
        
        [JsonProperty("data")]
        public LoginData Data { get; set; }
    }

    public class LoginData
    {
        [JsonProperty("token")]
        public string Token { get; set; }
        
        [JsonProperty("user")]
        public UserInfo User { get; set; }
    }
  
}
