/*
 * Deserialization target for the usage endpoint's JSON: a success flag, a message, and a
 * DataUsageInfo payload under "data".
 */
using Lanratra.VPN.Models;
using Newtonsoft.Json;

namespace Lanratra.VPN.Services
{
    public class UsageResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("data")]
        public DataUsageInfo Data { get; set; }
    }
}
