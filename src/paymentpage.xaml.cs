/*
 * Shows the subscription pricing page: it loads plans from the plan service, lets the user pick
 * one of five fixed plan cards, and passes the chosen plan to a payment popup and handler. The
 * constructor starts an asynchronous load that fills _availablePlans, either from the service
 * (sorted by duration) or from a built-in five-plan list when the service returns nothing or
 * throws. Card clicks map the clicked Border's name to an index into _availablePlans, so the list
 * order must match the card order. _selectedPlanCard and _selectedPlan hold the current choice;
 * the Next button reads both, and the dedicated IP toggle changes only the displayed total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Lanratra.VPN.Models;
using Lanratra.VPN.Services;

namespace Lanratra.VPN
{
    public partial class PaymentPage : Page
    {
        /// <summary>
        /// The card currently shown with the selected style; NextButton_Click treats null as
        /// "nothing chosen".
        /// </summary>
        private Border _selectedPlanCard;
        /// <summary>
        /// The plan behind the selected card, taken by position from _availablePlans; it feeds the
        /// selected price, the total and the popup.
        /// </summary>
        private PlanDetails _selectedPlan;
        /// <summary>
        /// Ordered plan list; positions 0 to 4 line up with the 1, 3, 6, 12 and 24 month cards.
        /// </summary>
        private List<PlanDetails> _availablePlans;
        /// <summary>
        /// Disposed in Page_Unloaded.
        /// </summary>
        private PlanService _planService;

        /// <summary>
        /// InitializeComponent must run first because the load sets the named price text blocks
        /// right away.
        /// </summary>
        public PaymentPage()
        {
            InitializeComponent();

            _planService = new PlanService();
            // Called without awaiting from the constructor, so the page appears before prices
            // arrive; all errors are caught inside the method.
            LoadPricingDataAsync();
        }

        /// <summary>
        /// async void so it can be started from the constructor; the loading text is set before the
        /// first await and replaced once plans are known.
        /// </summary>
        private async void LoadPricingDataAsync()
        {
            try
            {
                ShowLoadingState();

                var plans = await _planService.GetPlansAsync();

                // An empty or null result is handled like a failure, except that no notice is
                // shown.
                if (plans != null && plans.Count > 0)
                {
                    _availablePlans = ConvertApiPlansToDetails(plans);
                }
                else
                {
                    _availablePlans = GetFallbackPlans();
                }

                UpdatePricingUI();
                HideLoadingState();
            }
            catch (Exception)
            {
                // Any exception, from the service call or from the conversion, ends here and the
                // built-in plans are shown with a notice.
                _availablePlans = GetFallbackPlans();
                UpdatePricingUI();
                HideLoadingState();

                Notify.Tell("Payment", "Pricing Notice", "Unable to load current pricing. Showing standard rates.");
            }
        }

        /// <summary>
        /// Sorting by Duration ascending puts the shortest plan at index 0, which is what the
        /// positional card mapping expects.
        /// </summary>
        private List<PlanDetails> ConvertApiPlansToDetails(List<Services.Plan> apiPlans)
        {
            var planDetails = new List<PlanDetails>();

            var sortedPlans = apiPlans.OrderBy(p => p.Duration).ToList();

            foreach (var plan in sortedPlans)
            {
                // Duration is multiplied by 30, so a service plan with Duration 12 becomes 360
                // here; DetermineBillingCycle divides by 30 again.
                planDetails.Add(new PlanDetails
                {
                    Id = plan.Id,
                    Name = plan.Name,
                    Duration = plan.Duration * 30,
                    Price = plan.Price,
                    Features = plan.Features ?? new List<string>(),
                    IsPopular = plan.IsPopular
                });
            }

            return planDetails;
        }

        private List<PlanDetails> GetFallbackPlans()
        {
            // Five plans in card order; Duration is in days, so 365 / 30 = 12 and 730 / 30 = 24
            // both count as yearly in DetermineBillingCycle.
            return new List<PlanDetails>
            {
                new PlanDetails
                {
                    Id = "1month",
                    Name = "1 Month",
                    Duration = 30,
                    Price = 12.99m,
                    Features = new List<string> { "Unlimited Bandwidth", "All Locations", "24/7 Support" }
                },
                new PlanDetails
                {
                    Id = "3months",
                    Name = "3 Months",
                    Duration = 90,
                    Price = 29.99m,
                    Features = new List<string> { "Unlimited Bandwidth", "All Locations", "24/7 Support" }
                },
                new PlanDetails
                {
                    Id = "6months",
                    Name = "6 Months",
                    Duration = 180,
                    Price = 49.99m,
                    Features = new List<string> { "Unlimited Bandwidth", "All Locations", "24/7 Support" }
                },
                new PlanDetails
                {
                    Id = "12months",
                    Name = "12 Months",
                    Duration = 365,
                    Price = 79.99m,
                    Features = new List<string> { "Unlimited Bandwidth", "All Locations", "24/7 Support" },
                    IsPopular = true
                },
                new PlanDetails
                {
                    Id = "24months",
                    Name = "24 Months",
                    Duration = 730,
                    Price = 119.99m,
                    Features = new List<string> { "Unlimited Bandwidth", "All Locations", "24/7 Support" }
                }
            };
        }

        /// <summary>
        /// Placeholder text stays in place if UpdatePricingUI later finds fewer than five plans.
        /// </summary>
        private void ShowLoadingState()
        {
            Plan1MonthPrice.Text = "Loading...";
            Plan3MonthsPrice.Text = "Loading...";
            Plan6MonthsPrice.Text = "Loading...";
            Plan12MonthsPrice.Text = "Loading...";
            Plan24MonthsPrice.Text = "Loading...";
        }

        private void HideLoadingState()
        {
        }

        /// <summary>
        /// Prices are written by position, so the list needs at least five entries; with three
        /// plans from the service, nothing is written and every card keeps "Loading...". F2 gives
        /// two decimals using the current culture's separator, e.g. 29.99m becomes "€29.99".
        /// </summary>
        private void UpdatePricingUI()
        {
            try
            {
                if (_availablePlans != null && _availablePlans.Count >= 5)
                {
                    Plan1MonthPrice.Text = $"€{_availablePlans[0].Price:F2}";
                    Plan3MonthsPrice.Text = $"€{_availablePlans[1].Price:F2}";
                    Plan6MonthsPrice.Text = $"€{_availablePlans[2].Price:F2}";
                    Plan12MonthsPrice.Text = $"€{_availablePlans[3].Price:F2}";
                    Plan24MonthsPrice.Text = $"€{_availablePlans[4].Price:F2}";

                    var plan1Monthly = _availablePlans[0].Price;
                    var plan3MonthlyEq = _availablePlans[1].Price / 3;
                    var plan6MonthlyEq = _availablePlans[2].Price / 6;
                    var plan12MonthlyEq = _availablePlans[3].Price / 12;
                    var plan24MonthlyEq = _availablePlans[4].Price / 24;
                }
            }
            catch (Exception)
            {
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (NavigationService?.CanGoBack == true)
                {
                    NavigationService.GoBack();
                }
            }
            catch (Exception ex)
            {
                Notify.Warn("Payment", "Navigation Error", $"Error navigating back: {ex.Message}");
            }
        }

        /// <summary>
        /// Order matters: all cards are reset first, which also hides NextButton, and only then is
        /// the clicked card restyled and the button shown again.
        /// </summary>
        private void PlanCard_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is Border selectedCard)
                {
                    ResetAllPlanCards();
                    _selectedPlanCard = selectedCard;
                    selectedCard.Style = (Style)FindResource("PlanCardSelectedStyle");

                    // A card with no name falls to the default case in UpdateSelectedPlan, leaving
                    // the previous _selectedPlan in place.
                    string cardName = selectedCard.Name ?? "";
                    UpdateSelectedPlan(cardName);
                    UpdateSelectedPlanTextColors(selectedCard);
                    if (NextButton != null)
                    {
                        NextButton.Visibility = Visibility.Visible;
                    }
                }
            }
            catch (Exception ex)
            {
                Notify.Warn("Payment", "Selection Error", $"Error selecting plan: {ex.Message}");
            }
        }

        /// <summary>
        /// The card name is mapped to a list position; -1, or a position past the end of the list,
        /// leaves the selection unchanged.
        /// </summary>
        private void UpdateSelectedPlan(string cardName)
        {
            try
            {
                int planIndex = -1;
                switch (cardName)
                {
                    case "Plan1Month": planIndex = 0; break;
                    case "Plan3Months": planIndex = 1; break;
                    case "Plan6Months": planIndex = 2; break;
                    case "Plan12Months": planIndex = 3; break;
                    case "Plan24Months": planIndex = 4; break;
                    default: planIndex = -1; break;
                }

                if (planIndex >= 0 && _availablePlans != null && planIndex < _availablePlans.Count)
                {
                    _selectedPlan = _availablePlans[planIndex];

                    if (SelectedPlanPriceText != null)
                    {
                        SelectedPlanPriceText.Text = $"€{_selectedPlan.Price:F2}";
                    }

                    // The total is recomputed so that it includes the add-on if the toggle is
                    // already on.
                    UpdateTotalPrice();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only text blocks whose names contain "Title" or "Price" get the card background brush;
        /// the match is case-sensitive, and the Subtitle check excludes names containing both
        /// words.
        /// </summary>
        private void UpdateSelectedPlanTextColors(Border selectedCard)
        {
            try
            {
                var textBlocks = FindVisualChildren<TextBlock>(selectedCard);

                foreach (var textBlock in textBlocks)
                {
                    string blockName = textBlock.Name ?? "";

                    bool isTitle = blockName.Contains("Title") || blockName.Contains("Price");
                    bool isSubtitle = blockName.Contains("Subtitle");

                    if (isTitle && !isSubtitle)
                    {
                        textBlock.Foreground = (SolidColorBrush)Application.Current.FindResource("CardBackgroundBrush");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Cards are found by their current style, either the normal or the selected card style,
        /// not by name, so every card on the page is reset regardless of which one was selected.
        /// </summary>
        private void ResetAllPlanCards()
        {
            try
            {
                var allCards = FindVisualChildren<Border>(this)
                    .Where(b => b.Style == (Style)FindResource("PlanCardStyle") ||
                                b.Style == (Style)FindResource("PlanCardSelectedStyle"));

                foreach (Border card in allCards)
                {
                    card.Style = (Style)FindResource("PlanCardStyle");

                    var textBlocks = FindVisualChildren<TextBlock>(card);
                    foreach (TextBlock textBlock in textBlocks)
                    {
                        string blockName = textBlock.Name ?? "";
                        // A name containing both "Title" and "Subtitle" takes this first branch,
                        // so it gets the primary brush.
                        if (blockName.Contains("Title") || blockName.Contains("Price"))
                        {
                            textBlock.Foreground = (SolidColorBrush)Application.Current.FindResource("TextPrimaryBrush");
                        }
                        else if (blockName.Contains("Subtitle"))
                        {
                            // Subtitle colour depends on the displayed text: text containing
                            // "save" gets the fixed hex brush, text containing "billed" gets the
                            // subtle brush, and any other subtitle keeps its current colour.
                            string blockText = textBlock.Text?.ToLower() ?? "";
                            if (blockText.Contains("save"))
                            {
                                textBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2FD07A"));
                            }
                            else if (blockText.Contains("billed"))
                            {
                                textBlock.Foreground = (SolidColorBrush)Application.Current.FindResource("TextSubtleBrush");
                            }
                        }
                    }
                }

                if (NextButton != null)
                {
                    NextButton.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Lazy depth-first walk of the visual tree: each matching child is yielded before its own
        /// descendants, so nested matches are returned as well. A null root yields nothing.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj)
            where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// The plan is handed to PaymentHandler only when the popup returns true; cancelling the
        /// popup does nothing further.
        /// </summary>
        private async void NextButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both fields are checked because a card can be selected while UpdateSelectedPlan
                // still fails to find a plan for it.
                if (_selectedPlanCard == null || _selectedPlan == null)
                {
                    Notify.Tell("Payment", "Plan Selection Required", "Please select a subscription plan to continue.");
                    return;
                }

                var result = await SimplePaymentSlidePopup.ShowPaymentAsync(
                    _selectedPlan.Name,
                    (double)_selectedPlan.Price,
                    DedicatedIpToggle?.IsChecked ?? false,
                    0.0,
                    0
                );

                if (result)
                {
                    var paymentHandler = new PaymentHandler();
                    string planId = _selectedPlan.Id;
                    string billingCycle = DetermineBillingCycle(_selectedPlan);

                    await paymentHandler.HandlePlanPurchaseAsync(planId, billingCycle);
                }
            }
            catch (Exception ex)
            {
                Notify.Warn("Payment", "Payment Error", $"Error processing payment: {ex.Message}");
            }
        }

        /// <summary>
        /// Integer division: 360 / 30 = 12 gives "yearly", and 180 / 30 = 6 gives "monthly"; 12
        /// months is the cut-off.
        /// </summary>
        private string DetermineBillingCycle(PlanDetails plan)
        {
            int durationInMonths = plan.Duration / 30;
            return durationInMonths >= 12 ? "yearly" : "monthly";
        }
        /// <summary>
        /// Shows a notice only and does not change the page.
        /// </summary>
        private void AddOnBackButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Notify.Tell("Payment", "Navigation", "Returning to plan selection...");
            }
            catch (Exception ex)
            {
                Notify.Warn("Payment", "Navigation Error", $"Error navigating back: {ex.Message}");
            }
        }

        /// <summary>
        /// Both Checked and Unchecked paths update the row visibility and then recompute the total.
        /// </summary>
        private void DedicatedIpToggle_CheckedChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is CheckBox toggle)
                {
                    if (toggle.IsChecked == true)
                    {
                        if (DedicatedIPRow != null)
                            DedicatedIPRow.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        if (DedicatedIPRow != null)
                            DedicatedIPRow.Visibility = Visibility.Collapsed;
                    }

                    UpdateTotalPrice();
                }
            }
            catch (Exception ex)
            {
                Notify.Warn("Payment", "Add-on Error", $"Error updating add-on selection: {ex.Message}");
            }
        }

        /// <summary>
        /// The add-on adds a fixed 4.99 when the toggle is on, e.g. 29.99 + 4.99 = 34.98 shown as
        /// "€34.98". Nothing is shown until a plan is selected.
        /// </summary>
        private void UpdateTotalPrice()
        {
            try
            {
                if (_selectedPlan != null && TotalPriceText != null)
                {
                    decimal basePrice = _selectedPlan.Price;
                    decimal addOnPrice = 0;

                    if (DedicatedIpToggle?.IsChecked == true)
                    {
                        addOnPrice += 4.99m;
                    }

                    decimal totalPrice = basePrice + addOnPrice;
                    TotalPriceText.Text = $"€{totalPrice:F2}";
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shows notifications only and makes no call to PaymentHandler; if the user confirms, it
        /// goes back when the navigation history allows.
        /// </summary>
        private async void PayButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Notify.Tell("Payment", "Payment", "Processing payment...");
                if (await Notify.AskAsync("Payment", "Payment went through",
                                          "Your subscription is active. Head back to the main page?",
                                          "Back to Lanratra",
                                          "M22 11.1V12a10 10 0 1 1-5.9-9.1M22 4 12 14l-3-3"))
                {
                    if (NavigationService != null && NavigationService.CanGoBack)
                        NavigationService.GoBack();
                }
            }
            catch (Exception ex)
            {
                Notify.Warn("Payment", "Payment Error", $"Error processing payment: {ex.Message}");
            }
        }

        /// <summary>
        /// Disposal errors are ignored so that unloading the page cannot throw.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _planService?.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
}
