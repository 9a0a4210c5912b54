using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Lanratra.VPN.Services;
using Newtonsoft.Json.Linq;

namespace Lanratra.VPN.Safety
{
    // A leak is traffic sent outside the tunnel: websites and this network see
    // a connection that is not yours, or your browser looks up addresses that
    // should ride the tunnel but come back from your own provider.
    //
    // The test server reports which address it sees and who owns the addresses
    // this PC found; those are compared with the current connection state.
    internal static class LeakTestService
    {
        // cdn-cgi/trace is the official Cloudflare method for "what address does
        // this request leave from". No DNS lookup is involved.
        private const string Ipv6Trace = "https://[2606:4700:4700::1111]/cdn-cgi/trace";
        private const string Ipv6TracePlain = "http://[2606:4700:4700::1111]/cdn-cgi/trace";

        // Looked up without the local cache, so the answer shows which DNS
        // server is in use right now.
        private const string ResolverProbe = "whoami.akamai.net";
        /// <summary>
        /// Record type numbers follow the DNS standard, where type 1 is an A (IPv4 address) record;
        /// QueryA skips every record of any other type.
        /// </summary>
        private const ushort DnsTypeA = 1;
        private const uint DnsQueryBypassCache = 8;
        private const int DnsFreeRecordList = 1;

