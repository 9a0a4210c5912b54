#nullable disable
 
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Lanratra.VPN.Services;
using Newtonsoft.Json;

namespace Lanratra.VPN.Safety
{
    /// <summary>
    /// Measures the network the user is sitting on: how fast it downloads, how fast
    /// it uploads, and how long a round trip takes. Cloudflare's public speed endpoints
    /// are used for the transfer numbers.
    /// Each result records which kind of network was tested (Wi-Fi / Ethernet / Mobile data)
    /// and whether the test went through the Lanratra VPN tunnel.
    /// Results are kept in a small bounded history.
    /// </summary>
    internal static class SpeedTestService
    {
        static readonly HttpClient Http = CreateClient();
        static readonly object HistoryGate = new object();
        static readonly string HistoryPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LanratraVPN",
            "speedtests.json");

        // Adapters whose names look like virtual/tunnel plumbing. On a PC that
        // runs Hyper-V or VMware, the virtual switch's adapter - often "vEthernet" - can
        // be the Up interface with a gateway on it, labelled Ethernet; without this
        // filter the history would print "Ethernet" next to a speed measured
        // through a virtual switch.
        static readonly string[] VirtualHints = {
            "virtual", "vpn", "tap-", "tap ", "wintun", "wireguard", "tunnel", "hyper-v",
            "vmware", "virtualbox", "loopback", "lanratra", "pseudo", "teredo", "isatap",
            "bluetooth", "wan miniport"
        };

        // Two runs in parallel would share the same network path and corrupt
        // each other's speed and ping. A second run simply waits its turn (and Cancel
        // still works through the token).
        static readonly SemaphoreSlim RunGate = new SemaphoreSlim(1, 1);

        const string SpeedHost = "speed.cloudflare.com";
        const string DownUrl = "https://speed.cloudflare.com/__down?bytes=";
        const string UpUrl = "https://speed.cloudflare.com/__up";
        const int MaxHistory = 20;
        internal const string MobileData = "Mobile data";
        internal const string UnknownNetwork = "this network";

        internal static bool Running
        {
            // CurrentCount is 0 while a run holds the gate. Runs queued in WaitAsync do not change
            // it, so this reports only that one run is in progress.
            get { return RunGate.CurrentCount == 0; }
        }

        /// <summary>Estimated length of a phase, used by the page to animate between samples.</summary>
        internal static double PhaseLength(SpeedTestPhase phase, bool frugal)
        {
            // The Download and Upload values are also the hard time budgets, in seconds, passed to
            // DownloadAsync and UploadAsync. Changing them changes the test as well as the
            // animation.
            switch (phase)
            {
                case SpeedTestPhase.Ping: return 2;
                case SpeedTestPhase.Download: return frugal ? 5 : 8;
                case SpeedTestPhase.Upload: return frugal ? 4 : 6;
                default: return 0;
            }
        }

