using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Lanratra.VPN.Services;

namespace Lanratra.VPN.Safety
{
    /// <summary>
    /// Link Check's engine. Inspect reads a link on this device only; RevealAsync follows a short
    /// link to where it really goes; AskPilotAsync asks Pilot, through the Ask Pilot service,
    /// for its view of the address.
    /// </summary>
    internal static class LinkCheckService
    {
        private static readonly Regex LinkInText = new Regex(@"(?:https?://|www\.)[^\s<>""']+", RegexOptions.IgnoreCase);
        private static readonly Regex OtherScheme = new Regex(@"^[a-z][a-z0-9+.-]*:(?!\d)", RegexOptions.IgnoreCase);
        private static readonly Regex VerdictWord = new Regex(@"^\W*(clean|suspicious|dangerous)\b[\s\W]*", RegexOptions.IgnoreCase);
        private const string TrailingPunctuation = ".,;:!?)]}'\"»”’";

        private static readonly HashSet<string> Shorteners = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "bit.ly", "tinyurl.com", "t.co", "goo.gl", "ow.ly", "is.gd", "buff.ly", "rebrand.ly",
            "cutt.ly", "shorturl.at", "tiny.cc", "rb.gy", "t.ly", "lnkd.in", "s.id"
        };

        /// <summary>Names scams imitate most, as they appear in a web address and in words.</summary>
        private static readonly Dictionary<string, string> Brands = new Dictionary<string, string>
        {
            { "paypal", "PayPal" }, { "apple", "Apple" }, { "microsoft", "Microsoft" }, { "google", "Google" },
            { "amazon", "Amazon" }, { "facebook", "Facebook" }, { "instagram", "Instagram" }, { "netflix", "Netflix" },
            { "whatsapp", "WhatsApp" }, { "linkedin", "LinkedIn" }, { "outlook", "Outlook" }, { "icloud", "iCloud" },
            { "dropbox", "Dropbox" }, { "ebay", "eBay" }, { "lanratra", "Lanratra" }
        };

        // Second-level labels under a country ending, as in example.co.uk or example.com.au.
        private static readonly HashSet<string> SecondLevel = new HashSet<string> { "co", "com", "net", "org", "gov", "edu", "ac", "or", "ne", "go" };

        private static readonly HashSet<string> Endings = new HashSet<string> { "com", "net", "org" };

