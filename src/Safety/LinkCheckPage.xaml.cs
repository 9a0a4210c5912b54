using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Lanratra.VPN.Services;

namespace Lanratra.VPN.Safety
{
    /// <summary>
    /// Check a link before you open it.
    ///
    /// The verdict comes from <see cref="LinkCheckService"/> on this device.
    /// When the member has turned Smarter Pilot on, Pilot is asked as well and
    /// its view is added beneath; it can raise the verdict but never soften it.
    /// </summary>
    public partial class LinkCheckPage : Page
    {
        // Two chain links.
        private const string LinkIcon =
            "M10 13a5 5 0 0 0 7.54.54l3-3a5 5 0 0 0-7.07-7.07l-1.72 1.71 " +
            "M14 11a5 5 0 0 0-7.54-.54l-3 3a5 5 0 0 0 7.07 7.07l1.71-1.71";

        /// <summary>
        /// Icons are path data drawn as strokes only, since the Path has no fill. Geometry.Parse in
        /// SetTone reads them.
        /// </summary>
        private const string SafeIcon =
            "M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z M9 12l2 2 4-4";

        private const string CarefulIcon =
            "M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z " +
            "M12 9v4 M12 17h.01";

        private const string DangerIcon =
            "M7.86 2h8.28L22 7.86v8.28L16.14 22H7.86L2 16.14V7.86L7.86 2z M15 9l-6 6 M9 9l6 6";

        private const string UnknownIcon =
            "M12 22a10 10 0 1 0 0-20 10 10 0 0 0 0 20z " +
            "M9.09 9a3 3 0 0 1 5.83 1c0 2-3 3-3 3 M12 17h.01";

        // The word a row carries for each rank.
        private const string Good = "good";
        /// <summary>
        /// Rows with a null word get neither a chip nor a word in their spoken name.
        /// </summary>
        private const string WorthALook = "worth a look";
        private const string Problem = "problem";

        private CancellationTokenSource _cts;
        private LinkReport _report;
        /// <summary>
        /// The rank the card currently shows. After Pilot it can be higher than
        /// Rank(_report.Verdict), which ConsentOff_Click relies on to put the card back.
        /// </summary>
        private int _shownRank;
        /// <summary>
        /// Bumped whenever a pending Pilot reply must be thrown away: a new report, switching Pilot
        /// off, unload, or a newer ask.
        /// </summary>
        private int _generation;
        private bool _revealing;
        private bool _revealFailed;
        private bool _invalid;
        private bool _subscribed;

        /// <summary>
        /// Rows Pilot adds below the on-device findings.
        /// </summary>
        private readonly List<UIElement> _extraRows = new List<UIElement>();

        // A link handed in when the page was created, held until the plan has
        // loaded.
        private string _initialLink;

        public LinkCheckPage()
        {
            InitializeComponent();
        }

        public LinkCheckPage(string link) : this()
        {
            _initialLink = link;
        }

        /// <summary>
        /// Before the first load there is no source, and requests get a token that never cancels.
        /// </summary>
        private CancellationToken Token => _cts?.Token ?? CancellationToken.None;

        // --- Lifecycle ----------------------------------------------------

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Unload cancels the source, so a page that is navigated back to needs a fresh one;
            // otherwise every later request would start already cancelled.
            if (_cts == null || _cts.IsCancellationRequested)
                _cts = new CancellationTokenSource();

            BackButton.Content = SafetyNav.BackLabel(this);

            // Loaded can fire more than once for the same page, and the flag keeps PlanChanged
            // from being handled twice.
            if (!_subscribed)
            {
                SafetyNav.PlanChanged += OnPlanChanged;
                _subscribed = true;
            }

