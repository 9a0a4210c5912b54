/*
 * Tests the safety features: LinkCheckService judges a web link offline, follows its redirects and
 * asks the Pilot backend for a second opinion; PilotChatService shapes chat history and error
 * replies; SafetyStore keeps trusted networks, protected sessions and the last checkup facts;
 * SafetyNav and SecurityCheckupService hold the plan gate and the checkup score. Inspect returns a
 * LinkReport whose verdict, finding keys and cleaned addresses feed both the Pilot request and the
 * assertions on it. Classes that use the fake backend or the store's saved file run in the Backend
 * collection, so they never run in parallel with each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Lanratra.VPN.Models;
using Lanratra.VPN.Safety;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lanratra.VPN.Tests
{
    public class LinkCheckTests
    {
        /// <summary>
        /// Each row gives the expected verdict and the finding keys in the order Inspect reports
        /// them. One dangerous finding makes the link dangerous, while two suspicious ones (ip and
        /// http) stay suspicious. Lookalike spellings of brand domains are dangerous, but words one
        /// letter away from a brand and a brand used as a subdomain of an unrelated site stay
        /// clean. Of the two xn-- hosts one is dangerous and one is clean, so the prefix alone is
        /// not a finding.
        /// </summary>
        [Theory]
        [InlineData("https://example.com/page", "clean", "")]
        [InlineData("https://paypa1.com/login", "dangerous", "lookalike")]
        [InlineData("https://secure.arnazon.co.uk/", "dangerous", "lookalike")]
        [InlineData("https://paypal-help.net/", "suspicious", "brandName")]
        [InlineData("bit.ly/3xYzAbc", "suspicious", "shortener")]
        [InlineData("http://203.0.113.7/login", "suspicious", "ip,http")]
        [InlineData("https://paypal.com@evil.example/", "dangerous", "userinfo")]
        [InlineData("https://www.xn--pypal-4ve.com/", "dangerous", "punycode")]
        [InlineData("https://xn--mnchen-3ya.de/", "clean", "")]
        [InlineData("https://paypal.com.account-check.net/", "dangerous", "brandPrefix")]
        [InlineData("https://apple.stackexchange.com/", "clean", "")]
        [InlineData("https://apply.com/", "clean", "")]
        [InlineData("https://ample.com/", "clean", "")]
        [InlineData("https://cloud.com/", "clean", "")]
        public void Inspect_GivesTheVerdictOfItsFindings(string link, string verdict, string keys)
        {
            LinkReport report = LinkCheckService.Inspect(link);
            Assert.Equal(verdict, report.Verdict);
            Assert.Equal(keys, string.Join(",", report.Items.Select(i => i.Key)));
            // Findings must be exactly the item titles in the same order, and Rank maps clean,
            // suspicious and dangerous to 0, 1 and 2.
            Assert.Equal(report.Items.Select(i => i.Title), report.Findings);
            Assert.Equal(verdict == "dangerous" ? 2 : verdict == "suspicious" ? 1 : 0, LinkCheckService.Rank(report.Verdict));
            Assert.Equal(keys.Contains("shortener"), report.IsShortener);
        }

        /// <summary>
        /// Null means no web link: null or blank text, a bare word, non-web schemes, and a sentence
        /// whose only dot sits inside a word.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("   ")]
        [InlineData("hello")]
        [InlineData("javascript:alert(1)")]
        [InlineData("ftp://files.example.com/a")]
        [InlineData("Why is my wifi slow.today?")]
        public void Inspect_ReturnsNullForWhatIsNoWebLink(string text)
        {
            Assert.Null(LinkCheckService.Inspect(text));
        }

        [Fact]
        public void Inspect_FindsTheLinkInAQuestion_NamesItsDomain_AndDropsTracking()
        {
            // The link is pulled out of a question and its trailing comma is dropped.
            // RegistrableDomain keeps the two-label suffix, CleanUrl removes the utm_ and fbclid
            // parameters but keeps id and the fragment, and PilotAddress keeps only scheme, host
            // and path.
            LinkReport report = LinkCheckService.Inspect("Is https://login.example.co.uk/a?utm_source=mail&id=5&fbclid=x#top, safe?");
            Assert.Equal("login.example.co.uk", report.Host);
            Assert.Equal("example.co.uk", report.RegistrableDomain);
            Assert.Equal("https://login.example.co.uk/a?id=5#top", report.CleanUrl);
            Assert.Equal("https://login.example.co.uk/a", report.PilotAddress);
            // CleanUrl is null when there was nothing to remove.
            Assert.Null(LinkCheckService.Inspect("https://example.com/?id=1").CleanUrl);
            // When userinfo comes before the @, the host after it is the one that is judged.
            Assert.Equal("evil.example", LinkCheckService.Inspect("https://paypal.com@evil.example/").RegistrableDomain);
        }
    }

    public class LinkRevealTests
    {
        [Fact]
        public async Task Reveal_FollowsEachRedirect_ToTheRealDestination()
        {
            // Binding a TcpListener to port 0 obtains a free port, which is released at once so
            // HttpListener can claim it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add(root + "/");
            listener.Start();
            // Answers requests in the background while the listener runs; a path with no redirect
            // gets the default 200 with an empty body.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    string path = context.Request.Url.AbsolutePath;
                    // A short link, a relative hop, then an absolute one; the last page answers.
                    if (path == "/s/abc") { context.Response.StatusCode = 301; context.Response.Headers["Location"] = "/hop"; }
                    else if (path == "/hop") { context.Response.StatusCode = 302; context.Response.Headers["Location"] = root + "/shop?id=1"; }
                    context.Response.Close();
                }
            });

            // Reveal resolves the relative Location against the current address before the next
            // hop and returns the final address.
            Assert.Equal(root + "/shop?id=1", await LinkCheckService.RevealAsync(root + "/s/abc", CancellationToken.None));
            // A link that does not redirect reveals nothing and gives null.
            Assert.Null(await LinkCheckService.RevealAsync(root + "/shop", CancellationToken.None));
        }
    }

    [Collection("Backend")]
    public class PilotTests
    {
        [Fact]
        public async Task AskPilot_SendsTheLinkFacts_AndReadsTheVerdictWord()
        {
            using var api = new FakeBackend().On("POST /pilot/ask", 200,
                "{\"data\":{\"answer\":\"Dangerous - it imitates PayPal.\",\"id\":\"a1\"}}");
            // The query carries a value that must not be sent; the assertions below check that the
            // question holds the address without it.
            LinkReport report = LinkCheckService.Inspect("https://paypa1.com/login?session=secret");

            LinkPilotOpinion opinion = await LinkCheckService.AskPilotAsync(report, CancellationToken.None);

            // The answer's leading word, lowercased, becomes the verdict, and the text after the
            // dash becomes the reason.
            Assert.Equal("dangerous", opinion.Verdict);
            Assert.Equal("it imitates PayPal.", opinion.Reason);
            JObject sent = JObject.Parse(api.Calls.Single().Body);
            Assert.Contains("https://paypa1.com/login", (string)sent["question"]);
            Assert.DoesNotContain("secret", (string)sent["question"]);
            // The local report travels as facts: its verdict, and its finding titles joined, here
            // only the lookalike finding.
            Assert.Equal("dangerous", (string)sent["facts"]["linkVerdict"]);
            Assert.Equal("Imitates PayPal", (string)sent["facts"]["linkFindings"]);
        }

        [Fact]
        public async Task AskPilot_WithoutAPlanOrAVerdictWord_GivesANoticeOnly()
        {
            LinkReport report = LinkCheckService.Inspect("https://example.com");
            // A 402 means no plan: no verdict, NeedsPlan set, and the shared plan text as the
            // notice.
            using (new FakeBackend().On("POST /pilot/ask", 402, "{\"code\":\"plan\"}"))
            {
                LinkPilotOpinion opinion = await LinkCheckService.AskPilotAsync(report, CancellationToken.None);
                Assert.Null(opinion.Verdict);
                Assert.True(opinion.NeedsPlan);
                Assert.Equal(PilotChatService.PlanText, opinion.Notice);
            }
            // An answer at the top level that has no verdict word is passed through as a notice.
            using (new FakeBackend().On("POST /pilot/ask", 200, "{\"answer\":\"I can't tell from the address alone.\"}"))
            {
                LinkPilotOpinion opinion = await LinkCheckService.AskPilotAsync(report, CancellationToken.None);
                Assert.Null(opinion.Verdict);
                Assert.False(opinion.NeedsPlan);
                Assert.Equal("I can't tell from the address alone.", opinion.Notice);
            }
        }

        [Fact]
        public async Task AskPilot_SendsAlternatingTurns_AndShowsTheServicesBusySentence()
        {
            // A 429 returns the trimmed server message as the reply, marked for retry and not as a
            // cloud answer.
            using var api = new FakeBackend().On("POST /pilot/ask", 429, "{\"message\":\" Slow down a little. \"}");
            // The expected history is a and c: consecutive user turns keep only the first, and the
            // trailing user turn d is dropped, which leaves turns that alternate user then
            // assistant.
            var history = new List<PilotTurn> { PilotTurn.User("a"), PilotTurn.User("b"), PilotTurn.Assistant("c"), PilotTurn.User("d") };

            PilotReply reply = await PilotChatService.AskAsync("Is my Wi-Fi safe?", history, null, "c1", CancellationToken.None);

            Assert.Equal("Slow down a little.", reply.Text);
            Assert.True(reply.Retry);
            Assert.False(reply.FromCloud);
            var turns = JObject.Parse(api.Calls.Single().Body)["history"].Select(t => (string)t["text"]);
            Assert.Equal(new[] { "a", "c" }, turns);
        }

        [Fact]
        public void PilotCheckFacts_AreSavedUnderTheKeysAskPilotReads()
        {
            var report = new PilotReport
            {
                Score = 82, Headline = "Good for browsing and streaming", Online = true, NetworkType = "Wi-Fi", OnWifi = true,
                WifiSecurity = "WPA2-Personal", DnsMs = 41.6, ProtocolName = "WireGuard", ProtocolReason = "steady"
            };
            // Facts() turns the report into the dictionary that SaveCheck stores as LastFacts,
            // together with the check time.
            SafetyStore.SaveCheck(report.Facts());

            // Ask Pilot reads back only the keys PilotService knows.
            var known = (string[])typeof(PilotService).GetField("FactKeys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // FactKeys is private, so it is read by reflection, and every saved key must be one of
            // them.
            Dictionary<string, object> facts = SafetyStore.Data.LastFacts;
            Assert.Empty(facts.Keys.Except(known));
            Assert.Equal(82, facts["score"]);
            // 41.6 ms is saved rounded to 42, while measurements left unset, such as download
            // speed and ping, leave no key at all.
            Assert.Equal(42.0, facts["dnsMs"]);
            Assert.Equal("WPA2-Personal", facts["wifiSecurity"]);
            Assert.False(facts.ContainsKey("downloadMbps"));
            Assert.False(facts.ContainsKey("pingMs"));
            // LastCheckUtc is set to the save time, with five seconds of slack.
            Assert.InRange((DateTime.UtcNow - SafetyStore.Data.LastCheckUtc.Value).TotalSeconds, 0, 5);
        }
    }

    [Collection("Backend")]
    public class SafetyStoreTests
    {
        [Fact]
        public void TrustedNetworks_MatchIgnoringCase_AreSaved_AndRaiseChanged()
        {
            // The counting handler is removed in finally because Changed is static and would
            // outlive the test.
            int changes = 0;
            EventHandler count = (s, e) => changes++;
            SafetyStore.Changed += count;
            try
            {
                SafetyStore.SetTrusted("Home Wi-Fi", true);
                // The second call differs only in case, so it adds nothing, keeps the first
                // spelling and raises no Changed; with the removal below that makes two events.
                SafetyStore.SetTrusted("HOME WI-FI", true);
                Assert.True(SafetyStore.IsTrusted("home wi-fi"));
                Assert.False(SafetyStore.IsTrusted(null));
                Assert.Single(SafetyStore.Data.TrustedNetworks, "Home Wi-Fi");
                // The trusted list is written at once to safety.json under the test home's config
                // folder.
                string file = Path.Combine(TestEnvironment.Home, ".config", "LanratraVPN", "safety.json");
                Assert.Contains("Home Wi-Fi", File.ReadAllText(file));

                SafetyStore.SetTrusted("home wi-fi", false);
                Assert.False(SafetyStore.IsTrusted("Home Wi-Fi"));
                Assert.Equal(2, changes);
            }
            finally { SafetyStore.Changed -= count; }
        }

        [Fact]
        public void Last7Days_CountTheTimeInsideTheWeek_FromRecordedSessions()
        {
            DateTime now = DateTime.UtcNow;
            // Two seeded sessions: one ten days old, outside the week, and one that spans the
            // week's start by an hour on each side, of which one hour counts.
            SafetyStore.Data.Sessions.Clear();
            SafetyStore.Data.Sessions.Add(new ProtectedSession { StartUtc = now.AddDays(-10), EndUtc = now.AddDays(-10).AddHours(1) });
            SafetyStore.Data.Sessions.Add(new ProtectedSession { StartUtc = now.AddDays(-7).AddHours(-1), EndUtc = now.AddDays(-7).AddHours(1) });

            // Connected for 30 minutes when first seen, then 30 more until it dropped.
            SafetyStore.Record(true, 1800, now.AddDays(-1));
            // The first connected reading dates the start 1800 s back, at t − 30 min; this later
            // reading continues that session instead of opening a new one.
            SafetyStore.Record(true, 1801, now.AddDays(-1).AddMinutes(10));
            // The first disconnected reading ends the session at t + 30 min, giving 60 minutes,
            // and the next one changes nothing; with the hour from the seeded session that makes
            // 120 minutes over two sessions.
            SafetyStore.Record(false, 0, now.AddDays(-1).AddMinutes(30));
            SafetyStore.Record(false, 0, now.AddDays(-1).AddMinutes(40));

            Assert.InRange(SafetyStore.ProtectedLast7Days().TotalMinutes, 119.9, 120.1);
            Assert.Equal(2, SafetyStore.SessionsLast7Days());
            // Only two sessions remain stored, so recording also drops the ten-day-old one.
            Assert.Equal(2, SafetyStore.Data.Sessions.Count);
        }

        [Fact]
        public void FormatDuration_GivesMinutesThenHours()
        {
            Assert.Equal("0 min", SafetyStore.FormatDuration(TimeSpan.Zero));
            // Minutes are truncated, not rounded: 45.7 gives 45.
            Assert.Equal("45 min", SafetyStore.FormatDuration(TimeSpan.FromMinutes(45.7)));
            Assert.Equal("3 h", SafetyStore.FormatDuration(TimeSpan.FromHours(3)));
            // Hours are a running total, not hours within a day: 1 day, 3 h and 5 min reads 27 h 5
            // min, and whole hours leave out the minutes.
            Assert.Equal("27 h 5 min", SafetyStore.FormatDuration(new TimeSpan(1, 3, 5, 0)));
        }
    }

    public class SafetyRulesTests
    {
        [Fact]
        public void PlanGate_CountsOnlyAnActivePaidSubscription()
        {
            // Only an active, non-trial subscription whose expiry is still ahead counts as paid;
            // null, trial, expired and cancelled all fail.
            var paid = new SubscriptionData { Status = "Active", ExpiryDate = DateTime.UtcNow.AddDays(3) };
            Assert.True(SafetyNav.IsPaid(paid));
            Assert.False(SafetyNav.IsPaid(null));
            Assert.False(SafetyNav.IsPaid(new SubscriptionData { Status = "active", IsTrial = true, ExpiryDate = DateTime.UtcNow.AddDays(3) }));
            Assert.False(SafetyNav.IsPaid(new SubscriptionData { Status = "active", ExpiryDate = DateTime.UtcNow.AddMinutes(-1) }));
            Assert.False(SafetyNav.IsPaid(new SubscriptionData { Status = "cancelled", ExpiryDate = DateTime.UtcNow.AddDays(3) }));
        }

        [Fact]
        public void CheckupScore_WeighsRows_SkipsUnknown_AndRoundsHalfUp()
        {
            CheckupItem Row(CheckupState state, int weight) => new CheckupItem { State = state, Weight = weight };
            // The expected scores fit Good earning its full weight, Warning 0.4 of it and Problem
            // none, divided by the weight of known rows only: (2 + 0.4) / 3 = 80, and (7 + 0.4) /
            // 8 = 92.5, rounded half up to 93.
            Assert.Equal(80, SecurityCheckupService.Score(new[] { Row(CheckupState.Good, 2), Row(CheckupState.Warning, 1), Row(CheckupState.Unknown, 2) }));
            Assert.Equal(93, SecurityCheckupService.Score(new[] { Row(CheckupState.Good, 7), Row(CheckupState.Warning, 1) }));
            Assert.Equal(0, SecurityCheckupService.Score(new[] { Row(CheckupState.Problem, 2) }));
            // With no known rows, or no rows at all, the score is 0 rather than a division by
            // zero.
            Assert.Equal(0, SecurityCheckupService.Score(new[] { Row(CheckupState.Unknown, 2) }));
            Assert.Equal(0, SecurityCheckupService.Score(null));
        }
    }
}