        private static readonly HashSet<string> TrackingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "fbclid", "gclid", "dclid", "msclkid", "mc_cid", "mc_eid", "igshid", "yclid", "_hsenc", "_hsmi"
        };

        private static readonly Lazy<HttpClient> Http = new Lazy<HttpClient>(() =>
        {
            ApiClient.Initialize();
            // Redirects are read one by one rather than followed, so each hop is seen.
            var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", DeviceInfo.UserAgent);
            return http;
        });

        /// <summary>
        /// The first web link in the text (a typed address or a whole question), or null when
        /// there is none.
        /// </summary>
        public static LinkReport Inspect(string text)
        {
            Uri uri = FindLink(text);
            if (uri == null) return null;

            bool ip = uri.HostNameType == UriHostNameType.IPv4 || uri.HostNameType == UriHostNameType.IPv6;
            string host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
            string[] labels = host.Split('.');
            int take = !ip && labels.Length >= 3 && labels[labels.Length - 1].Length == 2 && SecondLevel.Contains(labels[labels.Length - 2]) ? 3 : 2;
            string domain = ip ? host : string.Join(".", labels.Skip(Math.Max(0, labels.Length - take)));
            string address = uri.Scheme + "://" + uri.Authority + uri.AbsolutePath;

            var report = new LinkReport
            {
                Url = uri.OriginalString,
                Host = host,
                RegistrableDomain = domain,
                PilotAddress = address,
                CleanUrl = WithoutTracking(uri, address),
                IsShortener = Shorteners.Contains(host.StartsWith("www.") ? host.Substring(4) : host)
            };
            var items = report.Items;

            if (!string.IsNullOrEmpty(uri.UserInfo))
                items.Add(new LinkCheckFinding(LinkCheckSeverity.Danger, "Hides its real address",
                    "The part before “@” is only decoration. The link really goes to " + domain + ".", "userinfo"));
            if (ip)
                items.Add(new LinkCheckFinding(LinkCheckSeverity.Caution, "Uses a bare IP address",
                    "Real websites use a name. An address made of numbers hides who runs the site.", "ip"));
            else
            {
                if (labels.Any(MixesScripts))
                    items.Add(new LinkCheckFinding(LinkCheckSeverity.Danger, "Uses look-alike letters",
                        "The name mixes in letters from other alphabets, a trick to imitate a familiar site.", "punycode"));
                CheckBrands(labels, labels.Length - take, domain, items);
            }
            if (report.IsShortener)
                items.Add(new LinkCheckFinding(LinkCheckSeverity.Caution, "Short link",
                    "It hides where it really goes. Reveal the destination before you open it.", "shortener"));
            if (uri.Scheme == Uri.UriSchemeHttp)
                items.Add(new LinkCheckFinding(LinkCheckSeverity.Caution, "Not encrypted",
                    "This link uses http, so anything you type there can be read along the way.", "http"));

            report.Verdict = items.Any(i => i.Severity == LinkCheckSeverity.Danger) ? "dangerous"
                : items.Count > 0 ? "suspicious" : "clean";
            report.Findings = items.Select(i => i.Title).ToList();
            return report;
        }

        private static Uri FindLink(string text)
        {
            string t = (text ?? "").Trim();
            if (t.Length == 0) return null;
            // A single word is taken as a typed address; in a sentence only a word that starts
            // like a link counts, so "fine.thanks" in a question is not read as one.
            if (t.Any(char.IsWhiteSpace))
            {
                Match m = LinkInText.Match(t);
                if (!m.Success) return null;
                t = m.Value;
            }
            t = t.TrimEnd(TrailingPunctuation.ToCharArray());
            if (!t.Contains("://"))
            {
                if (OtherScheme.IsMatch(t)) return null;
                t = "https://" + t;
            }
            Uri uri;
            if (!Uri.TryCreate(t, UriKind.Absolute, out uri)) return null;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
            // A name with no dot ("https://hello") is not a web address.
            bool named = uri.HostNameType == UriHostNameType.Dns && uri.Host.Trim('.').Contains('.');
            return named || uri.HostNameType == UriHostNameType.IPv4 || uri.HostNameType == UriHostNameType.IPv6 ? uri : null;
        }

        /// <summary>
        /// A domain that is a brand's name with digits or look-alike letters for its letters imitates
        /// it (paypa1.com), as does one that puts the brand's address in front (paypal.com.example.net);
        /// one that only uses the name (paypal-help.com) is worth a look. The brand's own name
        /// under any ending is left alone.
        /// </summary>
        private static void CheckBrands(string[] labels, int nameIndex, string domain, List<LinkCheckFinding> items)
        {
            if (nameIndex < 0) return;
            string name = labels[nameIndex];
            if (Brands.ContainsKey(name)) return;
            string plain = Plain(name);
            foreach (var brand in Brands)
            {
                if (plain == brand.Key)
                {
                    items.Add(new LinkCheckFinding(LinkCheckSeverity.Danger, "Imitates " + brand.Value,
                        "“" + domain + "” looks like " + brand.Value + "'s address, but it isn't.", "lookalike"));
                    return;
                }
                int at = Array.FindIndex(labels, 0, Math.Max(0, nameIndex - 1), l => l == brand.Key);
                if (at >= 0 && Endings.Contains(labels[at + 1]))
                {
                    items.Add(new LinkCheckFinding(LinkCheckSeverity.Danger, "Hides behind " + brand.Value + "'s address",
                        "It starts with “" + brand.Key + "." + labels[at + 1] + "”, but the site is really " + domain + ".", "brandPrefix"));
                    return;
                }
                if (name.Split('-').Contains(brand.Key))
                {
                    items.Add(new LinkCheckFinding(LinkCheckSeverity.Caution, "Uses " + brand.Value + "'s name",
                        "The site is " + domain + ", which isn't " + brand.Value + ".", "brandName"));
                    return;
                }
            }
        }

        /// <summary>
        /// An international name that mixes Latin letters with another alphabet's look-alikes
        /// (a Cyrillic "а" in "pаypal"); a name wholly in one script, like münchen, is fine.
        /// </summary>
        private static bool MixesScripts(string label)
        {
            if (!label.StartsWith("xn--")) return false;
            string text;
            try { text = new IdnMapping().GetUnicode(label); }
            catch (ArgumentException) { return true; }
            return text.Any(c => c >= 'a' && c <= 'z') && text.Any(c => char.IsLetter(c) && c > '\u024F');
        }

        private static string Plain(string label)
        {
            return label.Replace("-", "").Replace("rn", "m").Replace("vv", "w").Replace('0', 'o').Replace('1', 'l')
                .Replace('3', 'e').Replace('4', 'a').Replace('5', 's').Replace('7', 't').Replace('8', 'b');
        }

        /// <summary>The address without its tracking tags (utm_… and the ad-click ids), or null when it has none.</summary>
        private static string WithoutTracking(Uri uri, string address)
        {
            string[] parts = uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
            string[] kept = parts.Where(p =>
            {
                string key = p.Split('=')[0];
                return !key.StartsWith("utm_", StringComparison.OrdinalIgnoreCase) && !TrackingNames.Contains(key);
            }).ToArray();
            if (kept.Length == parts.Length) return null;
            return address + (kept.Length > 0 ? "?" + string.Join("&", kept) : "") + uri.Fragment;
        }

        public static int Rank(string verdict)
        {
            switch ((verdict ?? "").ToLowerInvariant())
            {
                case "dangerous": return 2;
                case "suspicious": return 1;
                default: return 0;
            }
        }

        public static string Headline(string answer)
        {
            switch (answer)
            {
                case "noWarningSigns": return "No warning signs";
                case "careful": return "Be careful with this link";
                case "dangerous": return "Don't open this link";
                default: return answer;
            }
        }

        /// <summary>
        /// Where a short link leads: its redirects, followed one hop at a time (ten at most)
        /// without opening the page. Null when it does not redirect.
        /// </summary>
        public static async Task<string> RevealAsync(string url, CancellationToken token)
        {
            Uri current;
            if (!Uri.TryCreate(url, UriKind.Absolute, out current)) return null;
            bool moved = false;
            for (int hop = 0; hop < 10; hop++)
            {
                Uri next;
                using (var response = await Http.Value.GetAsync(current, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    int status = (int)response.StatusCode;
                    next = response.Headers.Location;
                    if (status < 300 || status > 399 || next == null) break;
                }
                current = next.IsAbsoluteUri ? next : new Uri(current, next);
                moved = true;
                if (current.Scheme != Uri.UriSchemeHttp && current.Scheme != Uri.UriSchemeHttps) break;
            }
            return moved ? current.AbsoluteUri : null;
        }

        /// <summary>
        /// Pilot's view of the address. The question carries the address without its query, and
        /// the on-device findings go as facts, as Ask Pilot sends them. Pilot is asked to open
        /// with its verdict word; an answer without one, or a notice, comes back as a notice only.
        /// </summary>
        public static async Task<LinkPilotOpinion> AskPilotAsync(LinkReport report, CancellationToken token)
        {
            var facts = new Dictionary<string, object>
            {
                { "linkChecked", report.Host },
                { "linkVerdict", report.Verdict },
                { "linkFindings", report.Findings.Count > 0 ? string.Join("; ", report.Findings) : "none" }
            };
            // The instruction comes first, so clipping a long question cuts the address, not it.
            string question = "Start your answer with one word, clean, suspicious or dangerous, then say why in one or two sentences. " +
                "Is this link safe to open? " + report.PilotAddress;
            PilotReply reply = await PilotChatService.AskAsync(question, null, facts, null, token).ConfigureAwait(false);

            if (!reply.FromCloud)
                return new LinkPilotOpinion { Notice = reply.Text, NeedsPlan = reply.Text == PilotChatService.PlanText };
            Match m = VerdictWord.Match(reply.Text);
            if (!m.Success) return new LinkPilotOpinion { Notice = reply.Text };
            string reason = reply.Text.Substring(m.Length).Trim();
            return new LinkPilotOpinion { Verdict = m.Groups[1].Value.ToLowerInvariant(), Reason = reason.Length > 0 ? reason : null };
        }
    }
}
