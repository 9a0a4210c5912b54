/*
 * Links a TV to the signed-in member by posting its code with deviceType "windows". Every outcome
 * comes back as a TvLinkResult and nothing throws. API failures carry the ApiError parsed from the
 * body, along with the TV-specific text that ApiErrors builds from it.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Lanratra.VPN.Services
{
    public sealed class TvLinkResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public ApiError Error { get; set; }
    }

    /// <summary>
    /// POST /api/tv/link — links a TV to the signed-in member by its code.
    /// </summary>
    public sealed class TvLinkService
    {
        private const string TAG = "[TvLinkService]";

        public async Task<TvLinkResult> LinkAsync(string tvCode)
        {
            try
            {
                var body = new { tvCode, deviceType = "windows" };
                using (var response = await ApiClient.PostJsonAsync($"{ApiConfig.ApiBaseUrl}/tv/link", body))
                {
                    var content = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        TvLinkResponse dto = null;
                        try { dto = JsonConvert.DeserializeObject<TvLinkResponse>(content); } catch { }

                        // An empty or unparseable 2xx body counts as success. A 2xx body whose
                        // success is false is parsed as an error, the same way as a non-2xx
                        // status.
                        if (dto == null || dto.Success)
                            return new TvLinkResult { Success = true, Message = dto?.Message ?? "TV linked successfully." };

                        var pseudoError = ApiErrors.Parse((int)response.StatusCode, content);
                        return new TvLinkResult { Success = false, Message = ApiErrors.TvLinkMessage(pseudoError), Error = pseudoError };
                    }

                    var error = ApiErrors.Parse((int)response.StatusCode, content);
                    return new TvLinkResult { Success = false, Message = ApiErrors.TvLinkMessage(error), Error = error };
                }
            }
            catch (Exception ex)
            {
                // Exceptions leave Error null, so callers see only the message.
                return new TvLinkResult { Success = false, Message = "Network error. Please check your connection and try again." };
            }
        }

        private sealed class TvLinkResponse
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
        }
    }
}
