using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Lanratra.VPN.Models;
using Lanratra.VPN.Services;

namespace Lanratra.VPN.Safety
{
    /// <summary>
    /// Moving between the Safety and Tools pages inside the main window's frame, and the paid-plan
    /// gate their tools sit behind.
    /// </summary>
    public static class SafetyNav
    {
        /// <summary>The page each page was opened from, for its back button.</summary>
        private static readonly ConditionalWeakTable<Page, Page> From = new ConditionalWeakTable<Page, Page>();

        // The plan as last read, and for whom: another sign-in or the plan's end turns it off.
        private static string _planOwner;
        private static DateTime _planUntil;

        /// <summary>
        /// True while the signed-in account has an active paid subscription, as the program reads
        /// it from /subscription/current. A trial does not count: "These tools come with a paid plan".
        /// </summary>
        public static bool HasPlan
        {
            get
            {
                string owner = Owner();
                return owner != null && owner == _planOwner && DateTime.UtcNow <= _planUntil;
            }
        }

        /// <summary>Raised on the UI thread when HasPlan changes after a refresh.</summary>
        public static event EventHandler PlanChanged;

        private static string Owner()
        {
            string token = AuthTokenManager.CurrentToken;
            if (string.IsNullOrEmpty(token)) return null;
            return AuthTokenManager.UserId ?? token;
        }

        /// <summary>Reads the subscription (the shared 30-minute cache first) and updates HasPlan. Never throws.</summary>
        public static async Task RefreshPlanAsync()
        {
            string owner = Owner();
            SubscriptionData sub = null;
            try
            {
                if (owner != null)
                {
                    var response = await new SubscriptionService()
                        .GetCurrentSubscriptionAsync(AuthTokenManager.CurrentToken).ConfigureAwait(false);
                    sub = response != null && response.Success ? response.Data?.Subscription : null;
                }
            }
            catch (Exception ex)
            {
                VpnLog.Write("Safety couldn't read the plan: " + ex.Message, "Warning");
                return;
            }
            bool paid = IsPaid(sub);
            OnUi(() =>
            {
                bool had = HasPlan;
                _planOwner = paid ? owner : null;
                _planUntil = paid ? sub.ExpiryDate : DateTime.MinValue;
                if (HasPlan != had) PlanChanged?.Invoke(null, EventArgs.Empty);
            });
        }

        /// <summary>Active, not a trial and not past its expiry, as EntitlementService and the subscription prompt read it.</summary>
        internal static bool IsPaid(SubscriptionData sub)
        {
            return sub != null && !sub.IsTrial
                && string.Equals(sub.Status, "active", StringComparison.OrdinalIgnoreCase)
                && DateTime.UtcNow <= sub.ExpiryDate;
        }

        /// <summary>After a purchase (from any thread): read the plan again, so open pages unlock.</summary>
        public static void InvalidatePlan()
        {
            _ = RefreshPlanAsync();
        }

        private static void OnUi(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) action();
            else dispatcher.BeginInvoke(action);
        }

        public static void Go(Page from, Page to)
        {
            From.Remove(to);
            From.Add(to, from);
            from.NavigationService?.Navigate(to);
        }

        /// <summary>Back to the page this one was opened from.</summary>
        public static void Back(Page page)
        {
            var nav = page.NavigationService;
            if (nav == null) return;
            if (nav.CanGoBack) nav.GoBack();
            else if (From.TryGetValue(page, out Page from)) nav.Navigate(from);
        }

        /// <summary>"‹ " and the title of the page this one was opened from, e.g. "‹ Tools".</summary>
        public static string BackLabel(Page page)
        {
            string title = From.TryGetValue(page, out Page from) ? from.Title : null;
            return "‹ " + (string.IsNullOrWhiteSpace(title) ? "Back" : title);
        }

        /// <summary>The program's plan page; its own back button returns here.</summary>
        public static void OpenPlans(Page page)
        {
            page.NavigationService?.Navigate(new PaymentPage());
        }
    }
}
