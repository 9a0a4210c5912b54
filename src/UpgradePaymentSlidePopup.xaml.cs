/*
 * Shows a slide-in upgrade payment popup over the main window and lets callers await the user's
 * confirm or cancel choice as a bool. ShowUpgradePaymentAsync switches to the UI thread, closes
 * any popup that is already open, builds a new one, and starts loading its data without waiting
 * for it. It then inserts the popup into the window's root layout and awaits a
 * TaskCompletionSource. Subscription data from SubscriptionService, or a built-in price table,
 * sets the prices and the labels. Every close path runs the slide-down storyboard, and
 * RemoveFromParent then completes the awaited task with IsConfirmed and detaches the control.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Lanratra.VPN.Models;
using Lanratra.VPN.Services;

namespace Lanratra.VPN
{
    public partial class UpgradePaymentSlidePopup : UserControl
    {
        /// <summary>
        /// Only ConfirmButton_Click sets this to true, before closing, so RemoveFromParent reports
        /// true to the awaiting caller. Every other close path leaves it false.
        /// </summary>
        public bool IsConfirmed { get; private set; } = false;

        private string currentPlan;
        private string newPlan;
        private double currentPlanPrice;
        private double newPlanPrice;
        /// <summary>
        /// Holds the amount shown as the total. CalculateTotal sets it from newPlanPrice alone.
        /// </summary>
        private double totalAmount;
        private SubscriptionService _subscriptionService;
        /// <summary>
        /// Stays null when there is no token or the request fails. Price and duration logic then
        /// fall back to the plan tag tables.
        /// </summary>
        private SubscriptionData _currentSubscriptionData;
        /// <summary>
        /// Created per popup in ShowUpgradePaymentAsync and completed in RemoveFromParent. The
        /// caller's await resumes only when RemoveFromParent runs.
        /// </summary>
        private TaskCompletionSource<bool> _taskCompletionSource;
        
        /// <summary>
        /// Shared across all instances so that at most one popup is tracked at a time. A new call
        /// closes the tracked one first.
        /// </summary>
        private static UpgradePaymentSlidePopup _currentPopup;
        
        public UpgradePaymentSlidePopup()
        {
            InitializeComponent();
            _subscriptionService = new SubscriptionService();
        }

        public static async Task<bool> ShowUpgradePaymentAsync(string currentPlan, string newPlan)
        {
            try
            {
                if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
                {
                    // InvokeAsync yields a DispatcherOperation wrapping a Task<bool>. The first
                    // await gets that inner task and the second gets the bool, so a call from a
                    // background thread reruns this method on the UI thread.
                    return await await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => ShowUpgradePaymentAsync(currentPlan, newPlan));
                }
                
                if (_currentPopup != null)
                {
                    // This await returns once the close storyboard has been started, not once the
                    // old popup has been removed.
                    await _currentPopup.ClosePopupAsync();
                }
                
                var popup = new UpgradePaymentSlidePopup();
                _currentPopup = popup;
                
                // InitializeData is async void, so execution continues here before the
                // subscription request finishes. Prices and labels fill in later on the UI thread.
                popup.InitializeData(currentPlan, newPlan);
                
                popup._taskCompletionSource = new TaskCompletionSource<bool>();

                var mainWindow = System.Windows.Application.Current.MainWindow;
                // Three cases follow. If the content is a Grid or another Panel, the popup is
                // added as a child. Otherwise the existing content is moved into a new Grid
                // together with the popup.
                Grid rootGrid = mainWindow?.Content as Grid;

                if (rootGrid != null)
                {
                    rootGrid.Children.Add(popup);
                    // The z-index of 1000 keeps the popup above its sibling elements in the root
                    // panel.
                    Panel.SetZIndex(popup, 1000);
                }
                else
                {
                    var rootPanel = mainWindow?.Content as Panel;
                    if (rootPanel != null)
                    {
                        rootPanel.Children.Add(popup);
                        Panel.SetZIndex(popup, 1000);
                    }
                    else
                    {
                        var originalContent = mainWindow?.Content as FrameworkElement;
                        // The content is cleared before it is added to the new Grid because an
                        // element can have only one logical parent.
                        mainWindow.Content = null;
                        var newGrid = new Grid();
                        newGrid.Children.Add(originalContent);
                        newGrid.Children.Add(popup);
                        Panel.SetZIndex(popup, 1000);
                        mainWindow.Content = newGrid;
                    }
                }

                return await popup._taskCompletionSource.Task;
            }
            catch (Exception)
            {
                // Any exception during setup is reported to the caller as a cancelled upgrade.
                return false;
            }
        }
        
        private async void InitializeData(string currentPlan, string newPlan)
        {
            this.currentPlan = currentPlan;
            this.newPlan = newPlan;
            
            // Prices must wait for this call, because SetPlanPrices prefers the server's price
            // over the tag table.
            await LoadRealSubscriptionData();
            
            SetPlanPrices();
            PopulateData();
            CalculateTotal();
        }
        
        private async Task LoadRealSubscriptionData()
        {
            try
            {
                var token = AuthTokenManager.CurrentToken;
                if (!string.IsNullOrEmpty(token))
                {
                    // forceRefresh: false is passed, so the service may answer from its own cache.
                    var subscriptionResponse = await _subscriptionService.GetCurrentSubscriptionAsync(token, forceRefresh: false);
                    
                    if (subscriptionResponse?.Success == true)
                    {
                        if (subscriptionResponse.Data?.Subscription != null)
                        {
                            _currentSubscriptionData = subscriptionResponse.Data.Subscription;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Error loading subscription data
            }
        }

        private void SetPlanPrices()
        {
            if (_currentSubscriptionData != null)
            {
                // The cast converts the server's Price value to the double used for the other
                // prices.
                currentPlanPrice = (double)_currentSubscriptionData.Price;
            }
            else
            {
                currentPlanPrice = GetPlanPrice(currentPlan);
            }
            
            newPlanPrice = GetPlanPrice(newPlan);
            
        }
        
        private double GetPlanPrice(string planTag)
        {
            // Normalization lowercases the tag and strips spaces and hyphens, so "Plan 6-Months"
            // becomes "plan6months" and maps to 44.99.
            var normalizedPlan = planTag?.ToLower().Replace(" ", "").Replace("-", "");
            
            switch (normalizedPlan)
            {
                case "plan1month":
                case "1monthplan":
                case "1month":
                    return 10.00;
                    
                case "plan3months":
                case "3monthsplan":
                case "3months":
                    return 20.00;
                    
                case "plan6months":
                case "6monthsplan":
                case "6months":
                    return 44.99;
                    
                case "plan12months":
                case "12months":
                case "1year":
                case "1yearplan":
                    return 50.00;
                    
                case "2yearsplan":
                case "2years":
                case "plan24months":
                case "24months":
                    return 60.00;
                    
                default:
                    // A null tag gets 0.00 here, before the Contains checks that would otherwise
                    // run on null.
                    if (normalizedPlan == null) return 0.00;
                    // Fallback: try to extract from the tag
                    if (normalizedPlan.Contains("month"))
                    {
                        if (normalizedPlan.Contains("12")) return 50.00;
                        if (normalizedPlan.Contains("24")) return 60.00;
                        if (normalizedPlan.Contains("1")) return 10.00;
                        if (normalizedPlan.Contains("3")) return 20.00;
                        if (normalizedPlan.Contains("6")) return 44.99;
                    }
                    if (normalizedPlan.Contains("year"))
                    {
                        // For example, "2year" contains no "1", so it falls through to the "2"
                        // check and returns 60.00.
                        if (normalizedPlan.Contains("1")) return 50.00;
                        if (normalizedPlan.Contains("2")) return 60.00;
                    }
                    // A tag that matches nothing is priced at 0.00 rather than rejected.
                    return 0.00;
            }
        }
        
        private string GetPlanDisplayName(string planTag)
        {
            // Uses the same normalization as GetPlanPrice, so both methods recognize the same tag
            // spellings.
            var normalizedPlan = planTag?.ToLower().Replace(" ", "").Replace("-", "");
            
            switch (normalizedPlan)
            {
                case "plan1month":
                case "1monthplan":
                case "1month":
                    return "1 Month";
                    
                case "plan3months":
                case "3monthsplan":
                case "3months":
                    return "3 Months";
                    
                case "plan6months":
                case "6monthsplan":
                case "6months":
                    return "6 Months";
                    
                case "plan12months":
                case "12months":
                case "1year":
                case "1yearplan":
                    return "1-Year Plan";
                    
                case "2yearsplan":
                case "2years":
                case "plan24months":
                case "24months":
                    return "2 Years";
                    
                default:
                    // An unrecognized tag is shown as given, and a null tag is shown as "Unknown
                    // Plan".
                    return planTag ?? "Unknown Plan";
            }
        }
        
        private int GetPlanDurationInDays(string planTag)
        {
            // Unlike the methods above, this match is exact and case-sensitive. For example,
            // "plan1month" yields 0.
            return planTag switch
            {
                "plan1Month" => 30,
                "plan6Months" => 180,
                "plan12Months" => 365,
                _ => 0
            };
        }
        
        private void PopulateData()
        {
            try
            {
                // Controls are looked up by name and null-checked, so a missing element in the
                // markup is skipped instead of throwing.
                var newPlanNameText = FindName("NewPlanNameTextSummary") as TextBlock;
                var newPlanPriceText = FindName("NewPlanPriceTextSummary") as TextBlock;

                if (newPlanNameText != null)
                    newPlanNameText.Text = GetPlanDisplayName(newPlan);
                if (newPlanPriceText != null)
                    newPlanPriceText.Text = $"€{newPlanPrice:F2}";

                CalculateTotal();
            }
            catch (Exception)
            {
                // Error populating data
            }
        }
        
        private void CalculateTotal()
        {
            // The total is the new plan's price alone. The current plan's price does not reduce
            // it.
            totalAmount = newPlanPrice;
            
            UpdateUIWithCalculatedValues();
        }
        
        
        private void UpdateUIWithCalculatedValues()
        {
            // Dispatcher.Invoke runs the update synchronously on the UI thread, which the
            // TextBlock changes require.
            Dispatcher.Invoke(() =>
            {
                try
                {
                    var currentPlanDurationText = FindName("CurrentPlanDurationText") as TextBlock;
                    var currentPlanDurationUnitText = FindName("CurrentPlanDurationUnitText") as TextBlock;
                    if (currentPlanDurationText != null && currentPlanDurationUnitText != null)
                    {
                        if (_currentSubscriptionData?.PlanDetails != null)
                        {
                            int durationDays = _currentSubscriptionData.PlanDetails.Duration;
                            
                            // Whole years are used from 365 days up and whole months from 30 days
                            // up, rounding down. For example, 730 days shows "2 Years", 400 days
                            // shows "1 Year", and 180 days shows "6 Months".
                            if (durationDays >= 365)
                            {
                                int years = durationDays / 365;
                                currentPlanDurationText.Text = years.ToString();
                                currentPlanDurationUnitText.Text = years == 1 ? "Year" : "Years";
                            }
                            else if (durationDays >= 30)
                            {
                                int months = durationDays / 30;
                                currentPlanDurationText.Text = months.ToString();
                                currentPlanDurationUnitText.Text = months == 1 ? "Month" : "Months";
                            }
                            else
                            {
                                // Durations under 30 days, including 0, are still shown as "1
                                // Month".
                                currentPlanDurationText.Text = "1";
                                currentPlanDurationUnitText.Text = "Month";
                            }
                        }
                        else
                        {
                            // Without server data, the duration comes from exact, case-sensitive
                            // plan tags. Any other tag falls back to "6 Months".
                            switch (currentPlan)
                            {
                                case "plan1Month":
                                    currentPlanDurationText.Text = "1";
                                    currentPlanDurationUnitText.Text = "Month";
                                    break;
                                case "plan6Months":
                                    currentPlanDurationText.Text = "6";
                                    currentPlanDurationUnitText.Text = "Months";
                                    break;
                                case "plan12Months":
                                    currentPlanDurationText.Text = "12";
                                    currentPlanDurationUnitText.Text = "Months";
                                    break;
                                default:
                                    currentPlanDurationText.Text = "6";
                                    currentPlanDurationUnitText.Text = "Months";
                                    break;
                            }
                        }
                    }
                    
                    var remainingDaysGrid = FindName("RemainingDaysGrid") as Grid;
                    if (remainingDaysGrid != null)
                    {
                        // The remaining-days section is hidden whenever values are refreshed.
                        remainingDaysGrid.Visibility = Visibility.Collapsed;
                    }
                    
                    var totalAmountText = FindName("TotalAmountText") as TextBlock;
                    if (totalAmountText != null)
                        totalAmountText.Text = $"€{totalAmount:F2}";
                }
                catch (Exception)
                {
                }
            });
            
        }
        
        private void Overlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The Source check closes the popup only when the overlay itself is clicked, not when
            // a click bubbles up from content inside it.
            if (e.Source == sender)
            {
                ClosePopupAsync();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            ClosePopupAsync();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            ClosePopupAsync();
        }
        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag must be set before closing, because RemoveFromParent reads it when
            // completing the caller's task.
            IsConfirmed = true;
            ClosePopupAsync();
        }

        private async Task ClosePopupAsync()
        {
            try
            {
                var slideDownAnimation = Resources["SlideDownAnimation"] as System.Windows.Media.Animation.Storyboard;
                // Removal runs from SlideDownAnimation_Completed once this storyboard finishes, so
                // the popup stays attached while it slides out.
                slideDownAnimation?.Begin();
            }
            catch (Exception)
            {
                // If starting the storyboard throws, the popup is removed at once without
                // animating.
                RemoveFromParent();
            }
        }

        private void SlideDownAnimation_Completed(object sender, EventArgs e)
        {
            RemoveFromParent();
        }
        private void RemoveFromParent()
        {
            try
            {
                // This completes the task that ShowUpgradePaymentAsync is awaiting, which resumes
                // the caller with the user's choice.
                _taskCompletionSource?.SetResult(IsConfirmed);

                var parent = this.Parent as Panel;
                if (parent != null)
                {
                    parent.Children.Remove(this);
                }
                
                // The static reference is cleared only if it still points to this instance, so a
                // newer popup opened meanwhile stays tracked.
                if (_currentPopup == this)
                {
                    _currentPopup = null;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
