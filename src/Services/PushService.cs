/*
 * Registers this device with the API for polled messages, reads its inbox and reports actions on
 * messages. Register and Report post from fire-and-forget tasks that dispose the response unread
 * and swallow every exception. GetNewestAsync returns null instead of throwing. The registration
 * carries the IANA time zone, which IanaTimeZone gets by converting the Windows zone id through
 * the ICU library, with "UTC" as the fallback.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Lanratra.VPN.Services
{
    public sealed class PushMessage
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("body")] public string Body { get; set; }
        [JsonProperty("screen")] public string Screen { get; set; }
    }

    /// <summary>
    /// Instead of registering a push token, the app registers itself as a polled
    /// device and fetches its inbox.
    /// </summary>
    public static class PushService
    {
        private const string TAG = "[PushService]";

        /// <summary>
        /// Binds ICU's Windows-to-IANA zone lookup. It writes the name into id, returns its length,
        /// and sets ICU's error code through status.
        /// </summary>
        [DllImport("icu.dll", CharSet = CharSet.Unicode, EntryPoint = "ucal_getTimeZoneIDForWindowsID")]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern int ucal_getTimeZoneIDForWindowsID(
            [MarshalAs(UnmanagedType.LPWStr)] string winid, int len,
            [MarshalAs(UnmanagedType.LPStr)] string region,
            [MarshalAs(UnmanagedType.LPWStr), Out] char[] id, int idCapacity,
            ref int status);

        public static void Register()
        {
            // The setting is read on the calling thread before the background task starts, so the
            // task uses only this captured value.
            bool marketingOptIn = Lanratra.VPN.Properties.Settings.Default.MarketingOptIn;
            _ = Task.Run(async () =>
            {
                try
                {
                    var body = new
                    {
                        deviceId = DeviceInfo.DeviceId,
                        platform = "windows",
                        appVersion = DeviceInfo.AppVersion,
                        language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
                        timezone = IanaTimeZone(),
                        marketingOptIn = marketingOptIn
                    };
                    using (await ApiClient.PostJsonAsync(
                        ApiConfig.ApiBaseUrl + "/push/devices", body).ConfigureAwait(false)) { }
                }
                catch (Exception) { /* silent */ }
            });
        }

        private sealed class InboxResponse
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("data")] public List<PushMessage> Data { get; set; }
        }

        public static async Task<PushMessage> GetNewestAsync()
        {
            try
            {
                using (var response = await ApiClient.GetAsync(ApiConfig.ApiBaseUrl +
                    "/push/inbox?deviceId=" + Uri.EscapeDataString(DeviceInfo.DeviceId)))
                {
                    if (!response.IsSuccessStatusCode) return null;
                    var body = JsonConvert.DeserializeObject<InboxResponse>(
                        await response.Content.ReadAsStringAsync());
                    // Picks the first entry in server order that has an id and a non-blank title.
                    // A missing envelope or data list, or no such entry, gives null.
                    return body?.Data?.FirstOrDefault(m =>
                        m != null && !string.IsNullOrEmpty(m.Id) && !string.IsNullOrWhiteSpace(m.Title));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void Report(string messageId, string action)
        {
            // Without an id no request is sent. messageId is escaped into the path; action is
            // inserted as given.
            if (string.IsNullOrEmpty(messageId)) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    using (await ApiClient.PostJsonAsync(
                        ApiConfig.ApiBaseUrl + "/push/messages/" +
                        Uri.EscapeDataString(messageId) + "/" + action,
                        new { deviceId = DeviceInfo.DeviceId }).ConfigureAwait(false)) { }
                }
                catch (Exception) { /* silent */ }
            });
        }

        private static string IanaTimeZone()
        {
            try
            {
                string winId = TimeZoneInfo.Local.Id;
                char[] buffer = new char[128];
                int status = 0;
                // ICU reports success as zero and warnings as negative codes. The name is kept
                // only then, and only when its length fits the 128-char buffer.
                var size = ucal_getTimeZoneIDForWindowsID(winId, winId.Length, null, buffer, buffer.Length, ref status);
                if (status <= 0 && size > 0 && size <= buffer.Length)
                    return new string(buffer, 0, size);
            }
            catch (Exception) { }
            // Reached when the DLL or entry point cannot be loaded, the lookup fails or the zone
            // has no mapping.
            return "UTC";
        }
    }
}