        static HttpClient CreateClient()
        {
            // One shared client with no cookies and no decompression; responses are
            // never taken from a cache.
            HttpClientHandler handler = new HttpClientHandler();
            handler.UseCookies = false;
            handler.AutomaticDecompression = System.Net.DecompressionMethods.None;
            // The client owns the handler and disposes it. The 30 s timeout is longer than any
            // phase budget, so the budget normally ends a transfer first.
            return new HttpClient(handler, true)
            {
                Timeout = TimeSpan.FromSeconds(30),
                DefaultRequestHeaders = { CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true } }
            };
        }

        /// <summary>
        /// Runs the three phases in order and returns the result. Never throws for a
        /// network failure - a phase that can't be measured is reported as 0 and the
        /// rest still runs - but it does honour cancellation.
        /// </summary>
        internal static async Task<SpeedTestResult> RunAsync(string network, bool frugal,
            IProgress<SpeedTestProgress> progress, CancellationToken token)
        {
            // The wait sits outside the try. A cancelled wait throws before the gate is taken, so
            // the finally block never releases a slot this call did not acquire.
            await RunGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // The tunnel state is read once at the start. A connect or disconnect during the
                // run is not reflected in ViaLanratra or Location.
                bool on = ConnectionStateService.State == ConnectPhase.On;
                SpeedTestResult result = new SpeedTestResult
                {
                    DateUtc = DateTime.UtcNow,
                    Network = network ?? string.Empty,
                    ViaLanratra = on,
                    Location = on ? ConnectionStateService.ServerName : null
                };

                Report(progress, SpeedTestPhase.Ping, 0);
                List<double> samples = await PingSamplesAsync(6, progress, token).ConfigureAwait(false);
                if (samples.Count > 0)
                {
                    List<double> ordered = samples.OrderBy(x => x).ToList();
                    // This is the median. With an even count it takes the upper middle: samples
                    // 10, 12, 13, 15, 20, 40 give index 3, which is 15 ms.
                    result.PingMs = ordered[ordered.Count / 2];
                    double jitter = 0;
                    // Jitter uses arrival order, not sorted order. It is the mean absolute
                    // difference of neighbours: 10, 14, 12 give (4 + 2) / 2 = 3 ms.
                    for (int i = 1; i < samples.Count; i++)
                        jitter += Math.Abs(samples[i] - samples[i - 1]);
                    result.JitterMs = samples.Count > 1 ? jitter / (samples.Count - 1) : 0;
                }

                Report(progress, SpeedTestPhase.Download, 0);
                // Sizes are decimal megabytes: 10 MB frugal, 50 MB full. Whichever ends first, the
                // size or the time budget, stops the phase.
                result.DownloadMbps = await DownloadAsync(frugal ? 10 * 1000L * 1000L : 50 * 1000L * 1000L,
                    PhaseLength(SpeedTestPhase.Download, frugal), progress, token).ConfigureAwait(false);

                Report(progress, SpeedTestPhase.Upload, 0);
                result.UploadMbps = await UploadAsync(frugal ? 4 * 1000L * 1000L : 25 * 1000L * 1000L,
                    PhaseLength(SpeedTestPhase.Upload, frugal), progress, token).ConfigureAwait(false);

                // A run with no transfer numbers at all is not worth a history row.
                if (result.DownloadMbps > 0 || result.UploadMbps > 0)
                    Save(result);

                Report(progress, SpeedTestPhase.Done, 0);
                return result;
            }
            finally
            {
                RunGate.Release();
            }
        }

        static void Report(IProgress<SpeedTestProgress> progress, SpeedTestPhase phase, double value)
        {
            if (progress == null)
                return;
            progress.Report(new SpeedTestProgress(phase, value));
        }

        /// <summary>
        /// Round-trip time via TCP connect to the test server's port 443. A connection
        /// refusal is still a real round trip and is counted; a timeout or any other
        /// failure is not, so no number is invented.
        /// </summary>
        static async Task<List<double>> PingSamplesAsync(int count, IProgress<SpeedTestProgress> progress, CancellationToken token)
        {
            List<double> samples = new List<double>();
            System.Net.IPAddress address = null;
            try
            {
                System.Net.IPAddress[] resolved = await System.Net.Dns.GetHostAddressesAsync(SpeedHost).ConfigureAwait(false);
                // IPv4 is preferred, with a fallback to the first address of any family. An empty
                // result leaves the address null, which means no ping samples.
                address = resolved.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? resolved.FirstOrDefault();
            }
            catch (Exception ex)
            {
                // A lookup failure after cancellation is rethrown as cancellation instead of being
                // logged as a warning.
                token.ThrowIfCancellationRequested();
                VpnLog.Write("Speed test: couldn't look up the test server: " + ex.Message, "Warning");
            }
            token.ThrowIfCancellationRequested();
            if (address == null)
                return samples;

            for (int i = 0; i < count; i++)
            {
                // Failed attempts are skipped, not retried. Fewer than six samples, or none, is
                // possible.
                double ms = await HandshakeAsync(address, token).ConfigureAwait(false);
                if (ms > 0)
                {
                    samples.Add(ms);
                    Report(progress, SpeedTestPhase.Ping, ms);
                }
            }
            return samples;
        }

        /// <summary>Milliseconds for one TCP connect, at least 1, or 0 on a timeout or failure.</summary>
        static async Task<double> HandshakeAsync(System.Net.IPAddress address, CancellationToken token)
        {
            // Disposing the client on the timeout path tears down the connect that is still
            // pending.
            using (TcpClient client = new TcpClient(address.AddressFamily))
            {
                Stopwatch watch = Stopwatch.StartNew();
                Task connect = client.ConnectAsync(address, 443);
                // Cancelling the token completes the delay as cancelled. WhenAny does not throw
                // for that, so the cancellation check below is what surfaces it.
                Task done = await Task.WhenAny(connect, Task.Delay(2500, token)).ConfigureAwait(false);
                if (!ReferenceEquals(done, connect))
                {
                    // Observe the attempt that will fail in the background so it
                    // doesn't surface as an unobserved exception.
                    Observe(connect);
                    token.ThrowIfCancellationRequested();
                    return 0;
                }
                try { await connect.ConfigureAwait(false); }
                catch (SocketException ex)
                {
                    // A refused connection is still a full round trip, so the sample
                    // counts. Any other socket failure gives no sample.
                    if (ex.SocketErrorCode != SocketError.ConnectionRefused)
                        return 0;
                }
                catch (Exception) { return 0; }
                watch.Stop();
                // A sub-millisecond connect would round to 0, which the caller treats as failure.
                // Clamping to 1 keeps it as a sample.
                return Math.Max(1, Math.Round(watch.Elapsed.TotalMilliseconds));
            }
        }

        static void Observe(Task task)
        {
            // The flags make the continuation run only for a faulted task. Reading Exception marks
            // the fault as observed.
            task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.ExecuteSynchronously
                | TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled);
        }

        /// <summary>
        /// Pulls a known number of bytes and reports the running rate as it arrives. The
        /// fixed time budget keeps a fast line from running for minutes and a slow one
        /// from never finishing. When the budget runs out the stream is disposed so a
        /// read parked on the socket ends; that stop is not logged as a failure.
        /// </summary>
        static async Task<double> DownloadAsync(long bytes, double limitSeconds,
            IProgress<SpeedTestProgress> progress, CancellationToken token)
        {
            Meter meter = new Meter();
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The linked source fires on the time budget or on the caller's token. Both stop
                // the transfer the same way.
                cts.CancelAfter(TimeSpan.FromSeconds(limitSeconds));
                try
                {
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, DownUrl + bytes))
                    {
                        // This asks the server to close after the response, so the next test does
                        // not reuse this connection.
                        request.Headers.ConnectionClose = true;
                        // Reading only the headers first leaves the body to be streamed and
                        // metered as it arrives, instead of being buffered whole.
                        using (HttpResponseMessage response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                        {
                            response.EnsureSuccessStatusCode();
                            using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (cts.Token.Register(() => CloseQuietly(stream)))
                            {
                                byte[] buffer = new byte[80 * 1024];
                                while (true)
                                {
                                    cts.Token.ThrowIfCancellationRequested();
                                    int count = await stream.ReadAsync(buffer, 0, buffer.Length, cts.Token).ConfigureAwait(false);
                                    if (count <= 0)
                                        break;
                                    if (meter.Add(count))
                                        Report(progress, SpeedTestPhase.Download, meter.Mbps());
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Bytes read before a stop or failure stay in the meter. The phase still
                    // returns the rate of the partial transfer.
                    if (!cts.IsCancellationRequested)
                        VpnLog.Write("Speed test download stopped: " + ex.Message, "Warning");
                }
            }
            // Only the caller's token throws here. Expiry of the time budget alone falls through
            // and returns the measured rate.
            token.ThrowIfCancellationRequested();
            return meter.Mbps();
        }

        /// <summary>
        /// Streams a fixed payload through a content stream. Progress is counted from
        /// what is actually written, so the number is a genuine running rate.
        /// </summary>
        static async Task<double> UploadAsync(long bytes, double limitSeconds,
            IProgress<SpeedTestProgress> progress, CancellationToken token)
        {
            Meter meter = new Meter();
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                cts.CancelAfter(TimeSpan.FromSeconds(limitSeconds));
                try
                {
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, UpUrl))
                    {
                        request.Headers.ConnectionClose = true;
                        request.Content = new UploadContent(bytes, meter, progress, cts.Token);
                        // The response body is never read. The rate comes only from bytes written
                        // while the request is sent.
                        using (HttpResponseMessage response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reaching the time limit or being cancelled is not a failure.
                    if (!cts.IsCancellationRequested)
                        VpnLog.Write("Speed test upload stopped: " + ex.Message, "Warning");
                }
            }
            token.ThrowIfCancellationRequested();
            return meter.Mbps();
        }

        // Disposing the stream is what ends a read parked on the socket when the
        // token fires; the stream may already be closed, so failures are swallowed.
        static void CloseQuietly(IDisposable disposable)
        {
            try { disposable.Dispose(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Names the network in use: an interface must be Up, carry a real default
        /// gateway and not be virtual. Ethernet wins over Wi-Fi, Wi-Fi over mobile data.
        /// </summary>
        internal static string DetectNetwork()
        {
            try
            {
                bool wifi = false, wired = false, mobile = false;
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || IsVirtual(nic))
                        continue;
                    bool hasGateway = nic.GetIPProperties().GatewayAddresses.Any(g =>
                        g.Address != null && !g.Address.Equals(System.Net.IPAddress.Any) && !g.Address.Equals(System.Net.IPAddress.IPv6Any));
                    if (!hasGateway)
                        continue;
                    switch (nic.NetworkInterfaceType)
                    {
                        case NetworkInterfaceType.Wireless80211: wifi = true; break;
                        case NetworkInterfaceType.Ethernet:
                        case NetworkInterfaceType.Ethernet3Megabit:
                        case NetworkInterfaceType.FastEthernetT:
                        case NetworkInterfaceType.FastEthernetFx:
                        case NetworkInterfaceType.GigabitEthernet: wired = true; break;
                        case NetworkInterfaceType.Wwanpp:
                        case NetworkInterfaceType.Wwanpp2: mobile = true; break;
                    }
                }
                if (wired)
                    return "Ethernet";
                if (wifi)
                    return "Wi-Fi";
                if (mobile)
                    return MobileData;
                return UnknownNetwork;
            }
            catch (Exception ex)
            {
                VpnLog.Write("Speed test: couldn't tell the network type: " + ex.Message, "Warning");
                return UnknownNetwork;
            }
        }

        static bool IsVirtual(NetworkInterface nic)
        {
            NetworkInterfaceType type = nic.NetworkInterfaceType;
            // These interface types count as virtual whatever their names say.
            if (type == NetworkInterfaceType.Loopback || type == NetworkInterfaceType.Ppp || type == NetworkInterfaceType.Tunnel)
                return true;
            // Description and name are lowercased together, so the lowercase hints match
            // regardless of case.
            string text = ((nic.Description ?? string.Empty) + " " + (nic.Name ?? string.Empty)).ToLowerInvariant();
            foreach (string hint in VirtualHints)
                if (text.IndexOf(hint, StringComparison.Ordinal) >= 0)
                    return true;
            return false;
        }

        /// <summary>Saved results, newest first. Missing or unreadable file is an empty list.</summary>
        internal static List<SpeedTestResult> History()
        {
            // Save calls History while already holding this lock. Monitor locks are reentrant, so
            // the nested lock does not deadlock.
            lock (HistoryGate)
            {
                try
                {
                    if (!File.Exists(HistoryPath))
                        return new List<SpeedTestResult>();
                    JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings());
                    using (StringReader reader = new StringReader(File.ReadAllText(HistoryPath)))
                    using (JsonTextReader json = new JsonTextReader(reader))
                    {
                        List<SpeedTestResult> list = serializer.Deserialize<List<SpeedTestResult>>(json);
                        // Null entries in the file are dropped, so callers never see a null row.
                        return list != null ? list.Where(x => x != null).ToList() : new List<SpeedTestResult>();
                    }
                }
                catch (Exception ex)
                {
                    VpnLog.Write("Speed test history unreadable: " + ex.Message, "Warning");
                    return new List<SpeedTestResult>();
                }
            }
        }

        static void Save(SpeedTestResult result)
        {
            lock (HistoryGate)
            {
                try
                {
                    List<SpeedTestResult> history = History();
                    // Newest goes first, and rows beyond 20 are cut from the old end.
                    history.Insert(0, result);
                    if (history.Count > MaxHistory)
                        history.RemoveRange(MaxHistory, history.Count - MaxHistory);
                    JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings());
                    // The folder may not exist before the first save.
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(HistoryPath));
                    using (StringWriter writer = new StringWriter())
                    {
                        serializer.Serialize(writer, history);
                        // The whole file is rewritten on each save.
                        File.WriteAllText(HistoryPath, writer.ToString());
                    }
                }
                catch (Exception ex)
                {
                    VpnLog.Write("Speed test history not saved: " + ex.Message, "Warning");
                }
            }
        }

        /// <summary>
        /// Rolling throughput counter: bytes over the time this phase has been running,
        /// measured from its first byte.
        /// </summary>
        sealed class Meter
        {
            readonly object _gate = new object();
            /// <summary>
            /// The clock starts when the meter is created. The rate is measured from _first, so
            /// connection setup before the first byte is excluded.
            /// </summary>
            readonly Stopwatch _clock = Stopwatch.StartNew();
            long _bytes;
            /// <summary>
            /// -1 marks "no bytes yet".
            /// </summary>
            double _first = -1;
            double _lastReport;

            public bool Add(long count)
            {
                // Upload writes call Add from the request's send path while Mbps may be read
                // elsewhere, so both go through the same lock.
                lock (_gate)
                {
                    double now = _clock.Elapsed.TotalSeconds;
                    if (_first < 0)
                        _first = now;
                    _bytes += count;
                    // Don't fire the progress callback for every chunk.
                    if (now - _lastReport < 0.25)
                        return false;
                    _lastReport = now;
                    return true;
                }
            }

            public double Mbps()
            {
                lock (_gate)
                {
                    double first = _first < 0 ? 0 : _first;
                    double elapsed = _clock.Elapsed.TotalSeconds - first;
                    // Rates from 100,000 bytes or less, or from 0.2 s or less, are reported as 0,
                    // which RunAsync treats as "not measured". For example, 10,000,000 bytes over
                    // 4 s gives 80,000,000 bits / 4 / 1,000,000 = 20 Mbps.
                    return _bytes <= 100000 || elapsed <= 0.2 ? 0 : _bytes * 8d / elapsed / 1000000d;
                }
            }
        }

        /// <summary>Streams a random-filled payload, pacing progress from what was written.</summary>
        sealed class UploadContent : HttpContent
        {
            readonly long _length;
            readonly Meter _meter;
            readonly IProgress<SpeedTestProgress> _progress;
            readonly CancellationToken _token;
            readonly byte[] _chunk = new byte[64 * 1024];

            public UploadContent(long length, Meter meter, IProgress<SpeedTestProgress> progress, CancellationToken token)
            {
                _length = length;
                _meter = meter;
                _progress = progress;
                _token = token;
                // The same random 64 KB block is sent repeatedly. Random bytes do not compress, so
                // the bytes counted match the bytes sent.
                new Random().NextBytes(_chunk);
                Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            }

            protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext context)
            {
                long left = _length;
                while (left > 0)
                {
                    _token.ThrowIfCancellationRequested();
                    // The last write is partial. 4,000,000 bytes is 61 full 65,536-byte chunks
                    // (3,997,696) plus 2,304 bytes.
                    int count = (int)Math.Min(_chunk.Length, left);
                    await stream.WriteAsync(_chunk, 0, count, _token).ConfigureAwait(false);
                    left -= count;
                    if (_meter.Add(count))
                        Report(_progress, SpeedTestPhase.Upload, _meter.Mbps());
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                // Returning a known length lets the request carry a Content-Length header instead
                // of chunked encoding.
                length = _length;
                return true;
            }
        }
    }
}
