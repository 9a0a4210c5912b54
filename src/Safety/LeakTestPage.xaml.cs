/*
 * Runs the leak test through LeakTestService and shows the outcome as a hero area (badge, icon,
 * eyebrow, title, detail) above a list of result rows built in code. Loading the page subscribes
 * to connection-state and plan events and starts a run. Unloading unsubscribes, stops the rerun
 * timer and cancels the token source. Run uses _running to stop overlapping tests, awaits the
 * service, then Show paints the result and stores it in _last, which ShowIdle and
 * UpdateConnectButton read later. Connection changes arrive off the UI thread and are passed to it
 * through the dispatcher. Reaching the On phase starts a two-second timer that runs the test
 * again.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Lanratra.VPN.Services;

namespace Lanratra.VPN.Safety
{
    // "Is my real IP leaking?", as reported by LeakTestService.
    //
    // The hero says plainly whether the VPN is protecting you, rather than just
    // handing over raw addresses and leaving the conclusion to the reader. Below it
    // each result is a readable row with its own state and any plain-language notes.
    public partial class LeakTestPage : Page
    {
        /// <summary>
        /// Each icon is a geometry path string that SetTone parses with Geometry.Parse whenever the
        /// hero changes state.
        /// </summary>
        private const string TestingIcon =
            "M12 22a10 10 0 1 0 0-20 10 10 0 0 0 0 20z M12 6v6l4 2";
        private const string ProtectedIcon =
            "M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z M9 12l2 2 4-4";
        private const string LeakIcon =
            "M12 2.69l5.66 5.66a8 8 0 1 1-11.31 0z";
        private const string VisibleIcon =
            "M1 12s4-8 11-8 11 8 11 8-4 8-11 8-11-8-11-8z M12 15a3 3 0 1 0 0-6 3 3 0 0 0 0 6z";
        private const string FailedIcon =
            "M12 22a10 10 0 1 0 0-20 10 10 0 0 0 0 20z M12 8v4 M12 16h.01";

        /// <summary>
        /// Used as a one-shot timer: Rerun_Tick stops it before doing anything, so each Start gives
        /// at most one rerun.
        /// </summary>
        private readonly DispatcherTimer _rerun;
        /// <summary>
        /// Created on load and cancelled on unload. A cancelled source cannot be reset, so
        /// Page_Loaded replaces it.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// The most recent result shown, including a made-up failure result. ShowIdle restores it,
        /// and UpdateConnectButton reads its VpnConnected.
        /// </summary>
        private LeakTestResult _last;
        /// <summary>
        /// Lets PhaseChanged ignore notifications that report the same phase again.
        /// </summary>
        private ConnectPhase _lastPhase;
        /// <summary>
        /// True from the start of Run until the service call returns. It blocks overlapping runs
        /// and stops ApplyPlan from enabling RunButton during a test.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Guards against subscribing twice if Loaded fires again before an Unloaded.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// Set only when Connect_Click requested a connection. It is cleared on On, Off, Err or
        /// unload.
        /// </summary>
        private bool _awaitingConnect;

        public LeakTestPage()
        {
            InitializeComponent();

            // A short pause after connecting, so the routing has settled before the test samples it.
            _rerun = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _rerun.Tick += Rerun_Tick;
        }

        /// <summary>
        /// With no source yet, runs get CancellationToken.None, which can never be cancelled.
        /// </summary>
        private CancellationToken Token => _cts == null ? CancellationToken.None : _cts.Token;

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // A source cancelled by an earlier Unloaded is replaced, so runs after returning to
            // the page are not cancelled from the start.
            if (_cts == null || _cts.IsCancellationRequested)
            {
                _cts = new CancellationTokenSource();
            }

            BackButton.Content = SafetyNav.BackLabel(this);

            if (!_subscribed)
            {
                ConnectionStateService.Changed += OnStateChanged;
                SafetyNav.PlanChanged += OnPlanChanged;
                _subscribed = true;
            }

            // Records the phase at load time, so only a real change after loading reaches the rest
            // of PhaseChanged.
            _lastPhase = ConnectionStateService.State;

            // Without a plan the page asks for a refresh and stops here. The task is not awaited;
            // OnPlanChanged runs the test if a later PlanChanged reports a plan.
            if (!ApplyPlan())
            {
                SafetyNav.RefreshPlanAsync();
                return;
            }

            Run();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_subscribed)
            {
                ConnectionStateService.Changed -= OnStateChanged;
                SafetyNav.PlanChanged -= OnPlanChanged;
                _subscribed = false;
            }

            // Stopping the timer prevents a rerun after leaving the page. Cancelling makes any run
            // in flight take its cancelled branch, where IsLoaded is now false, so it shows the
            // idle state instead of restarting.
            _rerun.Stop();
            _awaitingConnect = false;

            try
            {
                _cts?.Cancel();
            }
            catch (AggregateException aggregate)
            {
                // CancellationTokenSource.Cancel can throw AggregateException when registered
                // callbacks throw. Here the exception is logged and not rethrown.
                VpnLog.Write("Leak test cleanup: " + aggregate.Message, "Warning");
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            SafetyNav.Back(this);
        }

        private void Plans_Click(object sender, RoutedEventArgs e)
        {
            SafetyNav.OpenPlans(this);
        }

        // ---------- Plan state ----------

        // Shows the "included with Lanratra" banner and disables running the test when
        // the account has no plan. Returns whether the test can run.
        private bool ApplyPlan()
        {
            bool has = SafetyNav.HasPlan;
            PlanBanner.Visibility = has ? Visibility.Collapsed : Visibility.Visible;

            // During a test the button stays disabled. Show re-enables it from the plan once the
            // result arrives.
            if (!_running)
            {
                RunButton.IsEnabled = has;
            }

            if (!has)
            {
                ConnectButton.Visibility = Visibility.Collapsed;
                HeroDetail.Text = "Leak Test is included with Lanratra plans.";
            }

            return has;
        }

        private void OnPlanChanged(object sender, EventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            // Runs only when a plan is present and no test is in flight. Losing the plan leaves
            // the last result on screen, with the banner shown.
            if (ApplyPlan() && !_running)
            {
                Run();
            }
        }

        // ---------- VPN state ----------

        // ConnectionStateService raises this from a background thread.
        private void OnStateChanged(object sender, EventArgs e)
        {
            // Queues PhaseChanged on the UI thread. PhaseChanged reads the state again instead of
            // using the event, so quick successive events that end on the same phase count as one
            // change.
            Dispatcher.BeginInvoke(new Action(PhaseChanged));
        }

        private void PhaseChanged()
        {
            if (!IsLoaded)
            {
                return;
            }

            ConnectPhase phase = ConnectionStateService.State;
            if (phase == _lastPhase)
            {
                return;
            }

            _lastPhase = phase;

            // For example, Off then Mid then On: Mid only refreshes the button. On clears the
            // pending flag and starts the timer, and about two seconds later Rerun_Tick runs the
            // test.
            if (phase == ConnectPhase.On)
            {
                _awaitingConnect = false;

                // Give the routing a beat to settle before sampling it.
                if (SafetyNav.HasPlan)
                {
                    // Stop before Start resets the countdown, so the sample is taken two seconds
                    // after the latest connect.
                    _rerun.Stop();
                    _rerun.Start();
                }
            }
            else if (_awaitingConnect && (phase == ConnectPhase.Off || phase == ConnectPhase.Err))
            {
                _awaitingConnect = false;

                // A running test will overwrite the detail text with its result, so the failure
                // message is shown only when idle.
                if (!_running)
                {
                    HeroDetail.Text = "Couldn't connect. Try again from the Connect page.";
                }
            }

            UpdateConnectButton();
        }

        private void Rerun_Tick(object sender, EventArgs e)
        {
            // Stopping first makes the timer fire once per start.
            _rerun.Stop();

            if (!IsLoaded)
            {
                return;
            }

            Run();
        }

        // ---------- Running ----------

        private void Run_Click(object sender, RoutedEventArgs e)
        {
            Run();
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            // When already On this simply reruns. Mid is ignored, matching the disabled button.
            // Any other phase requests a toggle and waits for PhaseChanged to react.
            ConnectPhase phase = ConnectionStateService.State;

            if (phase == ConnectPhase.On)
            {
                Run();
            }
            else if (phase != ConnectPhase.Mid)
            {
                _awaitingConnect = true;
                ConnectionStateService.RequestToggle();
                HeroDetail.Text = "Connecting\u2026 the test runs again once you're protected.";
                UpdateConnectButton();
            }
        }

        /// <summary>
        /// An async void method, so the try/catch keeps service exceptions from escaping. The token
        /// is captured up front, so a later replacement of _cts does not change which cancellation
        /// this run observes.
        /// </summary>
        private async void Run()
        {
            if (_running || !SafetyNav.HasPlan)
            {
                return;
            }

            _running = true;
            CancellationToken token = Token;

            ShowTesting();

            LeakTestResult result = null;

            try
            {
                result = await LeakTestService.RunAsync(token);
            }
            catch (Exception ex)
            {
                // Exceptions after cancellation are expected, so they are not logged.
                if (!token.IsCancellationRequested)
                {
                    VpnLog.Write("Leak test failed: " + ex.Message, "Warning");
                }
            }

            // Cleared before branching, so the restart in the cancelled branch gets past the guard
            // at the top.
            _running = false;

            // For example, if the page unloads and loads again while the service call is pending,
            // Page_Loaded's Run returns early because _running is still true. This branch then
            // starts the fresh run.
            if (token.IsCancellationRequested)
            {
                if (IsLoaded && SafetyNav.HasPlan)
                {
                    Run();
                }
                else
                {
                    ShowIdle();
                }

                return;
            }

            // A null result here means the service threw or returned nothing. The made-up failure
            // is shown and stored in _last like a real result.
            if (result == null)
            {
                result = new LeakTestResult
                {
                    Failed = true,
                    VpnConnected = ConnectionStateService.State == ConnectPhase.On,
                    Headline = "Couldn't run the test",
                    Summary = "The test server didn't answer. Check that you're online and try again."
                };
            }

            Show(result);
        }

        private void ShowTesting()
        {
            SetTone("RaisedBrush", "MutedBrush", TestingIcon);

            HeroEyebrow.Text = "Testing";
            HeroEyebrow.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");

            HeroTitle.Text = "Testing\u2026";
            HeroDetail.Text = "This takes a few seconds.";

            // Only the title is named while testing, and no announcement is raised; Show announces
            // the finished result.
            AutomationProperties.SetName(HeroTitle, HeroTitle.Text);

            ConnectButton.Visibility = Visibility.Collapsed;
            RunButton.Content = "Testing\u2026";
            RunButton.IsEnabled = false;
        }

        private void ShowIdle()
        {
            // When a result exists, going idle simply shows it again.
            if (_last != null)
            {
                Show(_last);
                return;
            }

            SetTone("RaisedBrush", "MutedBrush", LeakIcon);

            HeroEyebrow.Text = "Ready";
            HeroEyebrow.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            HeroTitle.Text = "Leak Test";
            HeroDetail.Text = SafetyNav.HasPlan ? "Takes a few seconds." : "Leak Test is included with Lanratra plans.";

            AutomationProperties.SetName(HeroTitle, HeroTitle.Text);

            RunButton.Content = "Run test";
            RunButton.IsEnabled = SafetyNav.HasPlan;
            UpdateConnectButton();
        }

        private void Show(LeakTestResult r)
        {
            // Tone is chosen in priority order: Failed, LeakFound, Unsure, VpnConnected, else
            // amber. For example, LeakFound with VpnConnected true gives the red tone with a "VPN
            // on" eyebrow.
            _last = r;

            string washKey;
            string inkKey;
            string textKey;
            string iconData;

            if (r.Failed)
            {
                washKey = "RaisedBrush";
                inkKey = "MutedBrush";
                textKey = "MutedBrush";
                iconData = FailedIcon;
            }
            else if (r.LeakFound)
            {
                washKey = "RedWashBrush";
                inkKey = "LanratraRedBrush";
                textKey = "RedTextBrush";
                iconData = LeakIcon;
            }
            else if (r.Unsure)
            {
                washKey = "RaisedBrush";
                inkKey = "MutedBrush";
                textKey = "MutedBrush";
                iconData = ProtectedIcon;
            }
            else if (r.VpnConnected)
            {
                washKey = "GreenWashBrush";
                inkKey = "GreenBrush";
                textKey = "GreenBrush";
                iconData = ProtectedIcon;
            }
            else
            {
                washKey = "AmberWashBrush";
                inkKey = "AmberBrush";
                textKey = "AmberBrush";
                iconData = VisibleIcon;
            }

            SetTone(washKey, inkKey, iconData);

            // The eyebrow follows VpnConnected even for failed results.
            HeroEyebrow.Text = r.VpnConnected ? "VPN on" : "VPN off";
            HeroEyebrow.SetResourceReference(TextBlock.ForegroundProperty, textKey);

            HeroTitle.Text = r.Headline ?? string.Empty;
            HeroDetail.Text = r.Summary ?? string.Empty;

            // Title and detail are combined into one name, so Announce reads both.
            AutomationProperties.SetName(HeroTitle, HeroTitle.Text + ". " + HeroDetail.Text);

            RunButton.Content = "Test again";
            RunButton.IsEnabled = SafetyNav.HasPlan;
            UpdateConnectButton();

            // Rows are rebuilt from scratch on every Show. The loop below needs r.Items to be
            // non-null.
            ItemsPanel.Children.Clear();

            foreach (LeakTestItem item in r.Items)
            {
                ItemsPanel.Children.Add(MakeRow(item));
            }

            // The section heading is hidden when no row was added.
            ItemsEyebrow.Visibility = ItemsPanel.Children.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            if (IsLoaded)
            {
                Announce(HeroTitle);
            }
        }

        /// <summary>
        /// For example, with a last result where VpnConnected is false, phase Off and a plan, the
        /// button shows "Connect, then test again". In phase Mid it stays visible but is disabled
        /// and reads "Connecting…".
        /// </summary>
        private void UpdateConnectButton()
        {
            ConnectPhase phase = ConnectionStateService.State;

            // Only worth showing when the test ran while not protected, so it doubles
            // as a way to retry the comparison once the VPN is on.
            bool show = !_running && _last != null && !_last.VpnConnected && phase != ConnectPhase.On
                        && SafetyNav.HasPlan;

            ConnectButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            ConnectButton.IsEnabled = phase != ConnectPhase.Mid;
            ConnectButton.Content = phase == ConnectPhase.Mid
                ? "Connecting\u2026"
                : "Connect, then test again";
        }

        private void SetTone(string washKey, string inkKey, string data)
        {
            HeroBadge.SetResourceReference(Border.BackgroundProperty, washKey);
            HeroIcon.SetResourceReference(Shape.StrokeProperty, inkKey);
            // A new Geometry is parsed on every call.
            HeroIcon.Data = System.Windows.Media.Geometry.Parse(data);
        }

        // Asks a listening screen reader to read the element again.
        private static void Announce(UIElement element)
        {
            // Does nothing when no automation client listens for LiveRegionChanged.
            if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
            {
                return;
            }

            // Reuses the element's existing peer when there is one, otherwise creates one.
            AutomationPeer peer = UIElementAutomationPeer.FromElement(element)
                                  ?? UIElementAutomationPeer.CreatePeerForElement(element);

            if (peer == null)
            {
                return;
            }

            peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }

        // Plain-language name for a result's tone, for the row's screen-reader label.
        private static string StateWord(LeakTestState state)
        {
            // Any state other than the three named ones reads as "not confirmed".
            switch (state)
            {
                case LeakTestState.Good: return "good";
                case LeakTestState.Warning: return "worth a look";
                case LeakTestState.Bad: return "problem";
                default: return "not confirmed";
            }
        }

        /// <summary>
        /// These brush keys match the wording in StateWord: green for good, amber for warning, red
        /// for bad, muted otherwise.
        /// </summary>
        private static string ToneKey(LeakTestState state)
        {
            switch (state)
            {
                case LeakTestState.Good: return "GreenBrush";
                case LeakTestState.Warning: return "AmberBrush";
                case LeakTestState.Bad: return "LanratraRedBrush";
                default: return "MutedBrush";
            }
        }

        // A result row: a readable status mark, the bold name and value, then any
        // plain-language notes, each on its own line beneath.
        private Border MakeRow(LeakTestItem item)
        {
            // The dot is top-aligned with a small top margin, so on a row with several lines it
            // sits beside the title instead of centred.
            var dot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Margin = new Thickness(0, 6, 12, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            dot.SetResourceReference(Shape.FillProperty, ToneKey(item.State));

            var column = new StackPanel();
            // TryFindResource returns null when the key is missing, which leaves the default
            // TextBlock style.
            column.Children.Add(new TextBlock { Text = item.Title, Style = TryFindResource("RowTitle") as Style });

            if (!string.IsNullOrEmpty(item.Value))
            {
                // The value line is only added when present, so rows without a value go straight
                // from title to notes.
                var value = new TextBlock
                {
                    Text = item.Value,
                    Margin = new Thickness(0, 3, 0, 0),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    FontFamily = TryFindResource("PoppinsSemiBold") as System.Windows.Media.FontFamily
                                 ?? new System.Windows.Media.FontFamily("Segoe UI")
                };
                value.SetResourceReference(TextBlock.ForegroundProperty, "QuietInkBrush");
                column.Children.Add(value);
            }

            if (!string.IsNullOrEmpty(item.Detail))
            {
                column.Children.Add(new TextBlock { Text = item.Detail, Style = TryFindResource("RowNote") as Style });
            }

            // Three columns: the dot (auto, column 0 by default), the text (star, taking the
            // remaining width) and an optional chip (auto).
            Grid.SetColumn(column, 1);

            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.Children.Add(dot);
            content.Children.Add(column);

            // Only Warning and Bad get a chip; other states rely on the dot colour and the spoken
            // state word.
            if (item.State == LeakTestState.Warning || item.State == LeakTestState.Bad)
            {
                Border chip = MakeChip(item.State == LeakTestState.Bad ? "Problem" : "Worth a look",
                                       item.State == LeakTestState.Bad);
                Grid.SetColumn(chip, 2);
                content.Children.Add(chip);
            }

            var border = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16, 13, 16, 13),
                Margin = new Thickness(0, 0, 0, 6),
                BorderThickness = new Thickness(1),
                Child = content
            };
            border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");

            // "Network addresses, good. Not confirmed. …" as one phrase, and the word
            // states the result too so it isn't carried by colour alone.
            string readout = string.IsNullOrEmpty(item.Value) || item.Value == "–"
                ? string.Empty
                : item.Value + ". ";

            AutomationProperties.SetName(border,
                item.Title + ", " + StateWord(item.State) + ". " + readout + (item.Detail ?? string.Empty));

            return border;
        }

        /// <summary>
        /// The problem flag picks the red text and wash brushes; otherwise amber is used, matching
        /// the hero's tones.
        /// </summary>
        private Border MakeChip(string text, bool problem)
        {
            var label = new TextBlock
            {
                Text = text,
                FontSize = 11,
                FontFamily = TryFindResource("PoppinsSemiBold") as System.Windows.Media.FontFamily
                             ?? new System.Windows.Media.FontFamily("Segoe UI")
            };
            label.SetResourceReference(TextBlock.ForegroundProperty,
                problem ? "RedTextBrush" : "AmberBrush");

            var chip = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Child = label
            };
            chip.SetResourceReference(Border.BackgroundProperty,
                problem ? "RedWashBrush" : "AmberWashBrush");

            return chip;
        }
    }
}
