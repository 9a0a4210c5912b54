/*
 * Fetches the plans and the trial status when the page loads, then builds up to three clickable
 * plan cards in code and lets the user pick one before paying. Trial eligibility sets the
 * subtitle, the button text and the closing line on each card. The selection is held as a plan id:
 * a card click sets it, and Repaint restyles every card and enables or disables the button. The
 * button passes the chosen plan to PaymentHandler and, on success, moves the hosting window to the
 * main VPN page; "later" goes there directly.
 */
using Lanratra.VPN.Models;
using Lanratra.VPN.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Lanratra.VPN
{
    /// <summary>
    /// Onboarding step 2: choose a plan, then take the trial.
    /// </summary>
    public partial class ChoosePlanPage : Page
    {
        private readonly PlanService _plans = new PlanService();
        /// <summary>
        /// Stays null until the first load finishes, and becomes an empty list if the plan fetch
        /// throws.
        /// </summary>
        private List<Plan> _available;
        /// <summary>
        /// Compared with each card's Tag, and kept across rebuilds once set.
        /// </summary>
        private string _selectedPlanId;
        /// <summary>
        /// True while a purchase is awaited, so Repaint keeps the button disabled during that time.
        /// </summary>
        private bool _purchasing;
        private bool _trialEligible;

        /// <summary>
        /// These two lists fill in step, one entry per card, so index i in both lists belongs to
        /// the same plan.
        /// </summary>
        private readonly List<Border> _cards = new List<Border>();
        private readonly List<TextBlock> _afterLines = new List<TextBlock>();

        public ChoosePlanPage()
        {
            InitializeComponent();
            // BuildCards clears the old cards first, so a repeated Loaded event rebuilds the cards
            // without duplicating them.
            Loaded += async (s, e) => await LoadPlansAsync();
        }

        private async System.Threading.Tasks.Task LoadPlansAsync()
        {
            // Asked in parallel with the plans, and given only a few seconds to answer.
            // No answer in time counts as not eligible.
            var statusTask = TrialStatusService.GetAsync(false);
            // A failed fetch is swallowed, so the page still loads, just with no cards.
            try
            {
                _available = await _plans.GetPlansAsync();
            }
            catch (Exception)
            {
                _available = new List<Plan>();
            }

            // The six-second delay only starts after the plan fetch has finished, so the status
            // request gets the fetch time plus six seconds to answer.
            bool eligible = await System.Threading.Tasks.Task.WhenAny(
                statusTask, System.Threading.Tasks.Task.Delay(6000)) == statusTask
                ? TrialStatusService.IsEligible(await statusTask)
                : false;
            _trialEligible = eligible;

            ApplyWording();
            BuildCards();
        }

        private void ApplyWording()
        {
            TrialRailNote.Visibility = _trialEligible ? Visibility.Visible : Visibility.Collapsed;

            // A null cached status gets the neutral wording, which promises neither a trial nor a
            // charge today.
            var status = TrialStatusService.Cached;
            if (_trialEligible)
            {
                PlanSubtitle.Text =
                    "Seven days free on every plan. We only charge you on day eight, and you can cancel before then.";
                StartTrialButton.Content = "Start free trial";
            }
            else if (status != null)
            {
                PlanSubtitle.Text = "Pick a plan to continue. You'll be charged today.";
                StartTrialButton.Content = "Continue to payment";
            }
            else
            {
                PlanSubtitle.Text = "Choose a plan to continue.";
                StartTrialButton.Content = "Continue";
            }
        }

        private static string TrialEndLabel()
        {
            // Gives today's local date plus seven days as the day without a leading zero and the
            // short month name of the current culture.
            return DateTime.Now.AddDays(7).ToString("d MMM");
        }

        private void BuildCards()
        {
            PlanRow.Children.Clear();
            _cards.Clear();
            _afterLines.Clear();

            if (_available == null || _available.Count == 0)
                return;

            // Shortest plans come first, and only the first three are shown, one per grid column.
            var ordered = _available.OrderBy(p => p.Duration).ToList();
            for (int i = 0; i < ordered.Count && i < 3; i++)
            {
                var plan = ordered[i];
                var card = BuildCard(plan, i);
                Grid.SetColumn(card, i);
                // There is a 5-unit gap on each inner side, and none at the outer edges of the
                // first and last card.
                card.Margin = new Thickness(i == 0 ? 0 : 5, 0, i == ordered.Count - 1 ? 0 : 5, 0);
                PlanRow.Children.Add(card);
                _cards.Add(card);
            }

            // The default is the second-shortest plan, or the only one. For plans of 1, 12 and 24
            // months it picks the 12-month plan.
            if (_selectedPlanId == null && ordered.Count > 0)
                _selectedPlanId = ordered[Math.Min(1, ordered.Count - 1)].Id;

            Repaint();
        }

        private Border BuildCard(Plan plan, int index)
        {
            var stack = new StackPanel();

            stack.Children.Add(BuildTag(plan, index));

            stack.Children.Add(new TextBlock
            {
                Text = plan.Name,
                FontFamily = (FontFamily)FindResource("PoppinsSemiBold"),
                FontSize = 14,
                Foreground = Hex("#FFFFFF")
            });

            stack.Children.Add(new TextBlock
            {
                Text = "€" + plan.Price.ToString("0.00"),
                FontFamily = (FontFamily)FindResource("PoppinsBold"),
                FontSize = 24,
                Margin = new Thickness(0, 6, 0, 0),
                Foreground = Hex("#FFFFFF")
            });

            stack.Children.Add(new TextBlock
            {
                Text = PerLabel(plan),
                FontFamily = (FontFamily)FindResource("PoppinsRegular"),
                FontSize = 12,
                Margin = new Thickness(0, 1, 0, 0),
                Foreground = Hex("#8B8B97")
            });

            stack.Children.Add(new TextBlock
            {
                Text = NoteLabel(plan),
                FontFamily = (FontFamily)FindResource("PoppinsRegular"),
                FontSize = 12,
                LineHeight = 17,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 34,
                Margin = new Thickness(0, 8, 0, 0),
                Foreground = Hex("#8B8B97")
            });

            // This line is kept in _afterLines so that Repaint can brighten it on the selected
            // card.
            var note = new TextBlock
            {
                Text = _trialEligible
                    ? "Free until " + TrialEndLabel() + ", then €" + plan.Price.ToString("0.00")
                    : "€" + plan.Price.ToString("0.00") + " charged today",
                FontFamily = (FontFamily)FindResource("PoppinsRegular"),
                FontSize = 12,
                LineHeight = 17,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Hex("#6B6B78")
            };
            _afterLines.Add(note);
            stack.Children.Add(new Border
            {
                Margin = new Thickness(0, 10, 0, 0),
                Padding = new Thickness(0, 10, 0, 0),
                BorderThickness = new Thickness(0, 1, 0, 0),
                BorderBrush = Hex("#12FFFFFF"),
                Child = note
            });

            // Tag holds the plan id, and Repaint matches it against _selectedPlanId.
            var card = new Border
            {
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(10),
                Background = Hex("#1C1C20"),
                BorderThickness = new Thickness(1),
                BorderBrush = Hex("#12FFFFFF"),
                Cursor = Cursors.Hand,
                Tag = plan.Id,
                Child = stack
            };
            // A click only changes the selection and restyles the cards. Payment waits for the
            // button.
            card.MouseLeftButtonUp += (s, e) =>
            {
                _selectedPlanId = plan.Id;
                Repaint();
            };
            return card;
        }

        /// <summary>
        /// The badge depends on duration alone: 24 months or more gets "Best value", 12 or more
        /// gets "Most popular", 1 or less gets "Flexible", and 2–11 months get no badge.
        /// </summary>
        private FrameworkElement BuildTag(Plan plan, int index)
        {
            string label = null;
            string fore = "#C9C9D2";
            string back = "#14FFFFFF";

            if (plan.Duration >= 24) { label = "Best value"; fore = "#2FD07A"; back = "#242FD07A"; }
            else if (plan.Duration >= 12) { label = "Most popular"; fore = "#FFFFFF"; back = "#E8172E"; }
            else if (plan.Duration <= 1) { label = "Flexible"; }

            // Even an empty badge keeps the fixed height of 19, so the names line up across the
            // cards.
            var host = new Border { Height = 19, Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Left };
            if (label == null) return host;

            host.CornerRadius = new CornerRadius(5);
            host.Padding = new Thickness(7, 0, 7, 0);
            host.Background = Hex(back);
            host.Child = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = (FontFamily)FindResource("PoppinsSemiBold"),
                FontSize = 10.5,
                Foreground = Hex(fore)
            };
            return host;
        }

        private static string PerLabel(Plan plan)
        {
            // Uses the same thresholds as BuildTag, so plans of 2–11 months read "/ month".
            if (plan.Duration >= 24) return "/ 2 years";
            if (plan.Duration >= 12) return "/ year";
            return "/ month";
        }

        private static string NoteLabel(Plan plan)
        {
            if (plan.Duration <= 1) return "Billed monthly";
            // Durations of 1 or less have already returned, so this divides by two or more. A
            // 24-month plan priced 59.99 gives 2.49958…, shown as "€2.50 a month".
            decimal perMonth = plan.Duration > 0 ? plan.Price / plan.Duration : plan.Price;
            return "€" + perMonth.ToString("0.00") + " a month";
        }

        private void Repaint()
        {
            for (int i = 0; i < _cards.Count; i++)
            {
                // A card counts as selected when its Tag string equals the stored id.
                bool on = (string)_cards[i].Tag == _selectedPlanId;
                _cards[i].BorderThickness = new Thickness(on ? 2 : 1);
                _cards[i].BorderBrush = Hex(on ? "#E8172E" : "#12FFFFFF");
                // This guard keeps the loop within _afterLines if the two lists ever differ in
                // length.
                if (i < _afterLines.Count)
                    _afterLines[i].Foreground = Hex(on ? "#C9C9D2" : "#6B6B78");
            }
            // The button needs both a selection and no purchase in flight.
            StartTrialButton.IsEnabled = _selectedPlanId != null && !_purchasing;
        }

        private async void StartTrial_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedPlanId == null) return;
            // The id is looked up again, because _available may have been reloaded since the card
            // was clicked.
            var plan = _available?.FirstOrDefault(p => p.Id == _selectedPlanId);
            if (plan == null) return;
            if (_purchasing) return;

            // Guards against a quick double click.
            StartTrialButton.IsEnabled = false;
            _purchasing = true;

            bool ok = false;
            try
            {
                var handler = new PaymentHandler();
                // A duration of 12 months or more is sent as "yearly", so a 24-month plan goes as
                // yearly with duration 24.
                ok = await handler.HandlePlanPurchaseAsync(
                    plan.Id, plan.Duration >= 12 ? "yearly" : "monthly", plan.Duration);
            }
            finally
            {
                _purchasing = false;
                StartTrialButton.IsEnabled = true;
            }

            // Navigation happens only on a true result. A false result leaves the user on this
            // page with the button enabled.
            if (ok)
                GoToApp();
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            GoToApp();
        }

        private void GoToApp()
        {
            // Nothing happens unless the page is hosted in a MainContainerWindow.
            if (Window.GetWindow(this) is MainContainerWindow window)
                window.NavigateToMainVPNPage();
        }

        private static SolidColorBrush Hex(string hex)
        {
            // Eight-digit values such as "#12FFFFFF" put alpha first, giving white at low opacity.
            // A new brush is created on every call.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
    }
}
