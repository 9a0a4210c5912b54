/*
 * Runs a chat page where people ask an assistant called Pilot about their connection and settings,
 * and draws each exchange as a bubble in a scrolling message stack. Typed questions, starter
 * buttons and retry buttons all lead into Ask, which checks the plan and the stored opt-in, may
 * run a quick connection check, and gathers facts from that check and from any link in the
 * question. It then sends the question with recent cloud history to PilotChatService and renders
 * the reply with optional action shortcuts, a retry button, an attribution line and feedback
 * thumbs. The _waiting flag blocks overlapping requests, and _cts is cancelled on unload so
 * unfinished work stops quietly. RefreshState recomputes every banner, card and button after each
 * change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Lanratra.VPN.Services;

namespace Lanratra.VPN.Safety
{
    public partial class AskPilotPage : Page
    {
        /// <summary>
        /// Past cloud exchanges sent as context with each question, held as user and assistant
        /// turns in order and trimmed to the last six entries (three exchanges) after each cloud
        /// reply.
        /// </summary>
        private readonly List<PilotTurn> _history = new List<PilotTurn>();
        /// <summary>
        /// Every Border made by Bubble, kept so ResizeBubbles can reapply the width limit;
        /// HideTyping takes the typing bubble out again when its row is removed.
        /// </summary>
        private readonly List<FrameworkElement> _bubbles = new List<FrameworkElement>();
        /// <summary>
        /// One identifier for this page instance, passed with every question it sends.
        /// </summary>
        private readonly string _conversationId = PilotChatService.NewConversationId();
        /// <summary>
        /// Cancelled in Page_Unloaded; Page_Loaded, Ask and the check action each make a new source
        /// when it is missing or already cancelled, so work started after returning to the page is
        /// not cancelled from the start.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// The wrapped typing-indicator row while one is shown, otherwise null; AddRow inserts new
        /// rows before it and HideTyping removes it.
        /// </summary>
        private FrameworkElement _typing;
        private DispatcherTimer _hintTimer;
        /// <summary>
        /// A question asked before the opt-in was given, held while the consent card is open;
        /// Agree_Click sends it and NotNow_Click puts it back into an empty input box.
        /// </summary>
        private string _pendingQuestion;
        /// <summary>
        /// True from the start of a request in Ask or the check action until its finally block
        /// runs; it blocks a second request and disables the starters and send button.
        /// </summary>
        private bool _waiting;
        /// <summary>
        /// Set on the first load so loading the same page instance again does not add a second
        /// greeting.
        /// </summary>
        private bool _greeted;
        /// <summary>
        /// Forces the consent card open even after a choice was already made, which is how
        /// TurnOn_Click brings it back; each consent choice clears it.
        /// </summary>
        private bool _consentOpen;

        // Sparkle mark shown on Pilot's avatar.
        private const string SparkleIcon = "M12 3 L13.9 8.6 L19.5 10.5 L13.9 12.4 L12 18 L10.1 12.4 L4.5 10.5 L10.1 8.6 Z " +
                                           "M19 15 L19.8 17.2 L22 18 L19.8 18.8 L19 21 L18.2 18.8 L16 18 L18.2 17.2 Z";

        // Thumbs up and thumbs down marks for answer feedback.
        private const string ThumbUpIcon = "M7 10 L7 22 M15 5.88 L14 10 L19.83 10 A2 2 0 0 1 21.75 12.56 L19.42 20.56 A2 2 0 0 1 17.5 22 L4 22 A2 2 0 0 1 2 20 L2 12 A2 2 0 0 1 4 10 L6.76 10 A2 2 0 0 0 8.55 8.89 L12 2 A3.13 3.13 0 0 1 15 5.88 Z";
        private const string ThumbDownIcon = "M17 14 L17 2 M9 18.12 L10 14 L4.17 14 A2 2 0 0 1 2.25 11.44 L4.58 3.44 A2 2 0 0 1 6.5 2 L20 2 A2 2 0 0 1 22 4 L22 12 A2 2 0 0 1 20 14 L17.24 14 A2 2 0 0 0 15.45 15.11 L12 22 A3.13 3.13 0 0 1 9 18.12 Z";

        public AskPilotPage()
        {
            InitializeComponent();
            // The bubble width limit depends on the scroll viewer's width, so every resize
            // recomputes it for all bubbles.
            ThreadScroll.SizeChanged += (s, e) => ResizeBubbles();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            BackButton.Content = SafetyNav.BackLabel(this);
            // Removing before adding leaves one handler on the static event however many times the
            // page is loaded.
            SafetyNav.PlanChanged -= OnPlanChanged;
            SafetyNav.PlanChanged += OnPlanChanged;
            // Page_Unloaded cancels the source, so a page shown again needs a new one before
            // anything can be asked.
            if (_cts == null || _cts.IsCancellationRequested)
            {
                _cts = new CancellationTokenSource();
            }
            if (!_greeted)
            {
                _greeted = true;
                // The greeting is added only on the first load of this instance.
                AddPilotBubble(Greeting(), null, false, null, null);
            }
            RefreshState();
            ScrollDown();
            // Without a known plan a refresh is started and not awaited; its result arrives
            // through PlanChanged, which reruns RefreshState.
            if (!SafetyNav.HasPlan)
            {
                SafetyNav.RefreshPlanAsync();
            }
            if (CanAsk())
            {
                // Focus is posted at Input priority so it runs after the page has finished
                // loading, and only when asking is possible.
                Dispatcher.BeginInvoke(new Action(() => Input.Focus()), DispatcherPriority.Input);
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stops plan updates while off screen. Cancelling the token makes an Ask or check in
            // progress end through its cancellation path without adding a bubble, and _waiting is
            // cleared here so a returning visitor is not blocked.
            SafetyNav.PlanChanged -= OnPlanChanged;
            if (_cts != null)
            {
                _cts.Cancel();
            }
            HideTyping();
            HideBusyHint();
            _waiting = false;
        }

        private void OnPlanChanged(object sender, EventArgs e)
        {
            RefreshState();
        }

        private static string Greeting()
        {
            // The in-memory report wins; otherwise facts saved with the last check are used, but
            // only if that check is under 24 hours old. A score of -1 means no usable score.
            PilotReport last = PilotService.LastReport;
            int score = -1;
            string headline = null;
            if (last != null)
            {
                score = last.Score;
                headline = last.Headline;
            }
            else
            {
                SafetyData d = SafetyStore.Data;
                if (d.LastCheckUtc.HasValue &&
                    DateTime.UtcNow - d.LastCheckUtc.Value < TimeSpan.FromHours(24) &&
                    d.LastFacts != null)
                {
                    object rawScore, rawHeadline;
                    if (d.LastFacts.TryGetValue("score", out rawScore) &&
                        d.LastFacts.TryGetValue("headline", out rawHeadline))
                    {
                        try
                        {
                            // The stored score is an object, so Convert turns any convertible
                            // value into an int; a value it rejects throws, resets score to -1 and
                            // selects the plain greeting.
                            score = Convert.ToInt32(rawScore, CultureInfo.InvariantCulture);
                            headline = rawHeadline as string;
                        }
                        catch (Exception)
                        {
                            score = -1;
                        }
                    }
                }
            }
            // Both a score and a headline are needed; a score of 0 still counts because the test
            // is >= 0. For example, 82 with the headline "Looks good" gives "…Your connection
            // scored 82/100: Looks good. Ask me anything…".
            if (score >= 0 && !string.IsNullOrEmpty(headline))
            {
                return "Hi, I'm Pilot. Your connection scored " + score.ToString(CultureInfo.CurrentCulture) +
                       "/100: " + headline + ". Ask me anything about it, or about your Lanratra settings.";
            }
            return "Hi, I'm Pilot. Ask me about your connection, Wi-Fi safety or any Lanratra setting.";
        }

        private bool CanAsk()
        {
            // Sending questions needs both a plan and the stored SmarterPilot opt-in.
            return SafetyNav.HasPlan && SafetyStore.Data.SmarterPilot;
        }

        private void RefreshState()
        {
            bool plan = SafetyNav.HasPlan;
            SafetyData d = SafetyStore.Data;
            // With a plan and the opt-in off, the card shows if the opt-in was never asked or
            // TurnOn reopened it. For example, SmarterPilot false and SmarterPilotAsked false show
            // the card and hide the composer; after Not now, Asked is true, so the card hides and
            // OffNotice shows. Without a plan, only PlanBanner of these three is visible.
            bool needsConsent = plan && !d.SmarterPilot && (!d.SmarterPilotAsked || _consentOpen);
            PlanBanner.Visibility = plan ? Visibility.Collapsed : Visibility.Visible;
            ConsentCard.Visibility = needsConsent ? Visibility.Visible : Visibility.Collapsed;
            OffNotice.Visibility = plan && d.SmarterPilotAsked && !d.SmarterPilot && !needsConsent
                ? Visibility.Visible : Visibility.Collapsed;
            Composer.Visibility = needsConsent ? Visibility.Collapsed : Visibility.Visible;
            AiNote.Visibility = plan && d.SmarterPilot ? Visibility.Visible : Visibility.Collapsed;

            // The box stays focusable while Pilot is answering, so someone who
            // presses Enter to ask anyway gets an explanation instead of a key
            // that appears to do nothing.
            bool available = plan && !_waiting;
            Input.IsEnabled = plan;
            Starters.IsEnabled = available;
            // Send needs non-blank text, matching the trim in SendTyped, so whitespace-only input
            // keeps it disabled.
            SendButton.IsEnabled = available && Input.Text.Trim().Length > 0;
            // The placeholder uses the untrimmed length, so it hides as soon as anything, even a
            // space, is typed.
            InputPlaceholder.Visibility = Input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // RefreshState runs in Ask's finally block, so clearing the hint here means it never
            // outlives the answer it referred to.
            if (!_waiting) HideBusyHint();
        }

        private void ShowConsent()
        {
            // _consentOpen makes needsConsent true even when SmarterPilotAsked is already set.
            _consentOpen = true;
            RefreshState();
            ScrollDown();
            // Posted at Input priority so the card is visible and laid out before its button takes
            // focus.
            Dispatcher.BeginInvoke(new Action(() => AgreeButton.Focus()), DispatcherPriority.Input);
        }

        private void FocusInput()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Checked when the posted call runs, since the page may have unloaded or the
                // opt-in changed in between.
                if (IsLoaded && CanAsk()) Input.Focus();
            }), DispatcherPriority.Input);
        }

        private void Input_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshState();
        }

        private void Input_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Shift+Enter is not handled here; plain Enter is always marked handled, and it either
            // sends or explains why it can't.
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                if (_waiting)
                {
                    ShowBusyHint();
                }
                else
                {
                    SendTyped();
                }
            }
        }

        // Pressing Enter while an answer is in flight says why nothing is
        // sent, and the hint clears itself a few seconds later.
        private void ShowBusyHint()
        {
            BusyHint.Visibility = Visibility.Visible;
            // Posted at Loaded priority so the hint is on screen before the screen reader is told
            // about it.
            Dispatcher.BeginInvoke(new Action(() => Announce(BusyHintText)), DispatcherPriority.Loaded);
            // The timer is made once and reused. Stopping and starting restarts the 3-second
            // count, so repeated Enter presses keep the hint up until 3 seconds after the last
            // one.
            if (_hintTimer == null)
            {
                _hintTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                _hintTimer.Tick += (s, e) => { HideBusyHint(); };
            }
            _hintTimer.Stop();
            _hintTimer.Start();
        }

        private void HideBusyHint()
        {
            // Stopping the timer keeps a pending tick from firing after the hint is already gone.
            if (_hintTimer != null) _hintTimer.Stop();
            BusyHint.Visibility = Visibility.Collapsed;
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            SendTyped();
        }

        private void SendTyped()
        {
            string q = Input.Text.Trim();
            // These are the same guards Ask uses, checked before the box is cleared so a refused
            // send leaves the text in place.
            if (q.Length == 0 || _waiting || !SafetyNav.HasPlan) return;
            // Cleared before Ask so the question can't be sent twice; if the opt-in is needed, Ask
            // keeps it in _pendingQuestion and NotNow_Click can restore it.
            Input.Text = "";
            Ask(q);
        }

        private void Starter_Click(object sender, RoutedEventArgs e)
        {
            Button b = sender as Button;
            // The button's text is the question; it goes through Ask so the same plan, busy and
            // opt-in guards apply.
            if (b != null) Ask(b.Content as string);
        }

        private void Agree_Click(object sender, RoutedEventArgs e)
        {
            SafetyData d = SafetyStore.Data;
            d.SmarterPilot = true;
            d.SmarterPilotAsked = true;
            // Both flags are saved so the card does not return on later visits. The pending
            // question is then replayed through Ask, which now passes its opt-in check.
            SafetyStore.Save();
            _consentOpen = false;
            RefreshState();
            FocusInput();
            if (!string.IsNullOrEmpty(_pendingQuestion))
            {
                string q = _pendingQuestion;
                _pendingQuestion = null;
                Ask(q);
            }
        }

        private void NotNow_Click(object sender, RoutedEventArgs e)
        {
            SafetyData d = SafetyStore.Data;
            d.SmarterPilot = false;
            d.SmarterPilotAsked = true;
            SafetyStore.Save();
            _consentOpen = false;
            // The held question is restored only into an empty box, so text typed in the meantime
            // is kept, and the caret goes to the end for editing.
            if (!string.IsNullOrEmpty(_pendingQuestion) && Input.Text.Length == 0)
            {
                Input.Text = _pendingQuestion;
                Input.CaretIndex = Input.Text.Length;
            }
            // Cleared either way, so a later Agree does not send a question from before Not now.
            _pendingQuestion = null;
            RefreshState();
            ScrollDown();
        }

        private void TurnOn_Click(object sender, RoutedEventArgs e)
        {
            ShowConsent();
        }

        private void TurnOff_Click(object sender, RoutedEventArgs e)
        {
            SafetyData d = SafetyStore.Data;
            // Marking the choice as asked makes RefreshState show OffNotice instead of the consent
            // card.
            d.SmarterPilot = false;
            d.SmarterPilotAsked = true;
            SafetyStore.Save();
            _consentOpen = false;
            RefreshState();
            ScrollDown();
        }

        private async void Ask(string question, bool again = false)
        {
            // When again is true the question comes from a retry button and its user bubble
            // already exists.
            string q = PilotChatService.ClipQuestion(question);
            // The guards apply to the clipped question, so one that clips to nothing is dropped.
            if (q.Length == 0 || _waiting || !SafetyNav.HasPlan) return;
            if (!SafetyStore.Data.SmarterPilot)
            {
                // Nothing is sent yet: the question waits for Agree or Not now.
                _pendingQuestion = q;
                ShowConsent();
                return;
            }

            if (_cts == null || _cts.IsCancellationRequested)
            {
                _cts = new CancellationTokenSource();
            }
            // Captured once so replacing _cts later does not change which token this request
            // watches.
            CancellationToken token = _cts.Token;
            if (!again)
            {
                AddUserBubble(q);
            }
            // Set after the user bubble and before the first await, so _waiting is already true
            // when Ask hands control back to its caller; Retry_Click relies on this.
            _waiting = true;
            RefreshState();

            try
            {
                // Pilot reasons from a real check whenever it can, so a quick
                // check runs first when no recent result is known. A check
                // that fails is logged and the answer still comes.
                if (NeedsQuickCheck())
                {
                    // The check's report is not used directly; CurrentFacts is read after it.
                    ShowTyping("Checking your connection…");
                    try
                    {
                        await PilotService.RunAsync(null, true, token).ConfigureAwait(true);
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested)
                    {
                        // The check was stopped by something other than
                        // leaving this page: answer from what is known.
                    }
                    catch (Exception check) when (!(check is OperationCanceledException))
                    {
                        VpnLog.Write("Pilot quick check failed: " + check.Message, "Warning");
                    }
                }
                // A cancellation from leaving the page passed through the filters above; this line
                // also catches one that arrives just after the check, before the chat service is
                // called.
                token.ThrowIfCancellationRequested();

                ShowTyping("Thinking…");
                var facts = PilotService.CurrentFacts();
                AddLinkFacts(facts, q);
                // A copy is passed so adding this exchange to _history after the reply does not
                // change the list the service received.
                List<PilotTurn> history = _history.ToList();
                PilotReply reply = await PilotChatService.AskAsync(
                    q, history, facts,
                    _conversationId, token).ConfigureAwait(true);
                // Leaving the page during the call ends here without a bubble; the finally block
                // still clears _waiting.
                if (token.IsCancellationRequested) return;
                HideTyping();
                if (reply.FromCloud)
                {
                    // Only cloud replies enter history, so local or failure text is never sent
                    // back as context. The oldest turns go first: after a fourth exchange, the
                    // first user and assistant turns are dropped, leaving six.
                    _history.Add(PilotTurn.User(q));
                    _history.Add(PilotTurn.Assistant(reply.Text));
                    while (_history.Count > 6) _history.RemoveAt(0);
                }
                // A failed attempt keeps the question on its bubble so it can
                // be retried in place instead of being typed again.
                AddPilotBubble(reply.Text, reply.Actions, reply.FromCloud, reply.Id,
                    reply.Retry ? q : null);
            }
            catch (OperationCanceledException)
            {
                // The page was left while Pilot was answering.
            }
            catch (Exception ex)
            {
                // Any other failure is logged and leaves a bubble carrying the question as a
                // retry.
                VpnLog.Write("Ask Pilot page failed: " + ex.Message, "Warning");
                HideTyping();
                AddPilotBubble("Pilot couldn't answer just now. Please ask again in a moment.", null, false, null, q);
            }
            finally
            {
                _waiting = false;
                RefreshState();
                // Focus returns to the box only if the page is still shown and asking is allowed.
                if (CanAsk() && IsLoaded) Input.Focus();
            }
        }

        private void Retry_Click(object sender, RoutedEventArgs e)
        {
            Button b = sender as Button;
            string q = b != null ? b.Tag as string : null;
            // Tag holds the original question; a click is ignored while another answer is pending.
            if (q == null || _waiting) return;
            Ask(q, true);
            // Ask returns at its first await with _waiting already set if it started a request.
            // Only then is the retry button removed, so a retry that was turned away, for example
            // to show the consent card, keeps its button.
            if (_waiting)
            {
                Panel owner = b.Parent as Panel;
                if (owner != null) owner.Children.Remove(b);
            }
        }

        // True when Pilot needs a fresh measurement before it answers: one
        // already running, or nothing recorded in the last half hour.
        private static bool NeedsQuickCheck()
        {
            // A check in progress also counts, so Ask goes through RunAsync before answering.
            if (PilotService.Running) return true;
            // An in-memory report counts as fresh whatever its age. Only without one does the
            // stored time matter: a check 40 minutes ago triggers a new one, but one 20 minutes
            // ago does not.
            if (PilotService.LastReport != null) return false;
            DateTime? lastChecked = SafetyStore.Data.LastCheckUtc;
            return !lastChecked.HasValue || DateTime.UtcNow - lastChecked.Value > TimeSpan.FromMinutes(30);
        }

        // A question that names a link carries a safety screen of that link
        // into the prompt.
        private static void AddLinkFacts(Dictionary<string, object> facts, string question)
        {
            try
            {
                // Inspect receives the whole question text; a null result leaves the facts
                // untouched.
                LinkReport link = LinkCheckService.Inspect(question);
                if (link == null) return;
                if (!string.IsNullOrWhiteSpace(link.Host)) facts["linkChecked"] = link.Host;
                if (!string.IsNullOrWhiteSpace(link.Verdict)) facts["linkVerdict"] = link.Verdict;
                // Blank findings are dropped. For example, "A", "" and "B" become "A; B", and an
                // empty or missing list is sent as "none" rather than leaving the key out.
                List<string> findings = link.Findings != null
                    ? link.Findings.Where(f => !string.IsNullOrWhiteSpace(f)).ToList()
                    : new List<string>();
                facts["linkFindings"] = findings.Count > 0 ? string.Join("; ", findings) : "none";
            }
            catch (Exception ex)
            {
                // A failed screen only loses the link facts; the question is still asked.
                VpnLog.Write("Ask Pilot link check failed: " + ex.Message, "Warning");
            }
        }

        private double BubbleMaxWidth()
        {
            double availableWidth = ThreadScroll.ActualWidth;
            // Before layout the width is 0, which falls into the fixed 520 case; otherwise the
            // limit is 78% rounded down, so 900 gives 702.
            if (availableWidth <= 160) return 520;
            return Math.Floor(availableWidth * 0.78);
        }

        private void ResizeBubbles()
        {
            double limit = BubbleMaxWidth();
            foreach (var bubble in _bubbles)
            {
                bubble.MaxWidth = limit;
            }
        }

        private Border Bubble(string text, bool mine, bool selectable)
        {
            // A TextBox instead of a TextBlock means the same answer can be
            // selected, copied and spoken by Narrator instead of forcing Pilot
            // to be asked again or a word to be re-typed.
            FrameworkElement content;
            if (selectable)
            {
                var box = new TextBox
                {
                    Text = text ?? "",
                    Style = (Style)FindResource("AnswerText"),
                };
                AutomationProperties.SetName(box, "Pilot's answer");
                // The polite live setting lets a screen reader read the answer when Announce
                // raises LiveRegionChanged, without cutting into speech already under way.
                AutomationProperties.SetLiveSetting(box, AutomationLiveSetting.Polite);
                content = box;
            }
            else
            {
                var text0 = new TextBlock
                {
                    Text = text ?? "",
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13.5,
                    LineHeight = 20,
                };
                text0.SetResourceReference(TextBlock.FontFamilyProperty, "PoppinsRegular");
                // User bubbles get white text on the red brush; the other brushes are resource
                // references, so theme changes apply to existing bubbles.
                if (mine) text0.Foreground = Brushes.White;
                else text0.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");
                content = text0;
            }

            var bubble = new Border
            {
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(14, 10, 14, 10),
                Child = content,
                MaxWidth = BubbleMaxWidth(),
            };
            if (mine)
            {
                bubble.SetResourceReference(Border.BackgroundProperty, "LanratraRedBrush");
            }
            else
            {
                bubble.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
                bubble.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
                bubble.BorderThickness = new Thickness(1);
            }
            // The name lets screen readers say who sent each bubble.
            AutomationProperties.SetName(bubble, (mine ? "You: " : "Pilot: ") + text);
            // Every bubble, typing bubbles included, is registered for resizing.
            _bubbles.Add(bubble);
            return bubble;
        }

        // Tells Narrator a new message has arrived, without the screen reader
        // having to be pointed at this page. The element's own peer only
        // exists once a listener has asked for it, so a fresh one stands in
        // when none exists yet.
        private static void Announce(UIElement element)
        {
            // Nothing is done unless some assistive client listens for live region events.
            if (element == null || !AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged)) return;
            AutomationPeer peer = UIElementAutomationPeer.FromElement(element)
                ?? UIElementAutomationPeer.CreatePeerForElement(element);
            if (peer != null) peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }

        private FrameworkElement WithAvatar(FrameworkElement content)
        {
            var avatar = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(15),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 10, 0),
            };
            avatar.SetResourceReference(Border.BackgroundProperty, "RedWashBrush");
            var spark = new Path
            {
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                Data = Geometry.Parse(SparkleIcon),
            };
            spark.SetResourceReference(Shape.FillProperty, "LanratraRedBrush");
            avatar.Child = spark;

            // The avatar sits in the auto-width first column and the content in the star column,
            // so the content takes the remaining width.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                },
                Children = { avatar },
            };
            Grid.SetColumn(content, 1);
            grid.Children.Add(content);
            return grid;
        }

        private void AddRow(FrameworkElement content, bool mine)
        {
            content.HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            content.Margin = new Thickness(0, 0, 0, 12);
            // Inserting before the typing row keeps the indicator below the newest message.
            if (_typing != null && Messages.Children.Contains(_typing))
            {
                Messages.Children.Insert(Messages.Children.IndexOf(_typing), content);
            }
            else
            {
                Messages.Children.Add(content);
            }
            ScrollDown();
        }

        private void AddUserBubble(string text)
        {
            // User bubbles use a plain TextBlock and are aligned right by AddRow.
            AddRow(Bubble(text, true, false), true);
        }

        private void AddPilotBubble(string text, IList<string> actions, bool fromCloud, string id, string retry)
        {
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
            Border answer = Bubble(text, false, true);
            answer.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(answer);
            if (actions != null)
            {
                foreach (string key in actions)
                {
                    // Keys that ActionTitle can't name get no button.
                    string title = ActionTitle(key);
                    if (title == null) continue;
                    // A shortcut to a page that has since changed is not offered.
                    PilotAction action;
                    if (PilotService.TryParseAction(key, out action) && !PilotService.StillUseful(action)) continue;
                    var button = new Button
                    {
                        Content = title,
                        Tag = key,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0, 8, 0, 0),
                    };
                    button.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
                    // Only the kill switch shortcut carries a tooltip.
                    if (key == "killSwitch")
                    {
                        button.ToolTip =
                            "If the VPN drops, Lanratra blocks the internet until it reconnects, " +
                            "so nothing leaves this PC unprotected.";
                    }
                    button.Click += Action_Click;
                    stack.Children.Add(button);
                }
            }
            if (!string.IsNullOrEmpty(retry))
            {
                var again = new Button
                {
                    Content = "Ask again",
                    Tag = retry,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 8, 0, 0),
                };
                again.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
                again.Click += Retry_Click;
                stack.Children.Add(again);
            }
            // The attribution line appears only on cloud answers, and the thumbs only when the
            // reply carries an id to vote on.
            if (fromCloud)
            {
                var credit = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(2, 8, 0, 0),
                };
                var attribution = new TextBlock
                {
                    Text = "Answered with Claude by Anthropic",
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                attribution.SetResourceReference(TextBlock.FontFamilyProperty, "PoppinsMedium");
                attribution.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                credit.Children.Add(attribution);
                if (!string.IsNullOrEmpty(id))
                {
                    credit.Children.Add(Thumb(ThumbUpIcon, "Helpful", true, id));
                    credit.Children.Add(Thumb(ThumbDownIcon, "Not helpful", false, id));
                }
                stack.Children.Add(credit);
            }
            AddRow(WithAvatar(stack), false);
            // The answer's TextBox, not its border, is announced, since it carries the answer name
            // and live setting.
            UIElement answerText = answer.Child;
            // Posted at Loaded priority so the new row is in the tree before the event is raised.
            Dispatcher.BeginInvoke(new Action(() => Announce(answerText)), DispatcherPriority.Loaded);
        }

        private Button Thumb(string icon, string label, bool helpful, string id)
        {
            // The parsed icon rides in Tag, and the reply id with the vote in DataContext, which
            // Feedback_Click reads back.
            var button = new Button
            {
                Tag = Geometry.Parse(icon),
                ToolTip = label,
                DataContext = new KeyValuePair<string, bool>(id, helpful),
                VerticalAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetName(button, label);
            button.SetResourceReference(FrameworkElement.StyleProperty, "ThumbButton");
            button.Click += Feedback_Click;
            return button;
        }

        private async void Feedback_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null || !(button.DataContext is KeyValuePair<string, bool>)) return;
            var vote = (KeyValuePair<string, bool>)button.DataContext;
            var stack = button.Parent as StackPanel;
            if (stack != null)
            {
                // ToList takes a snapshot because Children can't be changed while it is being
                // enumerated. Removing both thumbs allows one vote per answer.
                foreach (var control in stack.Children.OfType<Button>().ToList())
                {
                    stack.Children.Remove(control);
                }
                var thanks = new TextBlock
                {
                    Text = vote.Value ? " · Thanks!" : " · Thanks, we'll use this to improve Pilot.",
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                thanks.SetResourceReference(TextBlock.FontFamilyProperty, "PoppinsMedium");
                thanks.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                stack.Children.Add(thanks);
            }
            // The thanks text is already shown before the vote is sent.
            await PilotChatService.SendFeedbackAsync(vote.Key, vote.Value, null).ConfigureAwait(true);
        }

        private static string ActionTitle(string key)
        {
            // runCheck is run by this page rather than by PilotService.Perform, so its title is
            // given here.
            if (key == "runCheck") return "Check my connection";
            PilotAction action;
            if (!PilotService.TryParseAction(key, out action)) return null;
            return PilotService.TitleFor(action, PilotService.LastReport);
        }

        private async void Action_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            string key = button != null ? button.Tag as string : null;
            if (key == null) return;

            if (key == "runCheck")
            {
                // The check shares _waiting with Ask, so a check and a question never run
                // together.
                if (_waiting) return;
                button.IsEnabled = false;
                if (_cts == null || _cts.IsCancellationRequested)
                {
                    _cts = new CancellationTokenSource();
                }
                CancellationToken token = _cts.Token;
                // finished stays false on cancellation, failure or a null report, which re-enables
                // the button so the check can be tried again; after a report the button stays
                // disabled.
                bool finished = false;
                _waiting = true;
                RefreshState();
                ShowTyping("Checking your connection…");
                try
                {
                    PilotReport report =
                        await PilotService.RunAsync(null, true, token).ConfigureAwait(true);
                    HideTyping();
                    if (report != null)
                    {
                        finished = true;
                        // For example, a score of 64 gives "Done. Your connection scored 64/100: "
                        // followed by the headline, a period and the recommendation.
                        AddPilotBubble("Done. Your connection scored " +
                                       report.Score.ToString(CultureInfo.CurrentCulture) + "/100: " + report.Headline +
                                       ". " + report.Recommendation, null, false, null, null);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    VpnLog.Write("Pilot quick check failed: " + ex.Message, "Warning");
                    HideTyping();
                    AddPilotBubble("Pilot couldn't finish the check. Try again in a moment.", null, false, null, null);
                }
                finally
                {
                    _waiting = false;
                    if (!finished) button.IsEnabled = true;
                    RefreshState();
                }
                return;
            }

            PilotAction action;
            if (!PilotService.TryParseAction(key, out action)) return;
            bool ok;
            try
            {
                // Perform receives the last report; an exception becomes a failure toast and
                // leaves the button unchanged.
                ok = PilotService.Perform(action, PilotService.LastReport);
            }
            catch (Exception ex)
            {
                VpnLog.Write("Ask Pilot action failed: " + ex.Message, "Warning");
                ToastService.Show("Pilot couldn't do that. Try again in a moment.", false);
                return;
            }
            if (ok) return;
            button.Content = "Done";
            button.IsEnabled = false;
            ToastService.Show(PilotService.DoneText(action), false);
        }

        private void ShowTyping(string text)
        {
            // Only one indicator exists at a time, so any old one is removed first.
            HideTyping();
            Border bubble = Bubble(text, false, false);
            // The system's client-area animation setting is respected. With it on, the bubble
            // pulses from 0.95 to 0.45 opacity and back, 800 ms each way, so one cycle takes 1.6
            // s; with it off, the bubble stays at 0.7.
            if (SystemParameters.ClientAreaAnimation)
            {
                bubble.BeginAnimation(OpacityProperty, new DoubleAnimation
                {
                    From = 0.95,
                    To = 0.45,
                    Duration = TimeSpan.FromMilliseconds(800),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                });
            }
            else
            {
                bubble.Opacity = 0.7;
            }
            FrameworkElement wrapped = WithAvatar(bubble);
            wrapped.HorizontalAlignment = HorizontalAlignment.Left;
            wrapped.Margin = new Thickness(0, 0, 0, 12);
            // Added directly rather than through AddRow so it always goes to the end of the stack.
            _typing = wrapped;
            Messages.Children.Add(wrapped);
            ScrollDown();
        }

        private void HideTyping()
        {
            if (_typing == null) return;
            // The typing bubble sits inside the avatar grid, so it is found by walking up the
            // logical tree from each registered bubble.
            FrameworkElement inner = _bubbles.LastOrDefault(b => IsInside(b, _typing));
            if (inner != null)
            {
                // Passing null clears the endless opacity animation before the bubble is dropped.
                inner.BeginAnimation(OpacityProperty, null);
                _bubbles.Remove(inner);
            }
            Messages.Children.Remove(_typing);
            _typing = null;
        }

        private static bool IsInside(FrameworkElement child, FrameworkElement parent)
        {
            DependencyObject current = child;
            while (current != null)
            {
                if (current == parent) return true;
                // Logical parents match the Children collections used to build each row.
                current = LogicalTreeHelper.GetParent(current);
            }
            return false;
        }

        private void ScrollDown()
        {
            // Posted at Loaded priority so the scroll runs after the new row has been measured;
            // otherwise ScrollToEnd could stop short of it.
            Dispatcher.BeginInvoke(new Action(() => ThreadScroll.ScrollToEnd()), DispatcherPriority.Loaded);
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