        /// <summary>
        /// The wide-string entry point is named outright, so with ExactSpelling no other name is
        /// tried and the string is marshalled as UTF-16.
        /// </summary>
        [DllImport("dnsapi.dll", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int DnsQuery(string name, ushort type, uint options, IntPtr extra, out IntPtr results, IntPtr reserved);

        [DllImport("dnsapi.dll", ExactSpelling = true)]
        private static extern void DnsRecordListFree(IntPtr list, int freeType);

        // One client for the whole class; HttpClient is designed to be shared.
        private static readonly HttpClient Http = CreateClient();

        // The address this test server sees when no tunnel is up. Learned from a
        // disconnected run and remembered, so a connected run can tell whether
        // what it sees is this PC's real address or provider.
        private static readonly object RealGate = new object();
        /// <summary>
        /// Both fields are read and written only under RealGate, so a run never pairs one run's
        /// address with another run's provider.
        /// </summary>
        private static string _realIp;
        private static string _realIsp;

        /// <summary>
        /// The 6 second Timeout covers every request through this client, including the two IPv6
        /// traces. Cache-control headers ask proxies not to answer from a stored copy, which could
        /// show an address from before the tunnel changed.
        /// </summary>
        private static HttpClient CreateClient()
        {
            HttpClientHandler handler = new HttpClientHandler
            {
                UseCookies = false,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip
                                       | System.Net.DecompressionMethods.Deflate
            };
            HttpClient client = new HttpClient(handler, true)
            {
                Timeout = TimeSpan.FromSeconds(6)
            };
            client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true
            };
            // Our own test server. No site is spoofed, so no browser user-agent.
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }

        internal static async Task<LeakTestResult> RunAsync(CancellationToken token)
        {
            // The state is read once, so every check in this run is judged against the same
            // connection state even if it changes mid-test.
            bool vpn = Lanratra.VPN.Services.ConnectionStateService.State == Lanratra.VPN.Services.ConnectPhase.On;

            // The four probes run at the same time. The whole test therefore takes about as long
            // as the slowest one, which is bounded at roughly 6 seconds each.
            Task<JObject> whoTask = GetJsonAsync(ApiConfig.ApiBaseUrl + "/tools/whoami", null, token);
            Task<string> resolverTask = ResolverAddressAsync(token);
            Task<string> v6Task = Ipv6AddressAsync(token);
            Task<List<string>> configuredTask = Task.Run(() => ConfiguredDnsServers());

            await Task.WhenAll(whoTask, resolverTask, v6Task, configuredTask).ConfigureAwait(false);
            // A probe that hit its own timeout returns null rather than throwing. Only the
            // caller's token ends the run here.
            token.ThrowIfCancellationRequested();

            // Every task has finished at this point, so Result does not block.
            JObject who = whoTask.Result;
            string resolver = resolverTask.Result;
            string v6 = v6Task.Result;
            List<string> configured = configuredTask.Result;

            // One lookup for both extra addresses, so this is a single round trip.
            List<string> extras = new List<string>();
            if (resolver != null) extras.Add(resolver);
            if (v6 != null) extras.Add(v6);

            JObject dns = null;
            JObject six = null;
            if (extras.Count > 0)
            {
                // Cast to object[] so the JArray gets one string entry per address rather than the
                // list as a single value.
                JObject body = new JObject { ["ips"] = new JArray(extras.Cast<object>().ToArray()) };
                JObject lookup = await GetJsonAsync(ApiConfig.ApiBaseUrl + "/tools/lookup", body, token).ConfigureAwait(false);
                JArray rows = (lookup?["data"] as JArray);
                if (rows != null)
                {
                    // Rows are matched by address, not by position, so the server may return them
                    // in any order or leave one out. A missing row leaves dns or six null.
                    foreach (JObject row in rows.OfType<JObject>())
                    {
                        string ip = Str(row, "ip");
                        if (SameIp(ip, resolver)) dns = row;
                        if (SameIp(ip, v6)) six = row;
                    }
                }
            }

            // A missing whoami answer reaches Build as null; Str then yields null for every field.
            return Build(vpn, who, resolver, dns, v6, six, configured);
        }

        // Names the network behind an address for display.
        internal static string DescribeNetwork(string network, string isp)
        {
            if (network == "lanratra") return "Lanratra";
            if (network == "vpn")
            {
                if (!String.IsNullOrEmpty(isp)) return isp;
                return "a VPN or hosting network";
            }
            if (!String.IsNullOrEmpty(isp)) return isp;
            return "your internet provider";
        }

        /// <summary>
        /// With the tunnel up, a null or "vpn" label also reads "Lanratra". Only "home" is named by
        /// its provider.
        /// </summary>
        private static string Owner(string network, string isp, bool connected)
        {
            if (!connected) return DescribeNetwork(network, isp);
            // With the tunnel up, anything that is not the user's own connection
            // is reported as Lanratra. The user's own connection is named by its
            // provider.
            if (network == "home")
            {
                if (!String.IsNullOrEmpty(isp)) return isp;
                return "your internet provider";
            }
            return "Lanratra";
        }

        /// <summary>
        /// Examples: ("Paris", "Lanratra") gives "Paris · Lanratra". (null, "your internet provider")
        /// gives "Your internet provider". Both empty gives an empty string.
        /// </summary>
        private static string Place(string place, string owner)
        {
            if (!String.IsNullOrEmpty(place)) return place + " · " + owner;
            if (!String.IsNullOrEmpty(owner)) return Char.ToUpperInvariant(owner[0]) + owner.Substring(1);
            return String.Empty;
        }

        // A result per check, in the same order the app says them.
        private static LeakTestResult Build(
            bool vpn,
            JObject who,
            string resolver,
            JObject dns,
            string v6,
            JObject six,
            List<string> configured)
        {
            LeakTestResult result = new LeakTestResult { VpnConnected = vpn };

            bool leaked = false;

            // ------------------------------------------------------------
            // IP address: is the address the outside world sees ours?
            // ------------------------------------------------------------
            LeakTestItem ip = new LeakTestItem("ip", "Your IP address");
            string ipAddress = Str(who, "ip");
            string place = Str(who, "location");
            string isp = Str(who, "isp");
            string network = Str(who, "network");

            // Remember where this PC gets out while no tunnel is up, so a later
            // connected run has a real address to compare against.
            string real;
            string realIsp;
            lock (RealGate)
            {
                // The address is only learned while disconnected and not from a "lanratra" or "vpn"
                // exit, so another VPN's address is never remembered as the real one.
                if (!vpn && !String.IsNullOrEmpty(ipAddress) && network != "lanratra" && network != "vpn")
                {
                    _realIp = ipAddress;
                    _realIsp = String.IsNullOrEmpty(isp) ? null : isp;
                }
                // Until a disconnected run has happened, real is null. SameIp never matches null,
                // so only the "home" label can flag the IP row.
                real = _realIp;
                realIsp = _realIsp;
            }

            if (String.IsNullOrEmpty(ipAddress))
            {
                ip.Detail = "Couldn't reach the test server. Check your connection and try again.";
            }
            else
            {
                ip.Value = ipAddress;
                // The request came back from this machine's own connection:
                // either labelled so, or an address known to be this PC's real one.
                if (vpn && network != "lanratra" && (network == "home" || SameIp(ipAddress, real)))
                {
                    ip.State = LeakTestState.Bad;
                    leaked = true;
                    string provider = (network == "home" && !String.IsNullOrEmpty(isp))
                        ? isp : "your internet provider";
                    ip.Detail = Place(place, provider)
                              + ". That is your real address: reconnect, or turn on the kill switch.";
                }
                else
                {
                    // While disconnected, seeing the real address is expected: it is a Warning and
                    // leaked stays false.
                    ip.State = vpn ? LeakTestState.Good : LeakTestState.Warning;
                    ip.Detail = Place(place, Owner(network, isp, vpn));
                }
            }

            // ------------------------------------------------------------
            // DNS: who answered this PC's lookups.
            // ------------------------------------------------------------
            string dnsIsp = Str(dns, "isp");
            string dnsNetwork = Str(dns, "network");
            LeakTestItem dnsItem = new LeakTestItem("dns", "DNS lookups");
            if (String.IsNullOrEmpty(resolver))
            {
                dnsItem.Detail = "Couldn't identify the DNS server right now.";
                // Without a tunnel there is nothing to pass, so an unknown resolver is only a
                // Warning. With the tunnel up it is Unknown, which makes the result Unsure.
                dnsItem.State = vpn ? LeakTestState.Unknown : LeakTestState.Warning;
            }
            else
            {
                dnsItem.Value = resolver;
                if (dns == null)
                {
                    dnsItem.Detail = "Couldn't tell who runs this DNS server.";
                    dnsItem.State = vpn ? LeakTestState.Unknown : LeakTestState.Warning;
                }
                else if (!vpn)
                {
                    // Nothing to leak around. Say whose answer it was, but don't
                    // call it a leak.
                    dnsItem.State = LeakTestState.Warning;
                    dnsItem.Detail = "Answered by " + Owner(dnsNetwork, dnsIsp, false) + ".";
                }
                else
                {
                    // The DNS answer counts as outside the tunnel if it is labelled "home" or
                    // comes from the same provider remembered for the real address. Without a
                    // remembered provider, only the label counts.
                    bool poor = dnsNetwork == "home" || (!String.IsNullOrEmpty(realIsp) && dnsIsp == realIsp);
                    if (poor)
                    {
                        dnsItem.State = LeakTestState.Bad;
                        leaked = true;
                        string provider = String.IsNullOrEmpty(dnsIsp) ? "your internet provider" : dnsIsp;
                        dnsItem.Detail = "Answered by " + provider + ", outside the VPN. Your provider can see the sites you look up. Reconnect, or turn on the kill switch.";
                    }
                    else
                    {
                        dnsItem.State = LeakTestState.Good;
                        dnsItem.Detail = "Answered by Lanratra.";
                    }
                }
            }

            if (configured != null && configured.Count > 0)
            {
                dnsItem.Detail = dnsItem.Detail
                    + (dnsItem.Detail.EndsWith(".", StringComparison.Ordinal) ? String.Empty : ".")
                    + "\nDNS servers set on this PC: " + String.Join(", ", configured.Take(3)) + ".";
            }

            // ------------------------------------------------------------
            // IPv6: Lanratra tunnels IPv4 only. A browser that finds an IPv6
            // route sends its traffic around the tunnel entirely.
            // ------------------------------------------------------------
            LeakTestItem v6Item = new LeakTestItem("ipv6", "IPv6");
            // Neither trace finding an IPv6 address counts as a pass whether or not the tunnel is
            // up.
            if (String.IsNullOrEmpty(v6))
            {
                v6Item.Value = "None";
                v6Item.State = LeakTestState.Good;
                v6Item.Detail = "No IPv6 address reaches the internet, so nothing can slip out that way.";
            }
            else
            {
                v6Item.Value = v6;
                string owner = Str(six, "network");
                // The order matters: when six is null, owner is null too, so "home" cannot match
                // and the row falls through to Unknown instead of Good.
                if (!vpn)
                {
                    v6Item.State = LeakTestState.Warning;
                    v6Item.Detail = "Visible as " + Owner(owner, Str(six, "isp"), false) + ".";
                }
                else if (owner == "home")
                {
                    v6Item.State = LeakTestState.Bad;
                    leaked = true;
                    v6Item.Detail = "Your own IPv6 address gets past the VPN. Turn on the kill switch, then reconnect.";
                }
                else if (six == null)
                {
                    // Reachable, but the lookup that names whose it is did not
                    // answer. Don't call that a pass.
                    v6Item.State = LeakTestState.Unknown;
                    v6Item.Detail = "Couldn't tell whose address this is.";
                }
                else
                {
                    v6Item.State = LeakTestState.Good;
                    v6Item.Detail = "Visible as Lanratra.";
                }
            }

            // ------------------------------------------------------------
            // WebRTC is a browser video-call feature that bypasses the DNS and
            // routing we control. There is no local test for it.
            // ------------------------------------------------------------
            LeakTestItem web = new LeakTestItem("webrtc", "Video calls in the browser (WebRTC)");
            if (vpn)
            {
                web.Value = "Through Lanratra";
                web.State = LeakTestState.Good;
                web.Detail = "Not tested directly. Browser calls go through Lanratra like everything else.";
            }
            else
            {
                web.Value = "Exposed";
                web.State = LeakTestState.Warning;
                web.Detail = "Video-call sites can see your real address while the VPN is off.";
            }

            result.Items = new List<LeakTestItem> { ip, dnsItem, v6Item, web };

            // ------------------------------------------------------------
            // Conclusion
            //
            // A row that could not be checked is reported as unsure, not as
            // "no leaks found".
            // ------------------------------------------------------------
            result.LeakFound = leaked;

            // ip.State is still its default Unknown only when the test server gave no address.
            bool incomplete = ip.State == LeakTestState.Unknown || dnsItem.State == LeakTestState.Unknown;
            // Unsure applies only with the tunnel up and no leak. A leak outranks an incomplete
            // check.
            result.Unsure = vpn && !leaked && (incomplete || v6Item.State == LeakTestState.Unknown);

            // The run counts as failed only when both the server address and the resolver are
            // missing. Failed then replaces Unsure.
            if (String.IsNullOrEmpty(ipAddress) && String.IsNullOrEmpty(resolver))
            {
                result.Failed = true;
                result.Unsure = false;
                result.Headline = "Couldn't run the test";
                result.Summary = "The test server didn't answer. Check that you're online and try again.";
            }
            else if (leaked)
            {
                result.Headline = "Leak found";
                result.Summary = "Something gets around the VPN. The rows below show what, with a fix for each.";
            }
            else if (result.Unsure)
            {
                result.Headline = "No leaks found so far";
                result.Summary = (ip.State == LeakTestState.Unknown
                                     ? "We couldn't confirm which address websites see"
                                       + (dnsItem.State == LeakTestState.Unknown ? " or where your lookups go." : ".")
                                     : "Websites see a Lanratra address. We couldn't confirm "
                                       + (incomplete ? "where your lookups go." : "who sees your IPv6 address."))
                               + " Test again in a moment.";
            }
            else if (vpn)
            {
                result.Headline = "No leaks found";
                result.Summary = "Websites see a Lanratra address, and your lookups stay inside the VPN.";
            }
            else
            {
                result.Headline = "You're visible";
                result.Summary = "The VPN is off, so websites and this network see your real address "
                               + "and the sites you look up.";
            }

            return result;
        }

        // ------------------------------------------------------------
        // HTTP
        // ------------------------------------------------------------

        private static async Task<JObject> GetJsonAsync(string url, JObject body, CancellationToken token)
        {
            try
            {
                // The server is asked to close the connection after answering.
                using (HttpRequestMessage request = new HttpRequestMessage(
                    body == null ? HttpMethod.Get : HttpMethod.Post, url))
                {
                    // Each request closes its connection, so the next probe opens a new one over
                    // whatever route is current.
                    request.Headers.ConnectionClose = true;
                    if (body != null)
                    {
                        request.Content = new StringContent(
                            body.ToString(Newtonsoft.Json.Formatting.None),
                            System.Text.Encoding.UTF8,
                            "application/json");
                    }

                    using (HttpResponseMessage response = await Http.SendAsync(request, token).ConfigureAwait(false))
                    {
                        // A non-success status, a body that is not a JSON object, or any exception
                        // all give null. Callers treat null as "couldn't check", never as a pass.
                        if (!response.IsSuccessStatusCode)
                        {
                            // Record which request failed and the status code.
                            VpnLog.Write(
                                "Leak test: " + request.RequestUri.AbsolutePath + " answered " + ((int)response.StatusCode).ToString(),
                                "Warning");
                            return null;
                        }
                        return JToken.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)) as JObject;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the caller's cancellation propagates. A client timeout also surfaces as a
                // cancellation exception, but it is logged here and gives null.
                token.ThrowIfCancellationRequested();
                // A leak test that quietly skips a check reports nothing. Say
                // which request failed so the log is not silent.
                VpnLog.Write("Leak test request failed: " + ex.Message, "Warning");
                return null;
            }
        }

        private static async Task<string> ResolverAddressAsync(CancellationToken token)
        {
            Task<string> lookup = Task.Run(() => ResolveBypassingCache(ResolverProbe));
            // If the delay wins, the lookup is left running and its answer is dropped. If the
            // token fires, the delay ends early and the next line throws.
            Task finished = await Task.WhenAny(lookup, Task.Delay(TimeSpan.FromSeconds(6), token)).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            return ReferenceEquals(finished, lookup) ? lookup.Result : null;
        }

        /// <summary>
        /// The cache-bypassing query is tried first. Its null answer or exception falls back to the
        /// system resolver, whose answer may come from the local cache.
        /// </summary>
        private static string ResolveBypassingCache(string name)
        {
            try
            {
                string ip = QueryA(name);
                if (ip != null) return ip;
            }
            catch (Exception ex)
            {
                VpnLog.Write("Leak test: uncached DNS lookup failed, using the system resolver: " + ex.Message, "Warning");
            }

            try
            {
                // Only an IPv4 answer is kept, matching the A lookup above.
                IPAddress address = Dns.GetHostAddresses(name).FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                return address == null ? null : address.ToString();
            }
            catch (Exception ex)
            {
                VpnLog.Write("Leak test: DNS lookup failed: " + ex.Message, "Warning");
                return null;
            }
        }

        // Asks the DNS client with its cache bypassed, so the answer comes from
        // the DNS server in use now rather than from an earlier lookup.
        internal static string QueryA(string name)
        {
            IntPtr results;
            int status = DnsQuery(name, DnsTypeA, DnsQueryBypassCache, IntPtr.Zero, out results, IntPtr.Zero);
            // With no record list there is nothing to free, so this returns before the try.
            if (results == IntPtr.Zero) return null;
            try
            {
                // A non-zero status still frees any list the call returned, through the finally
                // below.
                if (status != 0) return null;

                // A DNS record starts with two pointers (next, owner name), then
                // the type, data length, flags, TTL and a reserved field; the
                // record data follows.
                int typeOffset = IntPtr.Size * 2;
                // Type (2 bytes), data length (2), flags (4), TTL (4) and reserved (4) add up to
                // 16. On 64-bit this gives type at 16 and data at 32; on 32-bit it gives 8 and 24.
                int data = typeOffset + 16;

                // The first pointer of each record is its next link, so this walks the list until
                // it reaches a null link.
                for (IntPtr node = results; node != IntPtr.Zero; node = Marshal.ReadIntPtr(node))
                {
                    if ((ushort)Marshal.ReadInt16(node, typeOffset) != DnsTypeA)
                        continue;

                    byte[] bytes = new byte[4];
                    Marshal.Copy(IntPtr.Add(node, data), bytes, 0, 4);
                    return new IPAddress(bytes).ToString();
                }
                return null;
            }
            finally
            {
                DnsRecordListFree(results, DnsFreeRecordList);
            }
        }

        private static async Task<string> Ipv6AddressAsync(CancellationToken token)
        {
            // HTTPS and plain HTTP are tried together. The HTTPS answer is preferred, and the
            // plain one is used only when HTTPS gives nothing.
            Task<string> secure = TraceAsync(Ipv6Trace, token);
            Task<string> plain = TraceAsync(Ipv6TracePlain, token);
            await Task.WhenAll(secure, plain).ConfigureAwait(false);
            return secure.Result ?? plain.Result;
        }

        private static async Task<string> TraceAsync(string url, CancellationToken token)
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.ConnectionClose = true;
                    using (HttpResponseMessage response = await Http.SendAsync(request, token).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode) return null;
                        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        foreach (string raw in text.Split('\n'))
                        {
                            string line = raw.Trim();
                            if (!line.StartsWith("ip=", StringComparison.Ordinal)) continue;
                            if (line.IndexOf(':') < 0) continue; // an IPv4 address, not what this test is for
                            IPAddress parsed;
                            // Drops the "ip=" prefix, leaving the bare address.
                            string value = line.Substring(3);
                            if (IPAddress.TryParse(value, out parsed) && parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                                return value;
                        }
                        return null;
                    }
                }
            }
            catch (Exception)
            {
                // Failures mean "no IPv6 route" and give null, unless the caller cancelled.
                token.ThrowIfCancellationRequested();
                return null;
            }
        }

        // ------------------------------------------------------------
        // Local (no network)
        // ------------------------------------------------------------

        // The DNS servers Windows is configured to use. Not proof of leakage -
        // an address pushed out by the VPN server or a router shows up too -
        // but useful when "who answered" is about to be misread.
        private static List<string> ConfiguredDnsServers()
        {
            List<string> servers = new List<string>();
            try
            {
                foreach (System.Net.NetworkInformation.NetworkInterface nic in
                         System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are down, and loopback, are skipped because they carry no
                    // lookups.
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;

                    foreach (IPAddress dns in nic.GetIPProperties().DnsAddresses)
                    {
                        // Site-local and link-local IPv6 resolvers are dropped. The remaining
                        // addresses are kept in first-seen order without duplicates.
                        if (dns.IsIPv6SiteLocal || dns.IsIPv6LinkLocal) continue;
                        string text = dns.ToString();
                        if (!servers.Contains(text)) servers.Add(text);
                    }
                }
            }
            catch (Exception ex)
            {
                // On error, whatever was gathered before it is still returned.
                VpnLog.Write("Leak test: couldn't read this PC's DNS servers: " + ex.Message, "Warning");
            }
            return servers;
        }

        // ------------------------------------------------------------
        // Small helpers
        // ------------------------------------------------------------

        private static bool SameIp(string a, string b)
        {
            if (String.IsNullOrEmpty(a) || String.IsNullOrEmpty(b)) return false;
            // Matching text is a shortcut. Otherwise the parsed values are compared, so
            // "2001:db8::1" equals "2001:db8:0:0:0:0:0:1". Null or empty never matches.
            if (a == b) return true;
            IPAddress l, r;
            return IPAddress.TryParse(a, out l) && IPAddress.TryParse(b, out r) && l.Equals(r);
        }

        private static string Str(JObject o, string key)
        {
            // A missing object or key, or a non-string value such as a number, gives null.
            JValue value = o?[key] as JValue;
            return value != null && value.Type == JTokenType.String ? (string)value.Value : null;
        }
    }
}
