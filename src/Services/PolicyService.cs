using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Lanratra.VPN.Logging;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// The Terms and the Privacy Policy, fetched from the admin dashboard.
    ///
    /// <para>
    /// The dashboard owns the wording, so this service reads it from there
    /// and falls back to the built-in text only when the network is unavailable.
    /// </para>
    ///
    /// <para>
    /// The fetched HTML is stored on disk after a successful read, so the page
    /// can still show the latest cached version when the network is not there.
    /// </para>
    ///
    /// <para>
    /// The fetch is anonymous: the request carries no authorization header.
    /// </para>
    /// </summary>
    public static class PolicyService
    {
        private const string TAG = "[PolicyService]";

        private const string Root = "https://admin.provider.example/api/";

        /// <summary>How long to wait for the dashboard before giving up and using the built-in text.</summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);

        /// <summary>
        /// Guards both dictionaries; Preload runs on the thread pool while pages read Cached on the
        /// UI thread.
        /// </summary>
        private static readonly object _gate = new object();

        /// <summary>Last page parsed for each document, so the page is not rebuilt on every visit.</summary>
        private static readonly Dictionary<PolicyKind, string> _html = new Dictionary<PolicyKind, string>();

        /// <summary>
        /// Kept in step with _html by Store, which writes both under one lock.
        /// </summary>
        private static readonly Dictionary<PolicyKind, LegalDocument> _parsed = new Dictionary<PolicyKind, LegalDocument>();

        /// <summary>Whether the preload has been started. Preloading twice would just do the work twice.</summary>
        private static int _preloaded;

        private static string Slug(PolicyKind kind)
        {
            // Any kind other than Privacy maps to the terms slug, which also names the cache file.
            return kind == PolicyKind.Privacy ? "privacy-policy" : "terms-condition";
        }

        /// <summary>Folder the dashboard's latest documents are kept in. Read from disk only.</summary>
        private static string CacheDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LanratraVPN", "policy_cache");
            }
        }

        private static string CacheFile(PolicyKind kind)
        {
            return Path.Combine(CacheDirectory, Slug(kind) + ".html");
        }

        /// <summary>
        /// Start the fetch at the login screen, before anyone can open the page from
        /// the menu. Runs at most once per launch, and never throws.
        /// </summary>
        public static void Preload()
        {
            // Exchange returns the old value, so only the first caller sees 0 and starts the work.
            if (Interlocked.Exchange(ref _preloaded, 1) != 0) return;

            Task.Run(async () =>
            {
                try
                {
                    // The disk copies are loaded first, so a page opened while the network fetch
                    // is still waiting already has the last known text.
                    LoadFromDisk(PolicyKind.Terms);
                    LoadFromDisk(PolicyKind.Privacy);

                    await RefreshAsync(PolicyKind.Terms).ConfigureAwait(false);
                    await RefreshAsync(PolicyKind.Privacy).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>The last sections this service produced for a document, or null.</summary>
        public static LegalDocument Cached(PolicyKind kind)
        {
            lock (_gate)
            {
                LegalDocument value;
                // Null until a document has been parsed from disk or from the dashboard.
                return _parsed.TryGetValue(kind, out value) ? value : null;
            }
        }

        /// <summary>Display date for a document, falling back to the built-in one.</summary>
        public static string LastUpdatedDate(PolicyKind kind)
        {
            var doc = Cached(kind);
            if (doc != null)
            {
                if (!string.IsNullOrWhiteSpace(doc.LastUpdated)) return doc.LastUpdated;
                if (!string.IsNullOrWhiteSpace(doc.EffectiveDate)) return doc.EffectiveDate;
            }
            // Built-in date used only when no parsed document carries a last-updated or effective
            // date.
            return "12 September 2026";
        }

        /// <summary>
        /// Use the copy cached on disk by an earlier run.
        ///
        /// <para>
        /// This is what lets the page show the latest version when the network is
        /// unavailable.
        /// </para>
        /// </summary>
        private static LegalDocument LoadFromDisk(PolicyKind kind)
        {
            var html = ReadCache(kind);
            // The disk copy has no dashboard edit time, so its date comes only from the page
            // itself.
            return html == null ? null : Store(kind, html, null);
        }

        /// <summary>
        /// The document already held in memory, or else the copy on disk, read on the
        /// thread pool. Null when neither is available. Never throws.
        /// </summary>
        public static Task<LegalDocument> FromDiskAsync(PolicyKind kind)
        {
            var cached = Cached(kind);
            // A document already in memory is returned without touching the disk or the thread
            // pool.
            if (cached != null) return Task.FromResult(cached);

            return Task.Run<LegalDocument>(() =>
            {
                try
                {
                    return LoadFromDisk(kind);
                }
                catch (Exception)
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Ask the dashboard for the document's page.
        /// Returns the parsed document (the one already held when the page has not
        /// changed), or null when the dashboard gave nothing readable.
        /// </summary>
        public static async Task<LegalDocument> RefreshAsync(PolicyKind kind)
        {
            var fetched = await FetchAsync(kind).ConfigureAwait(false);
            if (fetched == null || string.IsNullOrWhiteSpace(fetched.Html)) return null;

            lock (_gate)
            {
                string previous;
                // Ordinal comparison of the raw HTML; an identical page skips re-parsing and
                // rewriting the cache file.
                if (_html.TryGetValue(kind, out previous) &&
                    string.Equals(previous, fetched.Html, StringComparison.Ordinal))
                {
                    LegalDocument doc;
                    return _parsed.TryGetValue(kind, out doc) ? doc : null;
                }
            }

            var document = Store(kind, fetched.Html, fetched.UpdatedAt);
            // Only HTML that parsed into sections is written to disk, so an unreadable page never
            // replaces a good cached copy.
            if (document != null) WriteCache(kind, fetched.Html);
            return document;
        }

        private static async Task<Fetched> FetchAsync(PolicyKind kind)
        {
            var url = Root + Slug(kind);

            try
            {
                using (var cancel = new CancellationTokenSource(Timeout))
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Authorization = null;

                    // ResponseContentRead buffers the whole body inside the timeout, so a stalled
                    // download is cancelled too.
                    using (var response = await ApiClient.Http.SendAsync(
                        request, HttpCompletionOption.ResponseContentRead, cancel.Token)
                        .ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            return null;
                        }

                        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return ReadData(body);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Fetched ReadData(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;

            try
            {
                var data = JObject.Parse(body)["data"];
                if (data == null) return null;

                // A reply without "htmlMarkdown" counts as nothing readable and leaves the cached
                // document in place.
                var html = data["htmlMarkdown"];
                if (html == null) return null;

                var updated = data["updatedAt"];
                return new Fetched
                {
                    Html = html.ToString(),
                    UpdatedAt = updated == null ? null : updated.ToString(),
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// "12 September 2026" from an ISO timestamp, or null when that is not what came down.
        /// </summary>
        private static string AsDate(string timestamp)
        {
            if (string.IsNullOrWhiteSpace(timestamp)) return null;

            DateTime parsed;
            // AdjustToUniversal makes the displayed day the UTC date, so
            // "2026-09-12T23:30:00-02:00" shows as "13 September 2026".
            return DateTime.TryParse(timestamp, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal, out parsed)
                ? parsed.ToString("d MMMM yyyy", CultureInfo.InvariantCulture)
                : null;
        }

        private static LegalDocument Store(PolicyKind kind, string html, string updatedAt)
        {
            LegalDocument document;

            try
            {
                document = LegalHtmlParser.Parse(html);
            }
            catch (Exception)
            {
                return null;
            }

            // A parse with no sections is treated as a failure, so neither memory nor disk keeps
            // an empty document.
            if (document == null || document.Sections == null || document.Sections.Length == 0)
            {
                return null;
            }

            // Fall back to the dashboard's edit time when the page itself carries no date.
            if (string.IsNullOrWhiteSpace(document.LastUpdated)) document.LastUpdated = AsDate(updatedAt);

            lock (_gate)
            {
                _html[kind] = html;
                _parsed[kind] = document;
            }
            return document;
        }

        private static string ReadCache(PolicyKind kind)
        {
            try
            {
                var file = CacheFile(kind);
                if (!File.Exists(file)) return null;

                var text = File.ReadAllText(file);
                if (string.IsNullOrWhiteSpace(text)) return null;

                lock (_gate)
                {
                    // Records the disk text only if nothing newer is held, so a fetched page is
                    // never overwritten by the older file.
                    if (!_html.ContainsKey(kind)) _html[kind] = text;
                }
                return text;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void WriteCache(PolicyKind kind, string html)
        {
            try
            {
                Directory.CreateDirectory(CacheDirectory);
                File.WriteAllText(CacheFile(kind), html);
            }
            catch (Exception)
            {
            }
        }

        private sealed class Fetched
        {
            public string Html;
            public string UpdatedAt;
        }
    }
}
