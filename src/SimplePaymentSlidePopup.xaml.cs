/*
 * Shows a slide-up overlay that confirms a plan payment and lets the caller await the user's yes
 * or no. ShowPaymentAsync moves itself onto the UI thread and refuses to open while other popups
 * are active. It closes any earlier instance, adds a new control to the overlay host and returns a
 * task. When the control loads, PopulateData fills the price rows and total, and checkbox changes
 * recompute them. Close, confirm and overlay clicks all run ClosePopupAsync, which starts the
 * slide-down; SlideDownAnimation_Completed then calls RemoveFromParent, which completes the task
 * with IsConfirmed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lanratra.VPN.Helpers;
using System.Windows.Media.Animation;
using System.Threading.Tasks;

namespace Lanratra.VPN
{
    public partial class SimplePaymentSlidePopup : UserControl
    {
        // Instance variables
        private string selectedPlan;
        private bool isDedicatedIPSelected;
        private double planPrice;
        private double totalAmount;
        /// <summary>
        /// A positive credit is subtracted from the total and also makes the credit row and divider
        /// visible.
        /// </summary>
        private double creditAmount;
        private int daysRemaining;
        /// <summary>
        /// Each popup gets its own source, which RemoveFromParent completes and ShowPaymentAsync
        /// awaits.
        /// </summary>
        private TaskCompletionSource<bool> _taskCompletionSource;
        
        // Payment result properties
        public bool IsConfirmed { get; private set; }
        
        // Static variables
        private static SimplePaymentSlidePopup _currentPopup;

        public SimplePaymentSlidePopup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the payment confirmation popup for plan upgrade
        /// </summary>
        public static async Task<bool> ShowPaymentAsync(string planName, double planPrice, bool isDedicatedIPSelected = false, double creditAmount = 0, int daysRemaining = 0)
        {
            try
            {
                // Called from a background thread, the method re-runs itself on the UI thread and
                // awaits the task that call returns.
                if (!Application.Current.Dispatcher.CheckAccess())
                {
                    return await Application.Current.Dispatcher.InvokeAsync(() => 
                        ShowPaymentAsync(planName, planPrice, isDedicatedIPSelected, creditAmount, daysRemaining)).Result;
                }

                // The payment popup does not stack over another overlay, so the caller gets false,
                // the same answer as a cancel.
                if (PopupOverlayHelper.HasActivePopups())
                {
                    return false;
                }

                // Only one instance is tracked. ClosePopupAsync returns once the slide-down has
                // started, so the previous popup is removed, and its caller answered, only when
                // that animation completes.
                if (_currentPopup != null)
                {
                    await _currentPopup.ClosePopupAsync();
                }

                var popup = new SimplePaymentSlidePopup();
                popup.selectedPlan = planName;
                popup.planPrice = planPrice;
                popup.isDedicatedIPSelected = isDedicatedIPSelected;
                popup.creditAmount = creditAmount;
                popup.daysRemaining = daysRemaining;
                popup._taskCompletionSource = new TaskCompletionSource<bool>();

                _currentPopup = popup;

                var host = OverlayHost.Resolve();
                // This exception is caught below, so a missing host also yields false.
                if (host == null)
                    throw new InvalidOperationException("Could not find suitable container for popup");

                host.Children.Add(popup);
                OverlayHost.StretchOver(host, popup);
                // A z-index of 1000 keeps the popup above sibling elements with a lower z-index in
                // the host.
                Panel.SetZIndex(popup, 1000);

                // Filling and animating wait for Loaded, which fires after the control has joined
                // the host's visual tree.
                popup.Loaded += (sender, e) =>
                {
                    popup.PopulateData();
                    var slideUpAnimation = popup.Resources["SlideUpAnimation"] as Storyboard;
                    slideUpAnimation?.Begin(popup);
                };

                // Suspends until RemoveFromParent sets the result, which is true only if Confirm
                // was clicked before closing.
                return await popup._taskCompletionSource.Task;
            }
            catch (Exception)
            {
                // Any failure counts as not confirmed.
                return false;
            }
        }

        private void PopulateData()
        {
            DedicatedIPCheckbox.IsChecked = isDedicatedIPSelected;
            UpdatePlanInfo();
            CalculateTotal();
            UpdateRowVisibility();
        }


        private void UpdatePlanInfo()
        {
            // Plan info
            if (NewPlanNameText != null)
            {
                NewPlanNameText.Text = selectedPlan ?? "Plan";
            }
            if (NewPlanPriceText != null)
            {
                NewPlanPriceText.Text = $"€{planPrice:F2}";
            }
        }

        /// <summary>
        /// Example: a 9.99 plan with the dedicated IP and 3.00 credit gives 9.99 + 4.99 - 3.00 =
        /// 11.98, shown as "€11.98". With a credit of 20.00 the sum is -5.02, which is clamped to
        /// "€0.00". The credit and days texts are written only when positive; their visibility is
        /// set in UpdateRowVisibility.
        /// </summary>
        private void CalculateTotal()
        {
            totalAmount = planPrice;
            if (isDedicatedIPSelected)
            {
                // The dedicated IP add-on is a fixed 4.99, the same amount as the label set in
                // UpdateRowVisibility.
                totalAmount += 4.99;
            }

            // Subtract credit
            totalAmount -= creditAmount;

            // Update credit display
            if (CreditAmountText != null && creditAmount > 0)
            {
                CreditAmountText.Text = $"-€{creditAmount:F2}";
            }

            // Update days remaining
            if (DaysRemainingText != null && daysRemaining > 0)
            {
                DaysRemainingText.Text = $"({daysRemaining} days remaining)";
            }

            // Ensure total doesn't go negative
            if (totalAmount < 0)
            {
                totalAmount = 0;
            }

            if (TotalAmountText != null)
            {
                TotalAmountText.Text = $"€{totalAmount:F2}";
            }
        }

        /// <summary>
        /// Shows/hides rows based on active toggles:
        /// the Dedicated IP row tracks the checkbox, and the
        /// Credit row (plus its divider) shows only when the
        /// customer has a carried-over credit to apply.
        /// </summary>
        private void UpdateRowVisibility()
        {
            if (DedicatedIPRow != null)
            {
                DedicatedIPRow.Visibility = isDedicatedIPSelected
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            // The credit row, divider and days text appear only with a positive credit, and the
            // days text also needs daysRemaining above zero.
            var hasCredit = creditAmount > 0;
            if (CreditRow != null)
            {
                CreditRow.Visibility = hasCredit
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            if (DaysRemainingText != null)
            {
                DaysRemainingText.Visibility = hasCredit && daysRemaining > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            if (Divider != null)
            {
                Divider.Visibility = hasCredit
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (DedicatedIPPriceText != null)
            {
                DedicatedIPPriceText.Text = "€4.99";
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Close without confirming - this counts as cancelling
            _ = ClosePopupAsync();
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // Set confirmation flag and close popup
            IsConfirmed = true;
            _ = ClosePopupAsync();
        }

        /// <summary>
        /// e.Source equals sender only when the overlay element itself was clicked, so clicks
        /// inside the card do not close it.
        /// </summary>
        private void Overlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only close if clicking on the overlay area directly
            if (e.Source == sender)
            {
                _ = ClosePopupAsync();
            }
        }

        /// <summary>
        /// This method contains no await, so it returns as soon as the storyboard has begun. The
        /// catch path skips the animation and removes the popup at once.
        /// </summary>
        private async Task ClosePopupAsync()
        {
            try
            {
                // Start the slide down animation
                var slideDownAnimation = Resources["SlideDownAnimation"] as Storyboard;
                slideDownAnimation?.Begin();
                
                // The popup is removed when the animation completes
            }
            catch (Exception)
            {
                // If animation fails, remove popup immediately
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
                // The result is set before the control is detached, so the awaiting caller
                // receives IsConfirmed: false unless Confirm was pressed.
                _taskCompletionSource?.SetResult(IsConfirmed);

                // Remove from parent container
                if (this.Parent is Panel parentPanel)
                {
                    parentPanel.Children.Remove(this);
                }

                // Clear current popup reference
                if (_currentPopup == this)
                {
                    // The reference is cleared only if it still points here, because a newer popup
                    // may already have replaced it.
                    _currentPopup = null;
                }
            }
            catch (Exception)
            {
                // Silently fail if there are any issues with cleanup
            }
        }
        
        private void DedicatedIPCheckbox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DedicatedIPCheckbox != null)
                {
                    // An indeterminate (null) check state counts as unchecked, and the total and
                    // rows are then recomputed from the new flag.
                    isDedicatedIPSelected = DedicatedIPCheckbox.IsChecked ?? false;
                    CalculateTotal();
                    UpdateRowVisibility();
                }
            }
            catch (Exception)
            {
                // Silently handle any errors
            }
        }

    }
}
