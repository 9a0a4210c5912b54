/*
 * Drives a connection-check page: rows are built once from the service's planned checks, and each
 * run repaints them as progress events arrive, then fills in a scored summary, a recommendation
 * and action buttons. Page_Loaded and OnPlanChanged both lead to Start, which shows a recent
 * cached report if there is one and otherwise calls Run. Run is the only place a check starts; the
 * _running, _again and _runToken fields let it refuse overlapping runs. Unloading cancels the
 * shared token source, so late progress or results from that run leave the page alone. Loading
 * again replaces the cancelled source with a new one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Lanratra.VPN.Controls;
using Lanratra.VPN.Services;

namespace Lanratra.VPN.Safety
{
    /// <summary>
    /// Runs the diagnostic and explains the result. A result that is still fresh is shown
    /// instantly with a note on when it was taken; otherwise the check runs when the page
    /// opens, and each check row updates as its own result comes in.
    /// </summary>
    public partial class PilotPage : Page
    {
        /// <summary>
        /// A cached full report younger than this is shown as it is instead of running again; one
        /// taken 9 minutes ago is reused, one taken 11 minutes ago is not.
        /// </summary>
        private static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(10);

        /// <summary>
        /// The controls for one check, plus the state last painted into them, which UpdateProgress
        /// counts and ShowFailure inspects.
        /// </summary>
        private sealed class CheckRow
        {
            public string            Title;
            public Grid              Row;
            public Ellipse           Dot;
            public TextBlock         Detail;
            public PilotCheckState   State;
        }
        /// <summary>
        /// Keyed by the check's Key. If two planned checks share a key, both rows stay in the panel
        /// but only the later one gets updates.
        /// </summary>
        private readonly Dictionary<string, CheckRow> _rows = new Dictionary<string, CheckRow>();

        /// <summary>
        /// Owned by the page. It is cancelled on unload and replaced by a new source on the next
        /// load or run once it has been cancelled.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Token of the current or most recent run, so handlers can tell whether that run was
        /// abandoned.
        /// </summary>
        private CancellationToken       _runToken;
        /// <summary>
        /// Report whose actions the buttons apply to. It is cleared when a run starts or the page
        /// locks, which makes action clicks do nothing until a new report is shown.
        /// </summary>
        private PilotReport             _shown;
        private bool                    _running;
        /// <summary>
        /// Set when a start is asked for while a cancelled run is still finishing, so a fresh start
        /// follows once it ends.
        /// </summary>
        private bool                    _again;
        /// <summary>
        /// False while the page is off screen. Progress pulses and queued restarts check it.
        /// </summary>
        private bool                    _loaded;

        public PilotPage()
        {
            InitializeComponent();
            // Rows exist before the page is loaded, so repeated Loaded events reuse the same
            // controls.
            BuildRows();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _loaded = true;
            BackButton.Content = SafetyNav.BackLabel(this);

            // Removing the handler first keeps it attached only once, even when Loaded fires more
            // than once.
            SafetyNav.PlanChanged -= OnPlanChanged;
            SafetyNav.PlanChanged += OnPlanChanged;

            // After an unload the old source is cancelled, so a new one is needed for any run
            // started from this load.
            if (_cts == null || _cts.IsCancellationRequested)
            {
                _cts = new CancellationTokenSource();
            }

            if (!ShowPlan())
            {
                // No plan is known yet. OnPlanChanged, attached above, starts the check if a plan
                // appears later.
                SafetyNav.RefreshPlanAsync();
            }
            else
            {
                Start();
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            _loaded = false;
            SafetyNav.PlanChanged -= OnPlanChanged;
            if (_cts != null) _cts.Cancel();
            StopPulses();
        }

        private void OnPlanChanged(object sender, EventArgs e)
        {
            if (!_loaded) return;
            // Only starts when the page is visible and a plan now exists; otherwise ShowPlan has
            // already shown the locked state.
            if (ShowPlan()) Start();
        }

        /// <summary>Sets the shell for the plan we know. Returns whether a plan is showing.</summary>
        private bool ShowPlan()
        {
            bool has = SafetyNav.HasPlan;
            PlanBanner.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
            ChecksSection.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            if (!has) ShowLocked();
            return has;
        }

        private void Start()
        {
            // A cancelled run that is still awaiting can't be restarted directly, so the request
            // is remembered in _again. A live run needs nothing more.
            if (_running)
            {
                if (_runToken.IsCancellationRequested) _again = true;
                return;
            }

            var cached = PilotService.LastFullReport;
            if (cached != null && DateTime.UtcNow - cached.DateUtc < FreshFor)
            {
                ShowReport(cached, cached: true);
                return;
            }

            Run();
        }

        /// <summary>
        /// Adds a thin divider after every row but the last, so four checks give four rows and
        /// three dividers. Each row then starts from the state and detail the service planned.
        /// </summary>
        private void BuildRows()
        {
            ChecksPanel.Children.Clear();
            _rows.Clear();

            var planned = PilotService.PlannedChecks();
            for (int i = 0; i < planned.Count; i++)
            {
                PilotCheck check = planned[i];

                Grid row = new Grid { Margin = new Thickness(0, 8, 0, 8) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                Ellipse dot = new Ellipse
                {
                    Width               = 10,
                    Height              = 10,
                    Margin              = new Thickness(0, 5, 14, 0),
                    VerticalAlignment   = VerticalAlignment.Top
                };
                row.Children.Add(dot);

                StackPanel text = new StackPanel();
                Grid.SetColumn(text, 1);

                TextBlock title = new TextBlock { Text = check.Title };
                title.SetResourceReference(FrameworkElement.StyleProperty, "RowTitle");
                TextBlock note = new TextBlock();
                note.SetResourceReference(FrameworkElement.StyleProperty, "RowNote");

                text.Children.Add(title);
                text.Children.Add(note);
                row.Children.Add(text);
                ChecksPanel.Children.Add(row);

                if (i < planned.Count - 1)
                {
                    Border row1Rule = new Border { Height = 1, Margin = new Thickness(24, 0, 0, 0) };
                    row1Rule.SetResourceReference(Border.BackgroundProperty, "CardBorderBrush");
                    ChecksPanel.Children.Add(row1Rule);
                }

                var r = new CheckRow { Title = check.Title, Row = row, Dot = dot, Detail = note };
                _rows[check.Key] = r;
                SetRow(r, check.State, check.Detail);
            }
        }

        private void UpdateRow(PilotCheck check)
        {
            CheckRow r;
            // Null checks and keys with no row, for example checks not in the planned list, are
            // ignored.
            if (check == null || !_rows.TryGetValue(check.Key, out r)) return;
            SetRow(r, check.State, check.Detail);
            UpdateProgress();
        }

        private void SetRow(CheckRow row, PilotCheckState state, string detail)
        {
            row.State = state;

            // A running animation overrides the local Opacity value, so it is removed before the
            // dot is set back to solid.
            row.Dot.BeginAnimation(OpacityProperty, null);
            row.Dot.Opacity = 1;

            string brushKey;
            switch (state)
            {
                case PilotCheckState.Running:
                    brushKey = "QuietInkBrush";
                    // One gentle pulse for "measuring", and only while the row is still
                    // undetermined - a finished row is static, so motion is never the only
                    // signal, and reduced motion leaves every dot solid (rule 23).
                    if (_loaded && SystemParameters.ClientAreaAnimation)
                    {
                        row.Dot.BeginAnimation(OpacityProperty, new DoubleAnimation
                        {
                            From            = 1,
                            To              = 0.25,
                            Duration        = TimeSpan.FromMilliseconds(600),
                            AutoReverse     = true,
                            RepeatBehavior  = RepeatBehavior.Forever
                        });
                    }
                    break;
                case PilotCheckState.Good:    brushKey = "GreenBrush"; break;
                case PilotCheckState.Warning: brushKey = "AmberBrush"; break;
                case PilotCheckState.Bad:     brushKey = "LanratraRedBrush"; break;
                case PilotCheckState.Skipped: brushKey = "MutedBrush"; break;
                default:                      brushKey = "ChipHoverBrush"; break;
            }
            row.Dot.SetResourceReference(Shape.FillProperty, brushKey);

            // Plain words instead of a colour (rule 27: state is never colour alone), and the
            // row reads as "Battery level, good, 88 percent" rather than just a dot.
            string word  = state != PilotCheckState.Running ? detail ?? "" : "Measuring…";
            row.Detail.Text = word;
            string verdict = StateWord(state);
            // For a "DNS" row in the Warning state with detail "Slow", the name is "DNS, worth a
            // look. Slow". A running row has no verdict, giving "DNS. Measuring…".
            AutomationProperties.SetName(row.Row, row.Title + (verdict != null ? ", " + verdict : "") + ". " + word);
        }

        /// <summary>
        /// Returns null for states without a verdict (running, skipped, none), which leaves the
        /// verdict out of the accessible name.
        /// </summary>
        private static string StateWord(PilotCheckState state)
        {
            switch (state)
            {
                case PilotCheckState.Good:    return "good";
                case PilotCheckState.Warning: return "worth a look";
                case PilotCheckState.Bad:     return "problem";
                default:                      return null;
            }
        }

        /// <summary>
        /// Called on unload and at the end of every run, so no dot keeps pulsing on a hidden page
        /// or after a result.
        /// </summary>
        private void StopPulses()
        {
            foreach (CheckRow row in _rows.Values)
            {
                row.Dot.BeginAnimation(OpacityProperty, null);
                row.Dot.Opacity = 1;
            }
        }

        private void OnProgress(PilotCheck check)
        {
            // If the customer has left this page the run has been cancelled, and a stale
            // progress event arriving after that must not repaint the page.
            if (check == null || _runToken.IsCancellationRequested) return;
            UpdateRow(check);
        }

        private void UpdateProgress()
        {
            // Star columns, so the fill stays proportional however wide the track is.
            int total = _rows.Count;
            // Anything past None and Running counts as done, including Skipped. With 6 rows and 3
            // done, the fraction is 0.5 and both columns get 0.5 stars.
            int done = _rows.Values.Count(r => r.State != PilotCheckState.None && r.State != PilotCheckState.Running);
            // Zero rows gives an empty bar instead of dividing by zero.
            double fraction = total == 0 ? 0 : Math.Min(1, (double)done / total);
            ProgressDone.Width = new GridLength(fraction, GridUnitType.Star);
            ProgressLeft.Width = new GridLength(1 - fraction, GridUnitType.Star);
        }

        private void Run_Click(object sender, RoutedEventArgs e)
        {
            Run();
        }

        private async void Run()
        {
            if (!SafetyNav.HasPlan) return;

            // One check at a time: running the same connection tests twice at once would
            // measure each through the other's traffic.
            if (_running)
            {
                if (_runToken.IsCancellationRequested) _again = true;
                return;
            }
            // Covers a run started by the button after an unload cancelled the previous source.
            if (_cts == null || _cts.IsCancellationRequested) _cts = new CancellationTokenSource();

            // The token is copied into a local so that the checks after await look at this run's
            // token, even if a later run has replaced _runToken.
            CancellationToken token = _cts.Token;
            _runToken = token;
            _running  = true;
            _again    = false;
            // Clearing the shown report makes action clicks do nothing while checking, and the
            // button label says Run check if no new report arrives.
            _shown    = null;

            ShowChecking();

            bool cancelled = false;
            try
            {
                PilotReport report = await PilotService.RunAsync(OnProgress, false, token).ConfigureAwait(true);
                // The page was left while the service was finishing. The result is dropped, and
                // the finally block resets the rows to idle.
                if (token.IsCancellationRequested) { cancelled = true; return; }
                ShowReport(report, cached: false);
            }
            catch (OperationCanceledException)
            {
                // A cancellation the page did not ask for is treated as an interrupted check, not
                // as the customer leaving.
                if (token.IsCancellationRequested) cancelled = true;
                else ShowFailure();
            }
            catch (Exception ex)
            {
                if (token.IsCancellationRequested) cancelled = true;
                else
                {
                    VpnLog.Write("Pilot check failed: " + ex.Message, "Warning");
                    ShowFailure();
                }
            }
            finally
            {
                _running = false;
                StopPulses();
                ProgressGrid.Visibility = Visibility.Collapsed;
                // Only an abandoned run goes back to the idle display. Failures keep their Not
                // finished rows and reports keep their results.
                if (cancelled) ShowIdle();
                RunButton.Content   = _shown != null ? "Check again" : "Run check";
                // The button stays disabled if the plan was lost during the run.
                RunButton.IsEnabled = SafetyNav.HasPlan;
            }

            // A start that was queued while the cancelled run was finishing runs here. Start may
            // then show a fresh cached report instead of checking again.
            if (_again && _loaded)
            {
                _again = false;
                Start();
            }
        }

        // ------------------------------------------------------------- display

        private void SetHero(string score, string tone, string band, string headline, string detail)
        {
            ScoreText.Text = score;
            // Without a tone, the ring and band fall back to neutral brushes. The measuring, idle,
            // locked and failure states all pass no tone.
            ScoreRing.SetResourceReference(Border.BorderBrushProperty, tone ?? "ChipRestBrush");
            Tracking.SetText(BandText, band);
            BandText.SetResourceReference(TextBlock.ForegroundProperty, tone ?? "MutedBrush");
            HeadlineText.Text = headline ?? "";
            DetailText.Text = detail ?? "";
            DetailText.Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible;
            Announce(HeadlineText);
        }

        /// <summary>So a screen reader hears the new state, not just the page that is behind it.</summary>
        private static void Announce(UIElement element)
        {
            // Building a peer and raising the event is skipped when no automation client is
            // listening.
            if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged)) return;
            // Uses the element's existing peer, or creates one if it has none yet.
            AutomationPeer peer = UIElementAutomationPeer.FromElement(element) ?? UIElementAutomationPeer.CreatePeerForElement(element);
            if (peer != null) peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }

        private void ShowChecking()
        {
            // Puts every row back to its planned state and detail before the first progress event
            // comes in.
            foreach (PilotCheck c in PilotService.PlannedChecks()) UpdateRow(c);
            ResultSection.Visibility = Visibility.Collapsed;
            ProgressGrid.Visibility = Visibility.Visible;
            UpdateProgress();
            SetHero("…", null, "MEASURING", "Checking your connection…", "About 10 seconds. Keep using your PC as normal.");
            RunButton.Content = "Checking…";
            RunButton.IsEnabled = false;
        }

        private void ShowIdle()
        {
            // Used after an abandoned run, so half-painted rows from that run are replaced by
            // their planned states.
            foreach (PilotCheck c in PilotService.PlannedChecks()) UpdateRow(c);
            ResultSection.Visibility = Visibility.Collapsed;
            SetHero("–", null, "READY", "Ready when you are", "About 10 seconds. Keep using your PC as normal.");
        }

        private void ShowLocked()
        {
            // With no plan, any earlier report's actions must not be performed.
            _shown = null;
            ResultSection.Visibility = Visibility.Collapsed;
            ProgressGrid.Visibility = Visibility.Collapsed;
            SetHero("–", null, "SCORE", "Check this network", "Start a plan to run the check.");
            RunButton.Content = "Run check";
            RunButton.IsEnabled = false;
        }

        private void ShowFailure()
        {
            foreach (CheckRow r in _rows.Values)
            {
                // Rows that already have a result keep it. Only unfinished ones are greyed out,
                // and they then count as done, so the bar fills to the end.
                if (r.State == PilotCheckState.Running || r.State == PilotCheckState.None)
                    SetRow(r, PilotCheckState.Skipped, "Not finished");
            }
            UpdateProgress();
            SetHero("–", null, "NOT FINISHED", "Pilot couldn't finish the check", "Something interrupted the test. Try again in a moment.");
        }

        private void ShowReport(PilotReport report, bool cached)
        {
            // A run that completes with no report is shown the same way as an interrupted one.
            if (report == null) { ShowFailure(); return; }
            _shown = report;

            foreach (PilotCheck c in report.Checks) UpdateRow(c);

            // Score bands: 80 and above is strong and green, 50 to 79 is fair and amber, and below
            // 50 is weak and red. A score of 80 reads STRONG, and 79 reads FAIR.
            string tone = report.Score >= 80 ? "GreenBrush" : report.Score >= 50 ? "AmberBrush" : "LanratraRedBrush";
            string band = report.Score >= 80 ? "STRONG" : report.Score >= 50 ? "FAIR" : "WEAK";

            // The score sits next to two measurements the customer already knows from a
            // speed test, so a healthy connection does not read as slow.
            var bits = new List<string>();
            // Zero or negative measurements are left out. A download of 94.6 shows as "95 Mbps
            // down".
            if (report.DownloadMbps > 0) bits.Add(Math.Round(report.DownloadMbps).ToString("0", CultureInfo.CurrentCulture) + " Mbps down");
            if (report.PingMs > 0) bits.Add(Math.Round(report.PingMs).ToString("0", CultureInfo.CurrentCulture) + " ms ping");
            if (!string.IsNullOrEmpty(report.BestLocationName) && report.BestLatency > 0)
                bits.Add("fastest: " + report.BestLocationName + ", " + report.BestLatency.ToString(CultureInfo.CurrentCulture) + " ms");
            // Two measurements become "95 Mbps down · 12 ms ping." With none, the detail is empty
            // and SetHero hides it.
            string detail = bits.Count > 0 ? string.Join(" · ", bits) + "." : "";
            // Only a reused report gets its age added, for example "95 Mbps down. Checked 4 min
            // ago."
            if (cached) detail = (detail.Length > 0 ? detail + " " : "") + Age(report.DateUtc);

            SetHero(report.Score.ToString(CultureInfo.CurrentCulture), tone, band, report.Headline, detail);

            SummaryText.Text = report.Summary ?? "";
            FindingsSection.Visibility = string.IsNullOrEmpty(report.Summary) ? Visibility.Collapsed : Visibility.Visible;
            BestTitle.Text = BestTitleFor(report);
            BestText.Text = report.Recommendation ?? "";
            ShowActions(report);

            ResultSection.Visibility = Visibility.Visible;
            ProgressGrid.Visibility = Visibility.Collapsed;
            RunButton.Content = "Check again";
            // ShowReport can also run from Start while no check is running, so the button's state
            // depends on _running and the plan, not just on having a report.
            RunButton.IsEnabled = !_running && SafetyNav.HasPlan;
        }

        private static string Age(DateTime utc)
        {
            // Minutes are truncated, so 59 seconds old reads "just now". A timestamp in the future
            // is clamped to zero.
            int minutes = Math.Max(0, (int)(DateTime.UtcNow - utc).TotalMinutes);
            if (minutes >= 1) return "Checked " + minutes.ToString(CultureInfo.CurrentCulture) + " min ago.";
            return "Checked just now.";
        }

        private static string BestTitleFor(PilotReport report)
        {
            // Without a usable location, or when the network itself has a problem, a generic
            // heading is used.
            if (string.IsNullOrEmpty(report.BestLocationName) || !report.Online || report.CaptivePortal || report.WebsitesUnreachable)
                return "Recommended";
            // When the report's protocol differs from the current preference, only the location is
            // named; when they match, it reads as, say, "Frankfurt with WireGuard".
            if (!string.Equals(ProtocolPreference.Current, report.ProtocolName, StringComparison.OrdinalIgnoreCase))
                return report.BestLocationName;
            return report.BestLocationName + " with " + report.ProtocolName;
        }

        private void ShowActions(PilotReport report)
        {
            ActionsPanel.Children.Clear();

            // Actions the service no longer considers useful are dropped before any buttons are
            // made.
            List<PilotAction> useful = report.Actions.Where(PilotService.StillUseful).ToList();
            for (int i = 0; i < useful.Count; i++)
            {
                PilotAction action = useful[i];
                Button b = new Button
                {
                    Content             = PilotService.TitleFor(action, report),
                    Tag                 = action,
                    MinWidth            = 240,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin              = new Thickness(0, i == 0 ? 0 : 10, 0, 0)
                };
                // The first action is styled as primary with no top margin. The ones after it are
                // secondary and spaced 10 apart.
                b.SetResourceReference(FrameworkElement.StyleProperty, i == 0 ? "PrimaryButton" : "SecondaryButton");
                b.Click += Action_Click;
                ActionsPanel.Children.Add(b);

                // The kill switch gets a plain explanation under its button.
                if (action == PilotAction.KillSwitch)
                {
                    TextBlock note = new TextBlock
                    {
                        Text  = "If the VPN drops, Lanratra blocks the internet until it reconnects, so nothing leaves this PC unprotected.",
                        Margin = new Thickness(0, 6, 0, 0)
                    };
                    note.SetResourceReference(FrameworkElement.StyleProperty, "RowNote");
                    ActionsPanel.Children.Add(note);
                }
            }

            ActionsPanel.Visibility = useful.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Action_Click(object sender, RoutedEventArgs e)
        {
            Button b = sender as Button;
            // Ignores clicks from anything that isn't an action button, and clicks made when no
            // report is shown.
            if (b == null || !(b.Tag is PilotAction) || _shown == null) return;
            PilotAction action = (PilotAction)b.Tag;

            bool done;
            try
            {
                done = PilotService.Perform(action, _shown);
            }
            catch (Exception ex)
            {
                // A click that throws must not take the app down.
                VpnLog.Write("Pilot action failed: " + ex.Message, "Warning");
                // The failure is logged and shown as a toast, and the button stays enabled so the
                // action can be tried again.
                ToastService.Show("Pilot couldn't do that. Try again in a moment.", false);
                return;
            }
            if (done || action == PilotAction.None) return;

            b.Content = "Done";
            // Disabling the button stops the same action being applied twice from this result.
            b.IsEnabled = false;
            ToastService.Show(PilotService.DoneText(action), false);
        }

        private void Ask_Click(object sender, RoutedEventArgs e)
        {
            SafetyNav.Go(this, new AskPilotPage());
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            SafetyNav.Back(this);
        }

        private void Plans_Click(object sender, RoutedEventArgs e)
        {
            SafetyNav.OpenPlans(this);
        }
    }
}
