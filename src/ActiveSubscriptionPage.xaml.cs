/*
 * Acts mainly as a redirect: once loaded, it navigates to the upgrade page and removes its own
 * back-stack entry, so Back skips it. It also owns a PaymentHandler whose completion event reloads
 * the current subscription. The reload then shows either the plan card or the no-subscription
 * text. `_currentSubscription` is set only by that reload and read only by
 * ShowSubscriptionDetails.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Threading.Tasks;
using Lanratra.VPN.Models;
using Lanratra.VPN.Services;

namespace Lanratra.VPN
{
    /// <summary>
    /// Active Subscription Page
    /// Displays current subscription details and allows upgrade
    /// </summary>
    public partial class ActiveSubscriptionPage : Page
    {
        /// <summary>
        /// Set only when a refresh returns a subscription whose status is "active".
        /// </summary>
        private SubscriptionData _currentSubscription;
        private readonly SubscriptionService _subscriptionService = new SubscriptionService();
        /// <summary>
        /// Each page instance has its own handler, whose events are hooked in the constructor.
        /// </summary>
        private readonly PaymentHandler _paymentHandler = new PaymentHandler();

        public ActiveSubscriptionPage()
        {
            InitializeComponent();
            Loaded += ActiveSubscriptionPage_Loaded;

            // Subscribe to payment handler events for automatic refresh
            _paymentHandler.PaymentCompleted += OnPaymentCompleted;
            _paymentHandler.PaymentTimedOut += OnPaymentTimedOut;
        }

        private void ActiveSubscriptionPage_Loaded(object sender, RoutedEventArgs e)
        {
            var nav = NavigationService;
            // When the page is not hosted in a navigation container, no redirect happens and the
            // page stays as it is.
            if (nav == null) return;

            NavigatedEventHandler handler = null;
            // The handler detaches itself on the first Navigated, which follows the upgrade
            // navigation. RemoveBackEntry then drops this page's entry. Any failure there is
            // ignored and the entry simply stays.
            handler = (s, args) =>
            {
                nav.Navigated -= handler;
                try { if (nav.CanGoBack) nav.RemoveBackEntry(); } catch (Exception) { }
            };
            nav.Navigated += handler;

            nav.Navigate(new SubscriptionUpgradePage());
        }

        private void ShowSubscriptionDetails()
        {
            CurrentPlanCard.Visibility = Visibility.Visible;
            NoSubscriptionText.Visibility = Visibility.Collapsed;

            // Populate plan details
            PlanNameText.Text = _currentSubscription.PlanDetails?.Name ?? _currentSubscription.Plan ?? "Subscription";
            PlanStatusText.Text = "Active";
            PlanStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2FD07A"));
            // Formats as abbreviated month, two-digit day and four-digit year.
            PlanExpiryText.Text = $"Valid until: {_currentSubscription.ExpiryDate:MMM dd, yyyy}";
        }

        private void ShowNoSubscription()
        {
            CurrentPlanCard.Visibility = Visibility.Collapsed;
            NoSubscriptionText.Visibility = Visibility.Visible;
        }

        // Back button navigation
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService?.CanGoBack == true)
                NavigationService.GoBack();
        }

        private void UpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.Navigate(new SubscriptionUpgradePage());
        }

        /// <summary>
        /// Called when payment is completed - refreshes UI to show active subscription
        /// </summary>
        private void OnPaymentCompleted(SubscriptionData subscription)
        {
            // Refresh UI on UI thread
            Application.Current.Dispatcher.Invoke(async () =>
            {
                await RefreshSubscriptionData();
            });
        }

        /// <summary>
        /// Called when payment polling times out
        /// </summary>
        private void OnPaymentTimedOut()
        {
        }

        /// <summary>
        /// Refresh subscription data from backend
        /// </summary>
        private async Task RefreshSubscriptionData()
        {
            var token = AuthTokenManager.CurrentToken;
            // Without a token the screen is left as it is.
            if (!string.IsNullOrEmpty(token))
            {
                // Clear cache and fetch fresh data
                var response = await _subscriptionService.GetCurrentSubscriptionAsync(token, true);
                if (response?.Success == true)
                {
                    // The status comparison ignores case, so "Active" and "ACTIVE" both count.
                    if (response.Data?.Subscription != null && 
                        string.Equals(response.Data.Subscription.Status, "active", StringComparison.OrdinalIgnoreCase))
                    {
                        _currentSubscription = response.Data.Subscription;
                        ShowSubscriptionDetails();
                    }
                    else
                    {
                        ShowNoSubscription();
                    }
                }
                else
                {
                    // A null response or an unsuccessful one also shows the no-subscription view.
                    ShowNoSubscription();
                }
            }
        }
    }
}
