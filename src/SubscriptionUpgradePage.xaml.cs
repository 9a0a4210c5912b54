using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Lanratra.VPN.Models;
using Lanratra.VPN.Services;

namespace Lanratra.VPN
{
    /// <summary>
    /// The Subscription page (ActiveSubscriptionPage forwards here): the current plan and the
    /// plans to move to, bought through PaymentHandler.
    /// </summary>
    public partial class SubscriptionUpgradePage : Page
    {
        private readonly PlanService _plans = new PlanService();
        /// <summary>The paid plan being upgraded from; null for a trial or no subscription.</summary>
        private SubscriptionData _current;
        private bool _buying;

        public SubscriptionUpgradePage()
        {
            InitializeComponent();
            Loaded += async (s, e) => await LoadAsync();
        }

        /// <summary>
        /// Fills a plan name and a status line from the account's subscription; the menu's summary
        /// shares it. Returns the subscription, or null when there is none or it is unknown.
        /// </summary>
        internal static async Task<SubscriptionData> ShowPlanAsync(TextBlock name, TextBlock note, bool forceRefresh)
        {
            var token = AuthTokenManager.CurrentToken;
            var service = new SubscriptionService();
            var sub = (await service.GetCurrentSubscriptionAsync(token, forceRefresh))?.Data?.Subscription;
            name.Text = sub == null ? "No active plan" : SubscriptionService.GetSubscriptionDisplayName(sub);
            note.Text = sub == null ? "Pick a plan to connect."
                : !string.Equals(sub.Status, "active", StringComparison.OrdinalIgnoreCase) ? $"Not active ({sub.Status})"
                : $"Active · {await service.GetDaysRemainingAsync(token, sub)} days left · until {sub.ExpiryDate:MMM dd, yyyy}";
            return sub;
        }

        private async Task LoadAsync()
        {
            var sub = await ShowPlanAsync(PlanNameText, PlanNoteText, false);
            _current = sub != null && !sub.IsTrial
                && string.Equals(sub.Status, "active", StringComparison.OrdinalIgnoreCase) ? sub : null;

            // Plan durations are months, the subscription's days: only longer plans are an upgrade.
            int currentDays = _current?.PlanDetails?.Duration ?? 0;
            var plans = (await _plans.GetPlansAsync()).Where(p => p.Duration * 30 > currentDays).OrderBy(p => p.Duration).ToList();
            PlanList.ItemsSource = plans;
            NoPlansText.Visibility = plans.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void Plan_Click(object sender, RoutedEventArgs e)
        {
            if (_buying || !((sender as FrameworkElement)?.DataContext is Plan plan)) return;
            _buying = true;
            try
            {
                // A paid plan is upgraded from (the popup tags read like "plan12Months"); anyone
                // else confirms a plain purchase.
                bool confirmed = _current != null
                    ? await UpgradePaymentSlidePopup.ShowUpgradePaymentAsync(_current.Plan, "plan" + plan.Duration + (plan.Duration == 1 ? "Month" : "Months"))
                    : await SimplePaymentSlidePopup.ShowPaymentAsync(plan.Name, (double)plan.Price);
                if (confirmed && await new PaymentHandler().HandlePlanPurchaseAsync(plan.Id, plan.Duration >= 12 ? "yearly" : "monthly", plan.Duration))
                    await LoadAsync();
            }
            finally
            {
                _buying = false;
            }
        }
    }
}
