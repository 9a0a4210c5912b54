/*
 * Sends a TV activation code to the link endpoint and turns the outcome into a TvLinkResult. A
 * confirmed link carries the server's message, or a default one. A refusal carries the parsed
 * ApiError plus a message from ApiErrors.TvLinkMessage. A network exception gives a generic
 * message with no Error set.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;

namespace Lanratra.VPN.Services
{
    public sealed class TvLinkResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public ApiError Error { get; set; }
    }

    /// <summary>
    /// Links a pasted TV activation code to the signed-in account via
    /// POST /tv/link { tvCode, platform: "windows" }.
    /// </summary>
    public sealed class TvLinkService
    {
        private const string TAG = "[TvLinkService]";

        private sealed class TvLinkResponse
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
        }

        public async System.Threading.Tasks.Task<TvLinkResult> LinkAsync(string tvCode)
        {
            try
            {
                var body = new
                {
                    tvCode,
                    platform = "windows"
                };

                using (var response = await ApiClient.PostJsonAsync(
                    ApiConfig.ApiBaseUrl + "/tv/link", body))
                {
                    var json = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        // A 2xx response with an empty or unparseable body is treated as a
                        // successful link.
                        TvLinkResponse parsed = null;
                        try { parsed = JsonConvert.DeserializeObject<TvLinkResponse>(json); } catch { }
                        if (parsed == null || parsed.Success)
                        {
                            return new TvLinkResult { Success = true, Message = (parsed != null ? parsed.Message : null) ?? "TV linked successfully." };
                        }

                        // A 2xx body with success false is parsed like an HTTP error, using the
                        // 2xx status code, so the refusal gets the same messaging.
                        var serverRefusal = ApiErrors.Parse((int)response.StatusCode, json);
                        return new TvLinkResult { Success = false, Message = ApiErrors.TvLinkMessage(serverRefusal), Error = serverRefusal };
                    }

                    var error = ApiErrors.Parse((int)response.StatusCode, json);
                    return new TvLinkResult { Success = false, Message = ApiErrors.TvLinkMessage(error), Error = error };
                }
            }
            catch (Exception)
            {
                // No ApiError is attached here, because no response was received.
                return new TvLinkResult { Success = false, Message = "Network error. Please check your connection and try again." };
            }
        }
    }
}
