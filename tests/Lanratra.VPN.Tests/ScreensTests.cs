/*
 * Tests the backend services behind the TV link, device sessions and account deletion, then the
 * offline rules behind the legal, help and protocol screens. The backend tests register routes on
 * FakeBackend, call a service, and check both the parsed result and the request it sent, read back
 * from api.Calls. The rules tests feed fixed HTML, cached files under TestEnvironment.Home and
 * fake probes. They also reach VpnEngine's private Chosen method through reflection to check that
 * the stored protocol names map to the transport it dials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Atom.Core.Models;
using Lanratra.VPN.Networking;
using Lanratra.VPN.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lanratra.VPN.Tests
{
    /// <summary>The services behind the TV link, device list and account deletion, against the test backend.</summary>
    [Collection("Backend")]
    public class ScreensBackendTests
    {
        [Fact]
        public async Task TvLink_PostsTheCodeSignedIn_AndTurnsRejectionsIntoMessages()
        {
            // The handler picks its reply from the posted tvCode: one success, one refusal inside
            // a 200 reply, and an expiry answered with 410.
            using var api = new FakeBackend().On("POST /tv/link", call =>
                JObject.Parse(call.Body).Value<string>("tvCode") switch
                {
                    "123456" => (200, "{\"success\":true,\"message\":\"Linked\"}"),
                    "222222" => (200, "{\"success\":false,\"error\":{\"code\":\"INVALID_TV_CODE\"}}"),
                    _ => (410, "{\"error\":{\"code\":\"TV_CODE_EXPIRED\"}}"),
                });
            AuthTokenManager.CurrentToken = "tok";
            // The token is static, so it is cleared in finally to keep it out of later tests.
            try
            {
                var service = new TvLinkService();
                TvLinkResult linked = await service.LinkAsync("123456");
                Assert.True(linked.Success);
                Assert.Equal("Linked", linked.Message);
                Assert.Equal("Bearer tok", api.Calls[0].Authorization);
                // The body also names the device type as windows.
                Assert.Equal("windows", JObject.Parse(api.Calls[0].Body).Value<string>("deviceType"));

                TvLinkResult refused = await service.LinkAsync("222222");
                Assert.False(refused.Success);
                // A 200 reply with success false is still a failure, and the code INVALID_TV_CODE
                // picks the not-recognised message.
                Assert.StartsWith("That code was not recognised", refused.Message);

                TvLinkResult expired = await service.LinkAsync("999999");
                // For the 410 the HTTP status is kept on Error, and TV_CODE_EXPIRED picks the
                // expired message.
                Assert.Equal(410, expired.Error.StatusCode);
                Assert.StartsWith("That code has expired", expired.Message);
            }
            finally { AuthTokenManager.CurrentToken = null; }

            // Without a known code, a 429 gets a fixed rate message, another status passes the
            // server's Message through, and a null error falls back to the generic sentence.
            Assert.StartsWith("Too many attempts", ApiErrors.TvLinkMessage(new ApiError { StatusCode = 429 }));
            Assert.Equal("Busy", ApiErrors.TvLinkMessage(new ApiError { StatusCode = 500, Message = "Busy" }));
            Assert.Equal("Could not link the TV. Please try again.", ApiErrors.TvLinkMessage(null));
        }

        [Fact]
        public async Task Sessions_AreListedWithTheirIds_AndRevokedByDelete()
        {
            // The second session has both id and _id; the expected ids show that id wins and that
            // _id is used when it is the only one.
            using var api = new FakeBackend()
                .On("GET /sessions", 200, "{\"success\":true,\"sessions\":[" +
                    "{\"_id\":\"s1\",\"os\":\"Windows\",\"device\":\"windows\",\"isCurrent\":true}," +
                    "{\"id\":\"s2\",\"_id\":\"old\",\"os\":\"macOS\",\"device\":\"MacBook\"}]}")
                .On("DELETE /sessions/s2", 204, "")
                .On("DELETE /sessions/gone", 404, "{\"message\":\"Session not found\"}");
            var service = new SessionService();

            List<SessionInfo> sessions = await service.GetActiveSessionsAsync();
            Assert.Equal(new[] { "s1", "s2" }, sessions.Select(s => s.SessionId));
            // A device name that repeats the OS, ignoring case, is left out of the title;
            // otherwise the title is the OS, a dash and the device.
            Assert.Equal(new[] { "Windows", "macOS - MacBook" }, sessions.Select(s => s.Title));
            Assert.True(sessions[0].IsCurrent);

            // An empty 204 reply counts as success, and a 404 carries the server's message.
            Assert.True((await service.RevokeSessionAsync("s2")).Success);
            SessionActionResult gone = await service.RevokeSessionAsync("gone");
            Assert.False(gone.Success);
            Assert.Equal("Session not found", gone.Message);
            // An empty id fails without a request, which is why only three calls were made: the
            // list and two deletes.
            Assert.False((await service.RevokeSessionAsync("")).Success);
            Assert.Equal(3, api.Calls.Count);

            // A refused or unreadable list is null (AccountPage then keeps its cached list).
            api.On("GET /sessions", 200, "{\"success\":false}");
            Assert.Null(await service.GetActiveSessionsAsync());
            api.On("GET /sessions", 500, "");
            Assert.Null(await service.GetActiveSessionsAsync());
        }

        [Fact]
        public async Task AccountDeletion_SendsPasswordAndReason_AndReadsTheSchedule()
        {
            using var api = new FakeBackend().On("POST /users/me/delete", 200,
                "{\"data\":{\"scheduledAt\":\"2030-01-02T10:00:00Z\",\"storeSubscriptions\":[\"apple\",\" \",5]}}");
            // ComposeReason joins the chosen reason and the trimmed free text as "reason: text".
            string reason = AccountDeletionService.ComposeReason("privacy", " slow ");

            AccountDeletionResult done = await AccountDeletionService.RequestAsync("pw", reason);
            Assert.True(done.Success);
            // scheduledAt is parsed as UTC, and storeSubscriptions keeps only non-blank strings,
            // dropping the blank entry and the number.
            Assert.Equal(new DateTime(2030, 1, 2, 10, 0, 0, DateTimeKind.Utc), done.ScheduledAt.Value.ToUniversalTime());
            Assert.Equal(new[] { "apple" }, done.StoreSubscriptions);
            var sent = JObject.Parse(api.Calls[0].Body);
            Assert.Equal("pw", sent.Value<string>("password"));
            Assert.Equal("privacy: slow", sent.Value<string>("reason"));

            // A 409 means a deletion is already scheduled, and its time is read from
            // deletionScheduledAt instead of scheduledAt.
            api.On("POST /users/me/delete", 409, "{\"data\":{\"deletionScheduledAt\":\"2030-01-05T00:00:00Z\"}}");
            AccountDeletionResult pending = await AccountDeletionService.RequestAsync("pw", null);
            Assert.True(pending.AlreadyPending);
            Assert.NotNull(pending.ScheduledAt);
            // A null reason leaves the field out of the body altogether.
            Assert.Null(JObject.Parse(api.Calls[1].Body)["reason"]);

            api.On("POST /users/me/delete", 401, "{\"message\":\"bad\"}");
            AccountDeletionResult wrong = await AccountDeletionService.RequestAsync("nope", null);
            Assert.False(wrong.Success || wrong.AlreadyPending);
            // A 401 gives the fixed wrong-password sentence and ignores the server's message.
            Assert.Equal("That password is not correct. Please try again.", wrong.Message);

            Assert.Equal("x", AccountDeletionService.ComposeReason(null, " x "));
            // With no chosen reason the trimmed text stands alone, and blank text gives null.
            Assert.Null(AccountDeletionService.ComposeReason(null, " "));
        }
    }

    /// <summary>The rules under the legal, help and protocol screens.</summary>
    public class ScreensRulesTests
    {
        /// <summary>
        /// Covers each parser rule in one page: an h1 title, a meta paragraph whose br splits the
        /// effective and last-updated dates, text before the first h2 as preamble, numbered h2
        /// headings in two styles, bold and link runs, a list item, an h3 and a blank paragraph.
        /// </summary>
        private const string Html =
            "<h1>Terms</h1><p class=\"meta\">Effective: 1 May 2026<br>Last updated: 2 June 2026</p>" +
            "<p>Welcome.</p><h2>1. Scope</h2><p>Read <strong>this</strong> at <a href=\"mailto:a@b.c\">a@b.c</a></p>" +
            "<ul><li>First</li></ul><h3>Detail</h3><p> </p><h2>2) Data</h2><p>Kept.</p>";

        [Fact]
        public void LegalHtmlParser_SplitsSectionsAndKindsOfBlock()
        {
            LegalDocument doc = LegalHtmlParser.Parse(Html);
            Assert.Equal("Terms", doc.Title);
            Assert.Equal("1 May 2026", doc.EffectiveDate);
            Assert.Equal("2 June 2026", doc.LastUpdated);
            // The section numbers "1." and "2)" are stripped from the titles.
            Assert.True(doc.Sections[0].IsPreamble);
            Assert.Equal(new[] { "Scope", "Data" }, doc.Sections.Skip(1).Select(s => s.Title));

            IList<LegalBlock> scope = doc.Sections[1].Blocks;
            // The blank paragraph yields no block, and the h3 stays inside Scope as a sub-heading.
            Assert.Equal(new[] { LegalBlockKind.Paragraph, LegalBlockKind.Bullet, LegalBlockKind.SubHeading }, scope.Select(b => b.Kind));
            Assert.Equal("Read this at a@b.c", scope[0].Text);
            // The paragraph splits into runs of plain, bold, plain and link text; the link run's
            // Href keeps the mailto target, while Text holds only the visible words.
            Assert.True(scope[0].Runs[1].Bold);
            Assert.Equal("mailto:a@b.c", scope[0].Runs[3].Href);

            // Without a recognised heading or block, the parse gives null.
            Assert.Null(LegalHtmlParser.Parse("<div>no blocks</div>"));
        }

        [Fact]
        public async Task PolicyService_ReadsTheDiskCopy_AndKeepsItInMemory()
        {
            // Policy copies live in policy_cache under the test home's data folder, one HTML file
            // per kind.
            string folder = Path.Combine(TestEnvironment.Home, ".local", "share", "LanratraVPN", "policy_cache");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "terms-condition.html"), Html);
            File.WriteAllText(Path.Combine(folder, "privacy-policy.html"), "<div>unreadable</div>");

            LegalDocument terms = await PolicyService.FromDiskAsync(PolicyKind.Terms);
            Assert.Equal("Scope", terms.Sections[1].Title);
            // A parsed disk copy is kept in memory and handed back as the same instance.
            Assert.Same(terms, PolicyService.Cached(PolicyKind.Terms));
            Assert.Equal("2 June 2026", PolicyService.LastUpdatedDate(PolicyKind.Terms));

            // An unparseable file gives null and is not cached, and LastUpdatedDate then falls
            // back to a built-in date.
            Assert.Null(await PolicyService.FromDiskAsync(PolicyKind.Privacy));
            Assert.Null(PolicyService.Cached(PolicyKind.Privacy));
            Assert.Equal("12 September 2026", PolicyService.LastUpdatedDate(PolicyKind.Privacy));
        }

        [Fact]
        public void HelpService_ReadsTheCachedList_AndAnswersWithNumberedSteps()
        {
            string file = Path.Combine(TestEnvironment.Home, ".local", "share", "LanratraVPN", "help_cache", "en.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The second topic has a null title and is skipped; the steps are split on newlines,
            // and blank lines are dropped.
            File.WriteAllText(file, "{\"data\":[{\"title\":\" Slow \",\"body\":\"Try this\",\"steps\":\"one\\n\\n two \"},{\"title\":null}]}");
            try
            {
                HelpTopic topic = Assert.Single(HelpService.Cached());
                Assert.Equal("Slow", topic.Title);
                // The answer is the body followed by each step, trimmed and numbered from 1, each
                // on its own line.
                Assert.Equal("Try this\n1. one\n2. two", topic.Answer);

                File.WriteAllText(file, "{\"data\":[]}");
                // A list with no topics gives null, not an empty list.
                Assert.Null(HelpService.Cached());
            }
            finally { File.Delete(file); }
        }

        /// <summary>
        /// Each probe returns the test's delegate for that protocol and ignores server, timeout and
        /// token, so a test can swap outcomes between runs.
        /// </summary>
        private sealed class FakeProber : IProtocolProber
        {
            public Func<Task<ProbeResult>> Wg, Udp, Tcp;
            public Task<ProbeResult> ProbeWireGuardAsync(ServerEntry s, int timeoutMs, CancellationToken ct) => Wg();
            public Task<ProbeResult> ProbeOpenVpnUdpAsync(ServerEntry s, int timeoutMs, CancellationToken ct) => Udp();
            public Task<ProbeResult> ProbeOpenVpnTcp443Async(ServerEntry s, int timeoutMs, CancellationToken ct) => Tcp();
        }

        /// <summary>
        /// Every success has the same score of 10, so only priority separates them, and the
        /// optional delay controls which probe answers first.
        /// </summary>
        private static Func<Task<ProbeResult>> Ok(VpnProtocol p, int priority, int delayMs = 0) => async () =>
        {
            if (delayMs > 0) await Task.Delay(delayMs);
            return new ProbeResult { Ok = true, Protocol = p, Priority = priority, Score = 10 };
        };

        /// <summary>
        /// A failure completes at once, with the worst priority and score and a reason that the
        /// summary repeats.
        /// </summary>
        private static Func<Task<ProbeResult>> Fail(VpnProtocol p, string reason) => () =>
            Task.FromResult(new ProbeResult { Ok = false, Protocol = p, Reason = reason, Priority = 999, Score = int.MaxValue });

        /// <summary>
        /// A fresh selector for each choice keeps no state between runs.
        /// </summary>
        private static Task<ProbeResult> Choose(FakeProber prober) =>
            new ProtocolSelector(prober).ChooseAutoAsync(new ServerEntry { Host = "vpn.test" });

        [Fact]
        public async Task ProtocolSelector_PrefersWireGuard_ThenUdp_ThenTcp()
        {
            // All three answer at once: every outcome is read, and WireGuard wins.
            var all = new FakeProber { Wg = Ok(VpnProtocol.WireGuard, 0), Udp = Ok(VpnProtocol.OpenVpnUdp, 1), Tcp = Ok(VpnProtocol.OpenVpnTcp443, 2) };
            Assert.Equal(VpnProtocol.WireGuard, (await Choose(all)).Protocol);

            // UDP first: WireGuard answering within the grace period still wins.
            all.Wg = Ok(VpnProtocol.WireGuard, 0, 100);
            Assert.Equal(VpnProtocol.WireGuard, (await Choose(all)).Protocol);

            all.Wg = Fail(VpnProtocol.WireGuard, "silent");
            // With WireGuard failing, UDP's priority 1 beats TCP's 2.
            Assert.Equal(VpnProtocol.OpenVpnUdp, (await Choose(all)).Protocol);

            all.Udp = Fail(VpnProtocol.OpenVpnUdp, "b");
            // With both failing, TCP on 443 is the remaining success.
            ProbeResult tcp = await Choose(all);
            Assert.True(tcp.Ok);
            Assert.Equal(VpnProtocol.OpenVpnTcp443, tcp.Protocol);
        }

        [Fact]
        public async Task ProtocolSelector_ReportsEveryFailedProbe()
        {
            var none = new FakeProber
            {
                Wg = Fail(VpnProtocol.WireGuard, "a"),
                Udp = () => Task.FromException<ProbeResult>(new InvalidOperationException()),
                Tcp = Fail(VpnProtocol.OpenVpnTcp443, "c"),
            };
            // UDP's probe throws instead of returning, so it has no entry in the summary; the
            // failed result takes priority 999 and lists the others in probe order.
            ProbeResult result = await Choose(none);
            Assert.False(result.Ok);
            Assert.Equal(999, result.Priority);
            Assert.Equal("No protocol reachable. Tried: WireGuard: a; OpenVpnTcp443: c", result.Reason);

            // Auto has no single protocol to map to, so it throws, and every concrete protocol
            // survives a round trip through the user choice.
            Assert.Throws<ArgumentException>(() => ProtocolSelector.MapUserChoice(UserProtocolChoice.Auto));
            foreach (VpnProtocol p in Enum.GetValues<VpnProtocol>())
                Assert.Equal(p, ProtocolSelector.MapUserChoice(ProtocolSelector.MapToUserChoice(p)));
        }

        [Fact]
        public void StoredProtocolNames_PickTheTransportTheEngineDials()
        {
            // The names SettingsPage and ProtocolPage store, as VpnEngine reads them back.
            MethodInfo chosen = typeof(VpnEngine).GetMethod("Chosen", BindingFlags.NonPublic | BindingFlags.Static);
            var offered = new List<Protocol>
            {
                new Protocol { Name = "WireGuard", ProtocolSlug = "WIREGUARD" },
                new Protocol { Name = "UDP", ProtocolSlug = "UDP" },
                new Protocol { Name = "TCP", ProtocolSlug = "TCP" },
            };
            string Pick(string stored) => ((Protocol)chosen.Invoke(null, new object[] { offered, stored }))?.ProtocolSlug;

            // Automatic picks no protocol, a bare OpenVPN falls to UDP, and TCP/443 selects the
            // TCP slug.
            Assert.Null(Pick("Automatic"));
            Assert.Equal("WIREGUARD", Pick("WireGuard"));
            Assert.Equal("UDP", Pick("OpenVPN"));
            Assert.Equal("UDP", Pick("OpenVPN UDP"));
            Assert.Equal("TCP", Pick("OpenVPN TCP/443"));
        }
    }
}