            ApplyPlan();
            // Without a plan the form stays disabled. Start runs later from OnPlanChanged once the
            // plan arrives.
            if (!SafetyNav.HasPlan) SafetyNav.RefreshPlanAsync();
            else Start();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_subscribed)
            {
                SafetyNav.PlanChanged -= OnPlanChanged;
                _subscribed = false;
            }
            // Bumping the generation makes any Pilot reply still in flight discard itself.
            // Clearing _revealing lets Reveal run again if the page is loaded once more.
            _generation++;
            _revealing = false;
            // The "checking" row would otherwise stay forever, since the reply that replaces it is
            // now dropped.
            if (_extraRows.Count > 0)
            {
                _extraRows.Clear();
                RenderFindings();
            }
            // Cancel runs registered callbacks and wraps their exceptions in AggregateException.
            // Unload logs them instead of failing.
            try { _cts?.Cancel(); }
            catch (AggregateException ex) { VpnLog.Write("Link Check cleanup: " + ex.Message, "Warning"); }
        }

        // The plan can arrive while this page is open; the form comes back and
        // everything typed is still there.
        private void OnPlanChanged(object sender, EventArgs e)
        {
            // The event can arrive when the page is not on screen; the next Loaded applies the
            // plan anyway.
            if (!IsLoaded) return;
            ApplyPlan();
            if (SafetyNav.HasPlan) Start();
        }

        private void ApplyPlan()
        {
            bool hasPlan = SafetyNav.HasPlan;
            PlanBanner.Visibility = hasPlan ? Visibility.Collapsed : Visibility.Visible;
            LinkBox.IsEnabled = hasPlan;
            PasteButton.IsEnabled = hasPlan;
            CheckButton.IsEnabled = hasPlan;
            UpdateConsent();
        }

        // Run a link that arrived first, otherwise leave the cursor where the
        // member was already working (the plan arriving late must not yank
        // it out of their hand mid-typing).
        private void Start()
        {
            if (!string.IsNullOrWhiteSpace(_initialLink))
            {
                LinkBox.Text = _initialLink;
                // Cleared so a later plan change or reload does not run the handed-in link again.
                _initialLink = null;
                RunCheck();
            }
            else if (_report == null)
            {
                LinkBox.Focus();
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

        // --- Form ---------------------------------------------------------

        private void LinkBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            LinkPlaceholder.Visibility = string.IsNullOrEmpty(LinkBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void LinkBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Handled stops Return from also reaching any default button or the text box.
                e.Handled = true;
                RunCheck();
            }
        }

        private void Check_Click(object sender, RoutedEventArgs e)
        {
            RunCheck();
        }

        // One tap for a link the member already copied.
        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            string text = null;
            // Clipboard access can throw when another process holds the clipboard; that case is
            // treated like an empty clipboard.
            try { if (Clipboard.ContainsText()) text = Clipboard.GetText(); }
            catch (Exception ex) { VpnLog.Write("Link Check couldn't read the clipboard: " + ex.Message, "Warning"); }

            text = text?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                ToastService.Show("There's no link on the clipboard. Copy one first.", false);
                return;
            }
            LinkBox.Text = text;
            LinkBox.CaretIndex = text.Length;
            RunCheck();
        }

        // --- The check ----------------------------------------------------

        private void RunCheck()
        {
            if (!SafetyNav.HasPlan) return;

            string link = (LinkBox.Text ?? string.Empty).Trim();
            if (link.Length == 0)
            {
                LinkBox.Focus();
                return;
            }

            // Inspect returning null marks the text as not a web link, and ShowReport draws the
            // invalid card.
            ShowReport(LinkCheckService.Inspect(link));
            AskPilot();
        }

        private void ShowReport(LinkReport report)
        {
            // A new report invalidates any Pilot reply still pending for the old one.
            _generation++;
            _report = report;
            _invalid = report == null;
            _shownRank = report == null ? 0 : LinkCheckService.Rank(report.Verdict);
            // Pilot rows belong to the previous report; AskPilot adds fresh ones if Pilot is on.
            _extraRows.Clear();
            _revealing = false;
            _revealFailed = false;

            VerdictCard.Visibility = Visibility.Visible;
            RevealButton.Content = "Reveal destination";
            RevealButton.IsEnabled = true;
            RevealButton.Visibility = report != null && report.IsShortener
                ? Visibility.Visible : Visibility.Collapsed;

            CleanCard.Visibility = report != null && !string.IsNullOrEmpty(report.CleanUrl)
                ? Visibility.Visible : Visibility.Collapsed;
            CleanText.Text = report?.CleanUrl ?? string.Empty;
            CopyButton.Content = "Copy cleaned link";

            RenderCard();
            RenderFindings();
            // The consent card needs a report, so it can only appear after the first check.
            UpdateConsent();
        }

        // The verdict in one glance: the tone and its word, then what the
        // destination is in plain words. Missing info is never drawn green.
        private void RenderCard()
        {
            if (_invalid)
            {
                SetTone(VerdictBadge, VerdictIcon, "RaisedBrush", "MutedBrush", UnknownIcon);
                VerdictEyebrow.Text = "Link Check";
                VerdictEyebrow.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                VerdictTitle.Text = "That doesn't look like a web link";
                VerdictDetail.Text = "Paste a full web address, like https://example.com.";
                // The verdict arrives as one announcement, not headline then
                // a separate line to reach for.
                AutomationProperties.SetName(VerdictTitle, VerdictTitle.Text + ". " + VerdictDetail.Text);
                Announce(VerdictTitle);
                return;
            }
            else
            {
                var report = _report;
                if (report == null) return;

                // Rank 2 maps to red, rank 1 to amber, and any other value to green. The headline
                // text below follows the same mapping.
                string wash = _shownRank == 2 ? "RedWashBrush"
                            : _shownRank == 1 ? "AmberWashBrush" : "GreenWashBrush";
                string ink = _shownRank == 2 ? "LanratraRedBrush"
                           : _shownRank == 1 ? "AmberBrush" : "GreenBrush";
                // Danger text uses its own brush rather than the badge ink.
                string text = _shownRank == 2 ? "RedTextBrush" : ink;

                string icon = _shownRank == 2 ? DangerIcon
                            : _shownRank == 1 ? CarefulIcon : SafeIcon;
                SetTone(VerdictBadge, VerdictIcon, wash, ink, icon);

                VerdictEyebrow.Text = string.IsNullOrEmpty(report.Host) ? "Link Check" : report.Host;
                VerdictEyebrow.SetResourceReference(TextBlock.ForegroundProperty, text);

                string answer = _shownRank == 2 ? "dangerous"
                              : _shownRank == 1 ? "careful" : "noWarningSigns";
                VerdictTitle.Text = LinkCheckService.Headline(answer);

                // For a host "login.example.com" under "example.com" this reads "example.com
                // (login.example.com)". When the two match, or the host is empty, only the domain
                // is shown.
                string subject = report.RegistrableDomain == report.Host || string.IsNullOrEmpty(report.Host)
                    ? report.RegistrableDomain
                    : report.RegistrableDomain + " (" + report.Host + ")";
                VerdictDetail.Text = "This link goes to " + subject + "." +
                    (_shownRank == 0
                        ? " Nothing here looks wrong, but that's not a guarantee it's safe."
                        : string.Empty);
                // Headline and detail are announced together.
                AutomationProperties.SetName(VerdictTitle, VerdictTitle.Text + ". " + VerdictDetail.Text);
                Announce(VerdictTitle);
            }
        }

        private static void SetTone(Border badge, Path icon, string washKey, string inkKey, string data)
        {
            badge.SetResourceReference(Border.BackgroundProperty, washKey);
            icon.SetResourceReference(Shape.StrokeProperty, inkKey);
            icon.Data = Geometry.Parse(data);
        }

        /// <summary>
        /// Ask NVDA or Narrator to read what just changed. The verdict rebuilds
        /// its text in place, which a screen reader reads only on the next move
        /// unless something announces it; raising the live-region event has the
        /// same effect as saying the text aloud. Only when a listener exists:
        /// the event goes nowhere without one and this is called on every check.
        /// </summary>
        private static void Announce(UIElement element)
        {
            if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged)) return;
            AutomationPeer peer = UIElementAutomationPeer.FromElement(element)
                               ?? UIElementAutomationPeer.CreatePeerForElement(element);
            peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }

        private void RenderFindings()
        {
            // Panel children are rebuilt on every call. Clearing detaches the kept Pilot rows so
            // they can be added again, since an element can have only one parent.
            FindingsPanel.Children.Clear();

            // An invalid link has no report, so it shows no findings and the heading stays hidden.
            if (_report != null)
            {
                foreach (var finding in _report.Items)
                {
                    bool danger = finding.Severity == LinkCheckSeverity.Danger;
                    bool caution = finding.Severity == LinkCheckSeverity.Caution;
                    string tone = danger ? "LanratraRedBrush" : caution ? "AmberBrush" : "MutedBrush";
                    string word = danger ? Problem : caution ? WorthALook : null;
                    FindingsPanel.Children.Add(MakeRow(finding.Title, finding.Detail, tone, word));
                }

                if (_revealFailed)
                    FindingsPanel.Children.Add(MakeRow(
                        "Couldn't see where this short link goes", "Don't open it unless you trust the sender.",
                        "AmberBrush", WorthALook));

                // Pilot's rows come last.
                foreach (var row in _extraRows)
                    FindingsPanel.Children.Add(row);
            }

            FindingsEyebrow.Visibility = FindingsPanel.Children.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // One row: a coloured dot, a title over a muted line, and on the right
        // either an action or a chip for anything worth reading.
        private Border MakeRow(string title, string detail, string toneKey, string word,
                               UIElement action = null)
        {
            var dot = new Ellipse
            {
                Width = 8, Height = 8,
                Margin = new Thickness(0, 6, 12, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            dot.SetResourceReference(Shape.FillProperty, toneKey);

            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = title, Style = TryFindResource("RowTitle") as Style });
            if (!string.IsNullOrEmpty(detail))
                text.Children.Add(new TextBlock { Text = detail, Style = TryFindResource("RowNote") as Style });
            Grid.SetColumn(text, 1);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(dot);
            grid.Children.Add(text);

            // An action takes the right-hand column instead of a chip. A "good" word gets no chip
            // but is still read out in the name.
            if (action != null)
            {
                Grid.SetColumn(action, 2);
                grid.Children.Add(action);
            }
            else if (word == WorthALook || word == Problem)
            {
                var chip = MakeChip(word == Problem ? "Problem" : "Worth a look", word == Problem);
                Grid.SetColumn(chip, 2);
                grid.Children.Add(chip);
            }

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
            // Screen readers hear, for example, "Title, problem. Detail."
            AutomationProperties.SetName(row, title + (string.IsNullOrEmpty(word) ? string.Empty :
                ", " + word) + ". " + (detail ?? string.Empty));
            return row;
        }

        // The "Worth a look" / "Problem" pill.
        private Border MakeChip(string text, bool problem)
        {
            var label = new TextBlock
            {
                Text = text,
                FontSize = 11,
                FontFamily = TryFindResource("PoppinsSemiBold") as FontFamily ?? new FontFamily("Segoe UI")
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

        // --- Smarter Pilot ------------------------------------------------

        private void UpdateConsent()
        {
            // The consent prompt is itself a Pilot feature, so it waits until
            // the member is known to have a plan.
            bool hasPlan = SafetyNav.HasPlan;
            var d = SafetyStore.Data;
            bool pilot = d.SmarterPilot;
            bool asked = d.SmarterPilotAsked;

            // Exactly one of the three consent controls can show with a plan. The card is shown
            // until the member answers, the "on" button after "Not now", and the "off" button
            // while Pilot is on.
            ConsentCard.Visibility = hasPlan && !pilot && !asked && _report != null
                ? Visibility.Visible : Visibility.Collapsed;
            ConsentOnButton.Visibility = hasPlan && !pilot && asked
                ? Visibility.Visible : Visibility.Collapsed;
            ConsentOffButton.Visibility = hasPlan && pilot
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Consent_Click(object sender, RoutedEventArgs e)
        {
            TurnOnPilot();
        }

        private void ConsentOn_Click(object sender, RoutedEventArgs e)
        {
            TurnOnPilot();
        }

        private void TurnOnPilot()
        {
            // Asked is set as well so the card never returns after Pilot is later switched off.
            SafetyStore.Data.SmarterPilot = true;
            SafetyStore.Data.SmarterPilotAsked = true;
            SafetyStore.Save();
            UpdateConsent();

            AskPilot();
        }

        private void NotNow_Click(object sender, RoutedEventArgs e)
        {
            SafetyStore.Data.SmarterPilotAsked = true;
            SafetyStore.Save();
            UpdateConsent();
        }

        // Switching Pilot off takes its extras straight back off the screen:
        // what is left is the on-device verdict underneath.
        private void ConsentOff_Click(object sender, RoutedEventArgs e)
        {
            SafetyStore.Data.SmarterPilot = false;
            SafetyStore.Data.SmarterPilotAsked = true;
            SafetyStore.Save();
            // Bumping the generation drops a Pilot reply still on its way.
            _generation++;
            _extraRows.Clear();

            // The Pilot answer may have raised the verdict, so the card goes
            // back to the on-device one.
            if (_report != null)
            {
                int baseRank = LinkCheckService.Rank(_report.Verdict);
                if (_shownRank != baseRank)
                {
                    _shownRank = baseRank;
                    RenderCard();
                }
            }

            RenderFindings();
            UpdateConsent();
            ToastService.Show("Pilot's view is off. Link Check still works on this PC.", false);
        }

        // --- Ask Pilot ----------------------------------------------------

        private async void AskPilot()
        {
            var report = _report;
            if (report == null || !SafetyNav.HasPlan || !SafetyStore.Data.SmarterPilot) return;

            // This ask takes its own generation and token so its reply can be matched against what
            // is on screen when it returns.
            int generation = ++_generation;
            var token = Token;

            _extraRows.Clear();
            _extraRows.Add(MakeRow("Pilot is checking this link…", "Asking Claude about this address.",
                                   "MutedBrush", null));
            RenderFindings();

            LinkPilotOpinion opinion = null;
            try { opinion = await LinkCheckService.AskPilotAsync(report, token); }
            catch (Exception ex) { VpnLog.Write("Link Check with Pilot: " + ex.Message, "Warning"); }

            // The three checks drop a reply that no longer belongs here: the page was unloaded, a
            // newer check or switching Pilot off bumped _generation, or a different report is now
            // on screen.
            if (token.IsCancellationRequested || generation != _generation || !ReferenceEquals(report, _report))
                return;

            _extraRows.Clear();
            // A failed call (null opinion) just removes the "checking" row; nothing is shown in
            // its place.
            if (opinion != null) ApplyOpinion(opinion);
            RenderFindings();
        }

        // Pilot's rows: its judgement beneath the verdict, and the site's age
        // when it is known. A Pilot-only reading never softens the on-device
        // card.
        private void ApplyOpinion(LinkPilotOpinion opinion)
        {
            // With no verdict the rank is left untouched, and a notice, if there is one, is the
            // only row.
            if (opinion.Verdict == null)
            {
                // No verdict, only a notice. When a plan is what's missing,
                // the row leads to the screen that can fix it instead of
                // leaving a dead end.
                if (!string.IsNullOrEmpty(opinion.Notice))
                {
                    UIElement action = null;
                    if (opinion.NeedsPlan)
                    {
                        var plans = new Button
                        {
                            Content = "See plans",
                            Margin = new Thickness(12, 0, 0, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            Style = TryFindResource("SecondaryButton") as Style
                        };
                        plans.Click += Plans_Click;
                        action = plans;
                    }
                    _extraRows.Add(MakeRow("Pilot's view", opinion.Notice, "MutedBrush", null, action));
                }
                return;
            }

            int rank = LinkCheckService.Rank(opinion.Verdict);
            string line = string.IsNullOrWhiteSpace(opinion.Reason) ? null : opinion.Reason.Trim();
            if (line == null)
                line = rank == 2
                    ? "This link looks like a trick. Don't open it or sign in there."
                    : rank == 1
                        ? "Something about this link deserves a second look before you open it."
                        : "Pilot found nothing suspicious about this address.";

            // The same call that read the words says how long the site has
            // existed, and a member should see both in one place rather than
            // in a separate panel.
            int? age = opinion.DomainAgeDays;
            // From 90 days up the age is only extra wording under Pilot's reason. Younger sites
            // get their own row below.
            if (age.HasValue && age.Value >= 90)
                line = line + "\n" + AgeLine(age.Value);

            _extraRows.Add(MakeRow("Pilot's view", line,
                rank == 2 ? "LanratraRedBrush" : rank == 1 ? "AmberBrush" : "GreenBrush",
                rank == 2 ? Problem : rank == 1 ? WorthALook : Good));

            // Math.Max keeps the card from ever dropping below what it already shows, so a calmer
            // Pilot verdict cannot undo the on-device one.
            int newRank = Math.Max(_shownRank, rank);

            // Under 90 days old is decided here, with Pilot only describing
            // it: the hard rule must not hang on a phrase the model reworded.
            if (age.HasValue && age.Value >= 0 && age.Value < 90)
            {
                int days = age.Value;
                string when = days == 0 ? "today" : days == 1 ? "yesterday" : days + " days ago";
                _extraRows.Add(MakeRow("New website: registered " + when,
                    "Scam sites are usually only days or weeks old. Real companies' sites tend to be years old.",
                    days < 14 ? "LanratraRedBrush" : "AmberBrush",
                    days < 14 ? Problem : WorthALook));
                // Under 14 days the row is red, but the card is lifted only to at least rank 1
                // (careful); from 14 to 89 days only the amber row is added and the rank stays.
                if (days < 14) newRank = Math.Max(newRank, 1);
            }

            // The card is redrawn, and re-announced, only when the rank actually rose.
            if (newRank > _shownRank)
            {
                _shownRank = newRank;
                RenderCard();
            }
        }

        private static string AgeLine(int days)
        {
            if (days < 365)
            {
                // Months are floored at 3 because this line is only used from 90 days up: 100 days
                // gives 3, 200 gives 6, and 364 gives 12.
                int months = Math.Max(3, days / 30);
                return "The website was registered about " + months + " months ago.";
            }
            // Whole years, rounded down: 400 days reads "about a year", 730 reads "about 2 years".
            int years = days / 365;
            return years == 1
                ? "The website was registered about a year ago."
                : "The website was registered about " + years + " years ago.";
        }

        // --- Reveal and copy ----------------------------------------------

        private async void Reveal_Click(object sender, RoutedEventArgs e)
        {
            var report = _report;
            // The flag stops a second click from starting another reveal while one is running.
            if (report == null || _revealing) return;

            _revealing = true;
            var token = Token;
            RevealButton.Content = "Looking…";
            RevealButton.IsEnabled = false;

            string destination = null;
            try { destination = await LinkCheckService.RevealAsync(report.Url, token); }
            catch (Exception ex) { VpnLog.Write("Link Check reveal: " + ex.Message, "Warning"); }

            // A different report means RunCheck already reset the button, so nothing is touched.
            // After an unload the report is unchanged and the token is cancelled, so the branch
            // below restores the label.
            if (!ReferenceEquals(report, _report)) return;
            _revealing = false;
            RevealButton.IsEnabled = true;
            // A cancelled reveal is not a failure: no row is added and the label goes back to its
            // earlier state.
            if (token.IsCancellationRequested)
            {
                RevealButton.Content = _revealFailed ? "Try again" : "Reveal destination";
                return;
            }

            if (string.IsNullOrEmpty(destination))
            {
                // No destination came back. Never fake a verdict, and never
                // call it safe: say what is actually true and let them try again.
                RevealButton.Content = "Try again";
                // The failure row is drawn once. Repeated failures only keep the "Try again"
                // label.
                if (!_revealFailed)
                {
                    _revealFailed = true;
                    RenderFindings();
                }
                return;
            }

            // The new destination goes back through the same cleanup and the
            // same scan as a link typed by hand.
            LinkBox.Text = destination;
            LinkBox.CaretIndex = destination.Length;
            RunCheck();
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            string clean = _report?.CleanUrl;
            if (string.IsNullOrEmpty(clean)) return;
            try
            {
                Clipboard.SetText(clean);
                // "Copied" stays until the next report resets the label in ShowReport.
                CopyButton.Content = "Copied";
            }
            catch (Exception ex)
            {
                VpnLog.Write("Link Check couldn't copy: " + ex.Message, "Warning");
                ToastService.Show("Couldn't copy the link. Try again.", false);
            }
        }
    }
}
