/*
 * Runs a network speed test through SpeedTestService and shows it live on a WPF page. Run detects
 * the network type and starts the service with a Progress callback. A 33 ms DispatcherTimer eases
 * a progress bar, a big number and a sparkline toward the latest reported values. Progress reports
 * move the page through Ping, Download and Upload via EnterPhase, which writes each finished
 * phase's value into its readout. Finished shows the result or a failure message, and ShowHistory
 * lists past runs and compares the newest pair taken with and without Lanratra.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Lanratra.VPN.Services;

namespace Lanratra.VPN.Safety
{
    public partial class SpeedTestPage : Page
    {
        /// <summary>
        /// Placeholder shown wherever a value is missing; Format returns it for any value at or
        /// below zero.
        /// </summary>
        const string Dash = "—";

        /// <summary>
        /// Time since the current phase began; EnterPhase restarts it, and Ticker_Tick uses it to
        /// place the bar and the X of each sparkline sample.
        /// </summary>
        readonly Stopwatch _phaseClock = new Stopwatch();
        /// <summary>
        /// Created once per page; Run starts it, and it is stopped when the run ends or the page
        /// unloads.
        /// </summary>
        readonly DispatcherTimer _ticker;
        /// <summary>
        /// Live sparkline points: X is seconds into the current phase, capped at _span, and Y is
        /// the eased value at that tick. Cleared whenever a new phase begins.
        /// </summary>
        readonly List<Point> _samples = new List<Point>();
        /// <summary>
        /// Copy of the download trace taken when that phase ends, so Finished can redraw it after
        /// the upload trace has replaced _samples; null at the start of each run.
        /// </summary>
        List<Point> _downloadSamples;
        /// <summary>
        /// Supplies the token each run captures; cancelled on unload and replaced on the next load.
        /// </summary>
        CancellationTokenSource _cts;
        /// <summary>
        /// Last successful result, which ShowContext describes; null before any result, from the
        /// start of each run, and after a run with no result.
        /// </summary>
        SpeedTestResult _lastResult;

        /// <summary>
        /// Phase on display; null while idle or waiting for an earlier test, and Ticker_Tick does
        /// nothing while it is null.
        /// </summary>
        SpeedTestPhase? _phase;
        /// <summary>
        /// Passed to the service and shown in the text. The fallback "this network" is treated as
        /// not comparable in history.
        /// </summary>
        string _network = "this network";
        /// <summary>
        /// True only when detection gives "Mobile data"; selects the shorter test, its phase
        /// lengths and its context text.
        /// </summary>
        bool _frugal;
        bool _running;
        /// <summary>
        /// Set when the service was already busy as Run began; the first progress report clears it
        /// and restores the normal context text.
        /// </summary>
        bool _waiting;
        /// <summary>
        /// Stops the static service events from being subscribed twice when the page loads more
        /// than once.
        /// </summary>
        bool _subscribed;
        /// <summary>
        /// Last seen on/off state, so StateChanged reacts only to a real change.
        /// </summary>
        bool _lastOn;
        /// <summary>
        /// Incremented by each Run; the progress callback compares its captured number against this
        /// and drops reports from an older run.
        /// </summary>
        int _runId;
        /// <summary>
        /// _shownProgress and _shownValue are eased toward their targets on each tick. _targetValue
        /// is the latest positive value reported for the phase, and _span is the phase length in
        /// seconds that scales sparkline X.
        /// </summary>
        double _shownProgress, _targetValue, _shownValue, _span = 1.0;

        public SpeedTestPage()
        {
            InitializeComponent();
            // Ticks are queued at Render priority every 33 ms, roughly 30 a second.
            _ticker = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(33)
            };
            _ticker.Tick += Ticker_Tick;
        }

        /// <summary>
        /// Falls back to a token that is never cancelled when no source exists yet.
        /// </summary>
        CancellationToken Token => _cts != null ? _cts.Token : CancellationToken.None;

        void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // A source cancelled by an earlier unload is replaced, so returning to the page can
            // run tests again; a live source is kept.
            if (_cts == null || _cts.IsCancellationRequested)
                _cts = new CancellationTokenSource();

            BackButton.Content = SafetyNav.BackLabel(this);

            if (!_subscribed)
            {
                ConnectionStateService.Changed += OnStateChanged;
                SafetyNav.PlanChanged += OnPlanChanged;
                _subscribed = true;
            }
            // Records the current state without reacting, so the first StateChanged after load
            // compares against it.
            _lastOn = ConnectionStateService.State == ConnectPhase.On;

            ApplyPlan();
            // During a run the context text belongs to the run, so it is left alone.
            if (!_running) ShowContext();
            ShowHistory();
            // Completes asynchronously and may later replace the context text with the detected
            // network.
            ShowNetwork();

            // Not awaited; ApplyPlan above has already shown the banner and disabled the button
            // meanwhile.
            if (!SafetyNav.HasPlan)
                SafetyNav.RefreshPlanAsync();
        }

        void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_subscribed)
            {
                ConnectionStateService.Changed -= OnStateChanged;
                SafetyNav.PlanChanged -= OnPlanChanged;
                _subscribed = false;
            }
            // Cancelling makes a pending Run reset to idle instead of showing a result.
            _ticker.Stop();
            // Cancel runs registered callbacks and wraps their exceptions in an
            // AggregateException, which is logged so unloading carries on.
            try { _cts?.Cancel(); }
            catch (AggregateException ex) { VpnLog.Write("Speed test cleanup: " + ex.Message, "Warning"); }
        }

        void Back_Click(object sender, RoutedEventArgs e)
        {
            SafetyNav.Back(this);
        }

        void Plans_Click(object sender, RoutedEventArgs e)
        {
            SafetyNav.OpenPlans(this);
        }

        /// <summary>
        /// Without a plan the banner shows and the button is disabled. During a run the button
        /// stays as Run left it; Finished and ResetIdle check the plan again.
        /// </summary>
        void ApplyPlan()
        {
            bool has = SafetyNav.HasPlan;
            PlanBanner.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
            if (!_running) RunButton.IsEnabled = has;
        }

        void OnPlanChanged(object sender, EventArgs e)
        {
            // Ignores plan changes while the page is not loaded.
            if (!IsLoaded) return;
            ApplyPlan();
        }

        // ── State ──────────────────────────────────────────────────────

        void OnStateChanged(object sender, EventArgs e)
        {
            // BeginInvoke moves the work onto the page's dispatcher, whichever thread raised the
            // event, and does not block that thread.
            Dispatcher.BeginInvoke(new Action(StateChanged));
        }

        void StateChanged()
        {
            bool on = ConnectionStateService.State == ConnectPhase.On;
            // Every ConnectPhase other than On counts as off, so moves between those states are
            // ignored here.
            if (on == _lastOn) return;
            _lastOn = on;
            if (!_running) ShowContext();
        }

        /// <summary>
        /// Runs detection on the thread pool. Any exception is logged and becomes null, which
        /// callers treat as keeping the current network.
        /// </summary>
        static async Task<string> DetectAsync()
        {
            try
            {
                return await Task.Run(() => SpeedTestService.DetectNetwork());
            }
            catch (Exception ex)
            {
                VpnLog.Write("Speed test: network type unknown: " + ex.Message, "Warning");
                return null;
            }
        }

        async void ShowNetwork()
        {
            string network = await DetectAsync();
            // Dropped if a run started while detection was pending, so the run's own detection and
            // text stand.
            if (network == null || _running) return;
            ApplyNetwork(network);
            ShowContext();
        }

        void ApplyNetwork(string network)
        {
            // Null or empty falls back to "this network"; only the exact text "Mobile data" turns
            // on the shorter test.
            _network = string.IsNullOrEmpty(network) ? "this network" : network;
            _frugal = _network == "Mobile data";
        }

        void ShowContext()
        {
            // Clears the accessible name Finished may have set, so assistive tools read the new
            // text.
            ContextText.ClearValue(AutomationProperties.NameProperty);

            bool on = ConnectionStateService.State == ConnectPhase.On;
            string state = on ? "with Lanratra" : "without Lanratra";

            // After a result we describe what was measured, and say so if the
            // shield has since been switched and a comparison is no longer honest.
            if (_lastResult != null)
            {
                string text = MeasuredText(_lastResult);
                // Example: a result taken with Lanratra and no location, shown while the shield is
                // off, reads "Measured with Lanratra. Lanratra is off now. Run it again to
                // compare."; a result without Lanratra while it is still off gets the connect
                // prompt instead.
                if (_lastResult.ViaLanratra != on)
                    text += on
                        ? " Lanratra is on now. Run it again to compare."
                        : " Lanratra is off now. Run it again to compare.";
                else if (!_lastResult.ViaLanratra)
                    text += " Connect and run it again to compare.";
                ContextText.Text = text;
                return;
            }

            // Without a result the text gives the network, the shield state and the expected cost
            // of the test.
            ContextText.Text = _frugal
                ? "On mobile data, " + state + ". A shorter test that uses up to 15 MB of data."
                : "On " + _network + ", " + state + ". Takes about 20 seconds and uses up to 75 MB of data.";
        }

        static string MeasuredText(SpeedTestResult r)
        {
            if (!r.ViaLanratra) return "Measured without Lanratra.";
            // The location is shown only for results taken with Lanratra that have a non-empty
            // location.
            if (!string.IsNullOrEmpty(r.Location)) return "Measured with Lanratra (" + r.Location + ").";
            return "Measured with Lanratra.";
        }

        void Run_Click(object sender, RoutedEventArgs e)
        {
            Run();
        }

        async void Run()
        {
            // The _running guard turns repeated clicks into no-ops. The run number and token are
            // captured before the first await, so later checks refer to this run even after
            // another has begun or the page has unloaded.
            if (_running || !SafetyNav.HasPlan) return;

            _running = true;
            int run = ++_runId;
            CancellationToken token = Token;

            RunButton.Content = "Testing…";
            RunButton.IsEnabled = false;

            // Detects again at each run so the label and test length follow the current network; a
            // failed detection keeps the previous values.
            string detected = await DetectAsync();
            if (detected != null) ApplyNetwork(detected);

            // The page may have unloaded during detection; then the test is never started.
            if (token.IsCancellationRequested)
            {
                _running = false;
                ResetIdle();
                return;
            }

            PingValue.Text = DownValue.Text = UpValue.Text = Dash;
            InsightCard.Visibility = Visibility.Collapsed;
            _lastResult = null;

            _phase = null;
            _shownProgress = 0;
            _downloadSamples = null;
            // Passing null removes the fade-out left by the last Finished. Without this, the held
            // animation value would override setting Opacity back to 1.
            BarFill.BeginAnimation(OpacityProperty, null);
            BarFill.Opacity = 1;
            BarScale.ScaleX = 0;
            ShowContext();

            // If the service is still busy, _phase stays null, so the ticker draws nothing until
            // the first progress report arrives.
            _waiting = SpeedTestService.Running;
            if (_waiting)
            {
                SetPhaseText("Waiting");
                ContextText.Text = "Finishing the last test…";
                Announce(ContextText);
            }
            else
            {
                EnterPhase(SpeedTestPhase.Ping);
            }
            _ticker.Start();

            // Progress created on the UI thread posts its callbacks back to that thread. Reports
            // from an older run are dropped by the run-number check.
            var progress = new Progress<SpeedTestProgress>(delegate(SpeedTestProgress p)
            {
                if (run != _runId) return;
                OnProgress(p);
            });

            SpeedTestResult result = null;
            try
            {
                // An exception is logged unless the run was cancelled; result stays null, and
                // Finished then shows no result.
                result = await SpeedTestService.RunAsync(_network, _frugal, progress, token);
            }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                    VpnLog.Write("Speed test failed: " + ex.Message, "Warning");
            }

            // Cleared before the cancellation check, so the page is ready for the next run on
            // either path.
            _running = false;
            _waiting = false;
            _ticker.Stop();

            // A cancelled run returns to idle instead of showing partial values.
            if (token.IsCancellationRequested)
            {
                ResetIdle();
                return;
            }
            Finished(result);
        }

        void OnProgress(SpeedTestProgress p)
        {
            // Reports that arrive after the run has ended are ignored.
            if (!_running || p == null) return;

            if (_waiting)
            {
                _waiting = false;
                ShowContext();
            }

            // EnterPhase must run before _targetValue changes. On a phase change it writes the old
            // target into the finished phase's readout and zeroes it, then this report's value
            // starts the new phase. Values of zero, and any value sent with Done, are ignored.
            EnterPhase(p.Phase);
            if (p.Value > 0 && p.Phase != SpeedTestPhase.Done)
                _targetValue = p.Value;
        }

        void EnterPhase(SpeedTestPhase phase)
        {
            // Repeated reports for the same phase do nothing. On Download to Upload, for example,
            // DownValue gets the last download value, the trace is saved, the colours switch and
            // the samples are cleared.
            if (_phase.HasValue && _phase.Value == phase) return;

            SpeedTestPhase? previous = _phase;
            _phase = phase;
            _phaseClock.Restart();

            double measured = _targetValue;
            TextBlock readout =
                previous == SpeedTestPhase.Ping ? PingValue :
                previous == SpeedTestPhase.Download ? DownValue :
                previous == SpeedTestPhase.Upload ? UpValue : null;
            // The readout is written only when a positive value was reported; otherwise it keeps
            // its dash.
            if (readout != null && measured > 0) readout.Text = Format(measured);

            // Keep the download story when the upload trace replaces its needle.
            if (previous == SpeedTestPhase.Download)
                _downloadSamples = new List<Point>(_samples);

            // For Done, the number and trace are kept so Finished can replace them.
            if (phase == SpeedTestPhase.Done) return;

            SetPhaseText(phase == SpeedTestPhase.Download ? "Download" :
                         phase == SpeedTestPhase.Ping ? "Ping" : "Upload");
            UnitText.Text = phase == SpeedTestPhase.Ping ? "ms" : "Mbps";

            _targetValue = 0;
            _shownValue = 0;
            BigNumber.Text = "…";

            // Upload gets its own trace colours, set apart from download.
            SparkLine.SetResourceReference(Shape.StrokeProperty,
                phase == SpeedTestPhase.Upload ? "InkBrush" : "LanratraRedBrush");
            SparkFill.SetResourceReference(Shape.FillProperty,
                phase == SpeedTestPhase.Upload ? "ChipHoverBrush" : "RedWashBrush");

            // A length of at least 0.5 s keeps the sparkline X scale from dividing by zero or by a
            // tiny span.
            _span = Math.Max(0.5, SpeedTestService.PhaseLength(phase, _frugal));
            _samples.Clear();
            DrawSpark();
        }

        void SetPhaseText(string text)
        {
            // Measuring phases are red and "No result" uses the Lanratra red. "Ready" and
            // "Waiting" are muted, and any other text, such as "Download result", is green.
            bool measuring = _running && (text == "Ping" || text == "Download" || text == "Upload");
            string brush = measuring ? "RedTextBrush" :
                           text == "No result" ? "LanratraRedBrush" :
                           text == "Ready" || text == "Waiting" ? "MutedBrush" : "GreenBrush";

            PhaseText.Text = measuring ? text + " · measuring" : text;
            PhaseDot.SetResourceReference(Shape.FillProperty, brush);
            Announce(PhaseText);
        }

        void Announce(UIElement element)
        {
            // Only raised while the page is loaded and an automation client listens for
            // live-region changes. An existing peer is reused, otherwise one is created.
            if (!IsLoaded || !AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged)) return;
            AutomationPeer peer = UIElementAutomationPeer.FromElement(element)
                               ?? UIElementAutomationPeer.CreatePeerForElement(element);
            if (peer == null) return;
            peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }

        // ── Animation ──────────────────────────────────────────────────

        void Ticker_Tick(object sender, EventArgs e)
        {
            // Nothing moves while idle, waiting, or after Done.
            if (!_phase.HasValue || _phase.Value == SpeedTestPhase.Done) return;

            double elapsed = _phaseClock.Elapsed.TotalSeconds;
            double total = SpeedTestService.PhaseLength(SpeedTestPhase.Ping, _frugal)
                         + SpeedTestService.PhaseLength(SpeedTestPhase.Download, _frugal)
                         + SpeedTestService.PhaseLength(SpeedTestPhase.Upload, _frugal);
            double before = 0;
            // Sums the lengths of phases declared before the current one, so the enum order Ping,
            // Download, Upload gives the bar its position.
            for (SpeedTestPhase p = SpeedTestPhase.Ping; p < _phase.Value; p++)
                before += SpeedTestService.PhaseLength(p, _frugal);

            // Example: if the phases lasted 2, 10 and 10 s, then 4 s into Download gives (2 + 4) /
            // 22 ≈ 0.27. Elapsed is capped at the phase length, so the bar holds at the phase end
            // if the service runs long.
            double target = (before + Math.Min(elapsed, SpeedTestService.PhaseLength(_phase.Value, _frugal))) / total;
            // Each tick closes 15% of the gap, so the bar glides instead of jumping.
            _shownProgress += (target - _shownProgress) * 0.15;
            BarScale.ScaleX = Math.Max(0, Math.Min(1, _shownProgress));

            // The number and trace start only after the first positive report. Samples record the
            // eased value, not the raw report, and X is capped at _span, so late samples stack at
            // the right edge.
            if (_targetValue > 0)
            {
                // Example: with a target of 100 from 0, successive ticks show 20, 36, 48.8 and so
                // on.
                _shownValue += (_targetValue - _shownValue) * 0.2;
                BigNumber.Text = Format(_shownValue);
                _samples.Add(new Point(Math.Min(elapsed, _span), _shownValue));
                DrawSpark();
            }
        }

        void SparkHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            DrawSpark();
        }

        void DrawSpark()
        {
            double w = SparkHost.ActualWidth;
            double h = SparkHost.ActualHeight;
            double peak = _samples.Count > 0 ? _samples.Max(delegate(Point s) { return s.Y; }) : 0;

            // Draws nothing with fewer than two samples, a host too small to plot in, or no
            // positive peak.
            if (_samples.Count < 2 || w <= 4 || h <= 8 || peak <= 0)
            {
                SparkLine.Points = new PointCollection();
                SparkFill.Points = new PointCollection();
                return;
            }

            const double left = 2, right = 2, top = 4, bottom = 4;
            double plotW = w - left - right;
            double plotH = h - top - bottom;

            // Y is scaled to 110% of the peak so the highest point sits below the top. Example:
            // with h = 60 and peak 50, a sample of 50 lands at 60 − 4 − 52·50/55 ≈ 8.7.
            var line = new PointCollection(_samples.Count);
            foreach (Point s in _samples)
                line.Add(new Point(
                    left + (plotW) * s.X / _span,
                    h - bottom - (plotH) * s.Y / (peak * 1.1)));

            // The fill polygon drops to the baseline at the first and last X to close the area
            // under the line.
            var fill = new PointCollection(line.Count + 2);
            fill.Add(new Point(line[0].X, h - bottom));
            foreach (Point p in line) fill.Add(p);
            fill.Add(new Point(line[line.Count - 1].X, h - bottom));

            SparkLine.Points = line;
            SparkFill.Points = fill;
        }

        void Finished(SpeedTestResult r)
        {
            // Entering Done writes the final upload value into its readout before the result
            // values replace it.
            EnterPhase(SpeedTestPhase.Done);

            RunButton.Content = "Test again";
            RunButton.IsEnabled = SafetyNav.HasPlan;

            BarScale.ScaleX = 1;
            // The bar is shown full, then fades out over 0.4 s after a 0.6 s delay.
            BarFill.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, TimeSpan.FromSeconds(0.4)) { BeginTime = TimeSpan.FromSeconds(0.6) });

            // A result counts as failed when it is null or both download and upload are at or
            // below zero; a ping alone is not enough.
            if (r == null || (r.DownloadMbps <= 0 && r.UploadMbps <= 0))
            {
                _lastResult = null;
                BigNumber.Text = Dash;
                PingValue.Text = DownValue.Text = UpValue.Text = Dash;
                SetPhaseText("No result");
                ContextText.ClearValue(AutomationProperties.NameProperty);
                ContextText.Text = "Couldn't reach the test servers. Check that you're online and try again.";
                Announce(ContextText);
                return;
            }

            _lastResult = r;

            SetPhaseText("Download result");
            UnitText.Text = "Mbps";
            BigNumber.Text = Format(r.DownloadMbps);

            PingValue.Text = Format(r.PingMs);
            DownValue.Text = Format(r.DownloadMbps);
            UpValue.Text = Format(r.UploadMbps);

            // Brings back the download trace with its own colours and span, because the upload
            // trace was on screen last; the count check matches DrawSpark's two-point minimum.
            if (_downloadSamples != null && _downloadSamples.Count > 1)
            {
                SparkLine.SetResourceReference(Shape.StrokeProperty, "LanratraRedBrush");
                SparkFill.SetResourceReference(Shape.FillProperty, "RedWashBrush");
                _span = Math.Max(0.5, SpeedTestService.PhaseLength(SpeedTestPhase.Download, _frugal));
                _samples.Clear();
                _samples.AddRange(_downloadSamples);
                DrawSpark();
            }

            ShowContext();
            // Must follow ShowContext, which clears the accessible name; the spoken summary is
            // then put before the new text.
            AutomationProperties.SetName(ContextText, Spoken(r) + ". " + ContextText.Text);
            Announce(ContextText);

            ShowHistory();
        }

        /// <summary>
        /// Returns the page to its idle look; both callers have already set _running to false.
        /// </summary>
        void ResetIdle()
        {
            _phase = null;
            _targetValue = 0;
            _shownValue = 0;

            RunButton.Content = "Start test";
            RunButton.IsEnabled = SafetyNav.HasPlan;
            SetPhaseText("Ready");
            UnitText.Text = "Mbps";
            BigNumber.Text = Dash;
            BarScale.ScaleX = 0;
            _samples.Clear();
            DrawSpark();
            ShowContext();
        }

        // ── History ────────────────────────────────────────────────────

        async void ShowHistory()
        {
            // Loaded on the thread pool. On failure the error is logged and the existing rows
            // stay.
            List<SpeedTestResult> history;
            try
            {
                history = await Task.Run(() => SpeedTestService.History());
            }
            catch (Exception ex)
            {
                VpnLog.Write("Speed test history: " + ex.Message, "Warning");
                return;
            }

            // Rows are cleared only after loading succeeds, then the first six entries are shown
            // in the order History returns them.
            HistoryPanel.Children.Clear();

            foreach (SpeedTestResult r in history.Take(6))
            {
                string title = "↓ " + Format(r.DownloadMbps) + "   ↑ " + Format(r.UploadMbps) +
                               " Mbps   ·   " + Format(r.PingMs) + " ms";
                string detail = When(r.DateUtc) + " · " + NetworkLabel(r.Network) + " · " +
                                (r.ViaLanratra ? "With Lanratra" : "Without Lanratra");
                HistoryPanel.Children.Add(MakeHistoryRow(title, detail, Spoken(r), r.ViaLanratra));
            }

            HistoryEyebrow.Visibility = HistoryPanel.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // The payoff, in one line: what Lanratra cost on the most recent comparable pair.
            SpeedTestResult latest = history.FirstOrDefault();
            SpeedTestResult off = null, on = null;
            // Entries whose network is unknown are never paired.
            if (latest != null && Comparable(latest.Network))
            {
                SpeedTestResult other = history.FirstOrDefault(delegate(SpeedTestResult x)
                {
                    return x.ViaLanratra != latest.ViaLanratra
                        && x.Network == latest.Network
                        && Math.Abs((x.DateUtc - latest.DateUtc).TotalHours) <= 1;
                });
                if (other != null)
                {
                    off = latest.ViaLanratra ? other : latest;
                    on = latest.ViaLanratra ? latest : other;
                }
            }

            if (off != null && on != null && off.DownloadMbps > 0 && on.DownloadMbps > 0)
            {
                // Capped at 100 so a faster run with Lanratra never shows more than 100%. Example:
                // 80 Mbps off and 60 Mbps on gives 75%.
                double kept = Math.Min(100, on.DownloadMbps * 100 / off.DownloadMbps);
                string pct = kept.ToString("0", System.Globalization.CultureInfo.CurrentCulture);
                // Only the known network names are worked into the sentence; any other name is
                // left out.
                string network = on.Network == "Wi-Fi" || on.Network == "Ethernet" ? on.Network + " "
                               : on.Network == "Mobile data" ? "mobile data "
                               : string.Empty;
                InsightTitle.Text = "You keep " + pct + "% of your speed";
                InsightDetail.Text = "With Lanratra you keep about " + pct + "% of your " + network +
                                     "download speed, fully encrypted.";
                InsightCard.Visibility = Visibility.Visible;
            }
            else if (latest != null && !latest.ViaLanratra)
            {
                InsightTitle.Text = "Try it with Lanratra";
                InsightDetail.Text = "Run it again with Lanratra to see how much speed you keep while protected.";
                InsightCard.Visibility = Visibility.Visible;
            }
            else
            {
                InsightCard.Visibility = Visibility.Collapsed;
            }
        }

        static bool Comparable(string network)
        {
            // Empty names and the "this network" fallback are treated as unknown.
            return !string.IsNullOrEmpty(network) && network != "this network";
        }

        static string NetworkLabel(string network)
        {
            return Comparable(network) ? network : "Network";
        }

        /// <summary>
        /// Used for accessible names; any value at or below zero is read as "no result".
        /// </summary>
        static string Spoken(SpeedTestResult r)
        {
            return "Download " + SpokenValue(r.DownloadMbps, "Mbps") +
                   ", upload " + SpokenValue(r.UploadMbps, "Mbps") +
                   ", ping " + SpokenValue(r.PingMs, "ms");
        }

        static string SpokenValue(double value, string unit)
        {
            return value > 0 ? Format(value) + " " + unit : "no result";
        }

        /// <summary>
        /// Builds a three-column row: a status dot, the title and detail, and a badge.
        /// TryFindResource gives null when a key is missing, so the text uses default styles and
        /// the badge font falls back to Segoe UI. The row's accessible name joins the spoken
        /// values, the tag and the detail.
        /// </summary>
        Border MakeHistoryRow(string title, string detail, string spoken, bool viaLanratra)
        {
            var dot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Margin = new Thickness(0, 6, 12, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            dot.SetResourceReference(Shape.FillProperty, viaLanratra ? "GreenBrush" : "MutedBrush");

            var texts = new StackPanel();
            texts.Children.Add(new TextBlock { Text = title, Style = TryFindResource("RowTitle") as Style });
            texts.Children.Add(new TextBlock { Text = detail, Style = TryFindResource("RowNote") as Style });

            Grid.SetColumn(texts, 1);

            string tag = viaLanratra ? "Protected" : "Lanratra off";
            var tagText = new TextBlock
            {
                Text = tag,
                FontSize = 11,
                FontFamily = TryFindResource("PoppinsSemiBold") as FontFamily ?? new FontFamily("Segoe UI")
            };
            tagText.SetResourceReference(TextBlock.ForegroundProperty, viaLanratra ? "GreenBrush" : "QuietInkBrush");

            var badge = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = tagText
            };
            badge.SetResourceReference(Border.BackgroundProperty, viaLanratra ? "GreenWashBrush" : "ChipRestBrush");

            Grid.SetColumn(badge, 2);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(dot);
            grid.Children.Add(texts);
            grid.Children.Add(badge);

            var row = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16, 13, 16, 13),
                Margin = new Thickness(0, 0, 0, 6),
                BorderThickness = new Thickness(1),
                Child = grid
            };
            row.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            row.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
            AutomationProperties.SetName(row, spoken + ", " + tag + ". " + detail);
            return row;
        }

        static string When(DateTime utc)
        {
            // Values already marked Local are not converted again; ToLocalTime treats Unspecified
            // values as UTC.
            DateTime local = utc.Kind == DateTimeKind.Local ? utc : utc.ToLocalTime();
            string time = local.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
            // Example: a run at 14:05 local time yesterday shows "Yesterday" plus the short time
            // in the current culture; older runs show day and month.
            if (local.Date == DateTime.Today) return "Today " + time;
            if (local.Date == DateTime.Today.AddDays(-1)) return "Yesterday " + time;
            return local.ToString("d MMM", System.Globalization.CultureInfo.CurrentCulture) + " " + time;
        }

        static string Format(double value)
        {
            // Values of 10 or more show as whole numbers and smaller ones get one decimal. For
            // example, 123.4 gives "123" and 4.56 gives "4.6", while 9.96 rounds to "10.0" in the
            // one-decimal format.
            if (value <= 0) return Dash;
            return value >= 10
                ? value.ToString("0", System.Globalization.CultureInfo.CurrentCulture)
                : value.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture);
        }
    }
}
