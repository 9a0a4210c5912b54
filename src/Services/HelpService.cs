using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using Lanratra.VPN.Logging;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// The in-app help centre: a short list of common problems with quick steps.
    ///
    /// <para>
    /// The list itself is owned by the admin dashboard, so editing a problem or
    /// adding one never needs a new build. A copy is saved to disk after a
    /// successful read, which keeps the help there when the network is not.
    /// Customers always see the bundled list first and then the freshest one.
    /// </para>
    /// </summary>
    public static class HelpService
    {
        private const string TAG = "[HelpService]";

        /// <summary>
        /// The locale is appended last, so the query must keep ending in "locale=" for Url + locale
        /// to form a valid request.
        /// </summary>
        private const string Url =
            "https://admin.provider.example/api/help-articles" +
            "?filters%5Bplatform%5D%5B%24eq%5D=windows" +
            "&sort=order:asc" +
            "&pagination%5BpageSize%5D=100" +
            "&locale=";

        /// <summary>Languages the dashboard has been translated into; the rest fall back to English.</summary>
        private static readonly string[] Translated = { "fr", "de", "es" };

        /// <summary>
        /// The built-in copy. Shown instantly on every open and whenever the dashboard
        /// cannot be reached, so the help is never empty.
        /// </summary>
        public static readonly IReadOnlyList<HelpTopic> Bundled = new[]
        {
            Topic(
                "I can't get connected",
                "Most connection failures come down to the protocol or a network that blocks VPN traffic.",
                "In Settings → Protocol, choose WireGuard and connect again.",
                "Still failing? Choose OpenVPN — it gets through most hotel, office and campus networks.",
                "Restart Lanratra and connect to Fastest available instead of a specific city."),

            Topic(
                "Connected, but websites won't load",
                "This usually happens after your network changes while the VPN is on.",
                "Disconnect, wait a few seconds, then connect again.",
                "Pick a different location, or change the protocol in Settings → Protocol.",
                "If the internet stays down after you disconnect, turn off Kill switch in Settings and restart Lanratra."),

            Topic(
                "Speeds are slower than usual",
                "Distance to the server and the protocol matter more than your plan.",
                "Connect to Fastest available or a location close to you.",
                "In Settings → Protocol, choose WireGuard: it is the quickest option on most connections."),

            Topic(
                "Manage or cancel my plan",
                "Open Subscription in the sidebar to see your plan, renewal date and other plans.",
                "To switch plan, pick one under Change plan and confirm.",
                "To update your card or see invoices, click Open billing. It opens dash.provider.example in your browser.",
                "Plans bought in Google Play are managed from Google Play."),

            Topic(
                "Use Lanratra on another device",
                "One Lanratra account covers ten devices at the same time.",
                "Install Lanratra on the other device and sign in with the same email.",
                "To free a slot, open Account in the sidebar and click Sign out next to the device under Devices."),
        };

        /// <summary>
        /// Steps arrive as a params array, so each bundled topic can list any number of steps,
        /// including none.
        /// </summary>
        private static HelpTopic Topic(string title, string body, params string[] steps)
        {
            return new HelpTopic { Title = title, Body = body, Steps = steps };
        }

        /// <summary>
        /// Each fetch gets its own 8-second token, so a refresh that falls back from a translated
        /// locale to English can take up to 16 seconds.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);

        private static string Language
        {
            get
            {
                // Two-letter codes only: "fr-CA" and "fr-FR" both map to "fr", and anything not
                // listed in Translated becomes "en".
                var code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                return Array.IndexOf(Translated, code) >= 0 ? code : "en";
            }
        }

        /// <summary>
        /// One file per language, so switching the UI language never shows a cached list in the
        /// previous language.
        /// </summary>
        private static string CacheFile
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LanratraVPN", "help_cache", Language + ".json");
            }
        }

        /// <summary>The last copy the dashboard gave us, if any. Read from disk only.</summary>
        public static IReadOnlyList<HelpTopic> Cached()
        {
            // Any read or parse failure yields null, so callers keep showing the bundled list.
            try
            {
                if (File.Exists(CacheFile))
                {
                    return Parse(File.ReadAllText(CacheFile));
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// The freshest list the dashboard has, or null when it cannot be reached or
        /// has not changed since the copy on disk.
        /// Never throws and never changes authentication in the app.
        /// </summary>
        public static async Task<IReadOnlyList<HelpTopic>> RefreshAsync()
        {
            // A translated locale is tried first; when it fails or yields nothing readable,
            // English is fetched instead, so a missing translation still gives a current list.
            var body = Language == "en"
                ? null
                : await FetchAsync(Language).ConfigureAwait(false);

            body = body ?? await FetchAsync("en").ConfigureAwait(false);
            if (body == null) return null;

            try
            {
                // An unchanged body returns null, which tells the caller there is nothing new to
                // show; a failure comparing or writing the file still returns the parsed list
                // below.
                if (File.Exists(CacheFile) && File.ReadAllText(CacheFile) == body) return null;

                Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
                File.WriteAllText(CacheFile, body);
            }
            catch (Exception)
            {
            }

            return Parse(body);
        }

        private static async Task<string> FetchAsync(string locale)
        {
            try
            {
                using (var cancel = new CancellationTokenSource(Timeout))
                using (var request = new HttpRequestMessage(HttpMethod.Get, Url + locale))
                {
                    // Cleared on the request itself, not on the shared client, so a signed-in
                    // session's token is never sent to the dashboard.
                    request.Headers.Authorization = null;

                    using (var response = await ApiClient.Http.SendAsync(request, cancel.Token)
                        .ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            return null;
                        }

                        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // Only a body that parses into at least one topic is returned, so an empty
                        // or malformed reply never overwrites the disk copy.
                        return Parse(text) == null ? null : text;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Pull the articles out of the dashboard's response.
        ///
        /// <para>
        /// Parsed by hand rather than deserialised into a class: a field that goes
        /// missing or changes shape in the dashboard then only leaves that one
        /// article blank instead of throwing away the whole list.
        /// </para>
        /// </summary>
        private static IReadOnlyList<HelpTopic> Parse(string body)
        {
            try
            {
                var root = JObject.Parse(body);
                // A missing or non-array "data" becomes an empty list, which ends as null below
                // rather than throwing.
                var data = root["data"] as JArray ?? new JArray();

                // Steps come as one newline-separated string; blank lines and padding are dropped,
                // so "a\n\n b " gives ["a", "b"].
                var topics = data.Select(item => new HelpTopic
                    {
                        Title = Text(item, "title"),
                        Body = Text(item, "body"),
                        Steps = Text(item, "steps")
                            .Split('\n')
                            .Select(step => step.Trim())
                            .Where(step => step.Length > 0)
                            .ToArray(),
                    })
                    .Where(topic => topic.Title.Length > 0)
                    .ToList();

                // An empty list is reported as null so callers treat it the same as no answer.
                return topics.Count > 0 ? topics : null;
            }
            catch (Exception ex)
            {
                LocalizationManager.DebugLog($"{TAG} Could not read the help list: {ex.Message}");
                return null;
            }
        }

        private static string Text(JToken item, string name)
        {
            var value = item[name];
            // Missing fields and JSON nulls both read as "", so a topic with no title is dropped
            // by the filter above.
            return value == null || value.Type == JTokenType.Null
                ? ""
                : value.ToString().Trim();
        }
    }
}
