using Lanratra.VPN.Services;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Lanratra.VPN.Models;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// Drives one plan purchase from the login check to the post-payment refresh. It raises
    /// PaymentCompleted or PaymentTimedOut when the flow or the subscription monitor reports an
    /// outcome. The trial and period fields are overwritten at the start of every purchase, so they
    /// describe only the latest one.
    /// </summary>
    public class PaymentHandler
    {
        private readonly PaymentService _paymentService;
        private readonly SubscriptionMonitor _subscriptionMonitor;
        private readonly AuthService _authService;
        private const string TAG = "[PaymentHandler]";

        /// <summary>True when the active payment/plan flow is a free reseller trial.</summary>
        private bool _trial;
        /// <summary>
        /// Trial length sent by the backend. When it is 0, both the terms dialog and the success
        /// text fall back to 3 days.
        /// </summary>
        private int _trialDays;
        /// <summary>
        /// Plan length passed by the caller. 0 means the caller gave none, and the billing cycle
        /// then decides the period shown in the trial terms.
        /// </summary>
        private int _durationMonths;

        /// <summary>Did the last payment flow open a FREE TRIAL?</summary>
        public bool StartedTrial => _trial;

        public event Action<SubscriptionData> PaymentCompleted;
        public event Action PaymentTimedOut;

        /// <summary>
        /// Last fallback for the trial-terms period, used when neither the plan nor the caller
        /// supplies a duration.
        /// </summary>
        private string _billingCycle = "monthly";

        public PaymentHandler()
        {
            _authService = new AuthService();
            _paymentService = new PaymentService(_authService);
            _subscriptionMonitor = new SubscriptionMonitor();
            // These events can arrive after HandlePlanPurchaseAsync has returned, because
            // monitoring only starts at the end of a success or a timeout.
            _subscriptionMonitor.SubscriptionUpdated += OnSubscriptionUpdated;
            _subscriptionMonitor.PaymentTimeout += OnPaymentTimeout;
        }

        /// <summary>
        /// Returns true only when polling reports a completed payment. Every other exit returns
        /// false, including declined trial terms (no dialog) and exceptions (error dialog).
        /// </summary>
        public async Task<bool> HandlePlanPurchaseAsync(string planId, string billingCycle = "monthly", int durationMonths = 0)
        {
            // Stored before any await so the trial-terms dialog reads this call's values.
            _durationMonths = durationMonths;
            _billingCycle = billingCycle;
            try
            {
                if (!_authService.IsAuthenticated())
                {
                    ShowErrorDialog("Please log in to purchase a subscription.");
                    return false;
                }

                // A reseller-bound account stops here, before any checkout session exists, so
                // nothing is opened.
                var resellerMessage = await ResellerContactAsync();
                if (resellerMessage != null)
                {
                    ShowResellerContact(resellerMessage);
                    return false;
                }

                // 1. Ask backend for a session
                ShowLoadingDialog("Creating secure payment session...");
                var sessionResponse = await _paymentService.CreatePaymentSessionAsync(planId, billingCycle);
                HideLoadingDialog();

                // Data can be present even on failure, because PaymentService copies it from the
                // error body so the reseller billing details survive.
                if (!sessionResponse.Success || sessionResponse.Data == null)
                {
                    // Reseller-managed, mid-term lock: the account's plan is billed by its reseller and plan
                    // changes are locked for this period. Surface it like the referral-lock case (the
                    // "Contact your reseller" prompt) rather than a generic error string.
                    if (sessionResponse.Code == "BILLED_ELSEWHERE" && sessionResponse.Data?.Billing?.IsReseller == true)
                    {
                        ShowResellerContact(BillingInfo.ResellerText(sessionResponse.Message, sessionResponse.Data.Billing.ResellerId));
                        return false;
                    }
                    // Paid referral-credit lock: present it as the mid-term-lock notice, not a generic error.
                    if (sessionResponse.Code == "BILLED_ELSEWHERE")
                    {
                        ShowBilledElsewhereDialog(sessionResponse.Message);
                        return false;
                    }
                    ShowErrorDialog($"Failed to create payment session: {sessionResponse.Message}");
                    return false;
                }

                // 2. Trial backstop — before anything is opened, require explicit consent. The reseller
                //    trial gives unlimited access and is chargeable on renewal; it must never be silent.
                _trial = sessionResponse.Data.Trial;
                // TrialDays is stored as sent, even 0; the dialogs substitute 3 in that case.
                _trialDays = sessionResponse.Data.TrialDays;
                // Declining the terms returns false silently, and the payment page is never
                // opened.
                if (_trial && !(await ShowTrialTermsAsync(sessionResponse.Data)).Confirmed)
                {
                    return false;
                }

                // 3. Open backend-generated URL in the browser — do not construct links here.
                OpenBrowserForPayment(sessionResponse.Data.PaymentUrl);

                // 4. Poll status (30 minutes)
                var result = await PollPaymentStatus(sessionResponse.Data.SessionId, TimeSpan.FromMinutes(30));

                // 5. Handle result
                return await HandlePaymentResult(result);
            }
            catch (Exception ex)
            {
                // Clears the loading state in case the exception was thrown between showing and
                // hiding it.
                HideLoadingDialog();
                ShowErrorDialog($"Failed to initiate payment: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The reseller free-trial terms, shown before the trial is opened so the offer is never silent.
        /// </summary>
        private Task<LanratraDialogResult> ShowTrialTermsAsync(PaymentSessionData session)
        {
            // Same 3-day default as ActivationMessage, so the consent text and the success text
            // agree.
            int days = _trialDays > 0 ? _trialDays : 3;
            string price = session.Plan != null ? session.Plan.Price.ToString("0.00") : null;
            // Period precedence is the plan's own duration, then the caller's durationMonths, then
            // 12 for a "yearly" cycle, else 1. For example, no plan, durationMonths 0 and cycle
            // "yearly" give 12, which reads "per year".
            string period = PeriodLabel(session.Plan != null && session.Plan.Duration > 0 ? session.Plan.Duration
                : _durationMonths > 0 ? _durationMonths : _billingCycle == "yearly" ? 12 : 1);
            // Today on the local clock plus the trial days, written as day, full month name and
            // year in the current culture.
            string lastDay = DateTime.Now.AddDays(days).ToString("d MMMM yyyy");
            // Without a plan there is no price, so the text leaves out the renewal amount rather
            // than showing zero.
            var body = price != null
                ? $"Free for {days} days, then €{price} per {period}. Cancel anytime before {lastDay} and you will not be charged."
                : $"Free for {days} days. Cancel anytime before {lastDay} and you will not be charged.";

            // Invoke runs the dialog call on the UI thread and hands its task back unawaited; the
            // caller awaits the user's choice.
            return System.Windows.Application.Current.Dispatcher.Invoke(
                () => LanratraDialog.TellAsync(DialogTone.Neutral, "Free trial",
                    $"Your {days}-day free trial", body, "Continue",
                    "M2 7h20M2 7a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2M2 7v10a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2V7M6 15h4"));
        }

        /// <summary>Readable plan period for customer-facing text: 1 month, 6 months, 1 year, 2 years.</summary>
        private static string PeriodLabel(int months)
        {
            // 24 or more gives "2 years", 12 to 23 gives "year", 2 to 11 gives "N months", and 1
            // or less (including 0 and negatives) gives "month". Callers write "per {period}", so
            // 6 reads "per 6 months".
            if (months >= 24) return "2 years";
            if (months >= 12) return "year";
            if (months > 1) return $"{months} months";
            return "month";
        }

        private void OpenBrowserForPayment(string paymentUrl)
        {
            // Only absolute http or https URLs are launched. A null, relative or other-scheme
            // value stops here, because a shell-executed string can also start a local program or
            // file.
            if (!Uri.TryCreate(paymentUrl, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                ShowErrorDialog("Failed to open browser: invalid payment link.");
                return;
            }

            try
            {
                // UseShellExecute hands the URL to Windows, which opens the default browser.
                // AbsoluteUri passes the parsed form, not the raw string.
                var psi = new ProcessStartInfo
                {
                    FileName = uri.AbsoluteUri,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                // Reported but not rethrown, so the caller still goes on to poll the session.
                ShowErrorDialog($"Failed to open browser: {ex.Message}");
            }
        }

        private void ShowPaymentInstructionDialog()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                LanratraDialog.TellAsync(DialogTone.Neutral, "Payment", "Finish paying in your browser",
                    "Lanratra opened a secure payment page. Complete the payment there and come back, " +
                    "and your subscription activates on its own.", "Got it",
                    "M2 7h20M2 7a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2M2 7v10a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2V7M6 15h4");
            });
        }

        private void ShowLoadingDialog(string message)
        {
        }

        private void HideLoadingDialog()
        {
        }

        /// <summary>
        /// These dialog helpers marshal to the UI thread, so they can be called from any thread.
        /// TellAsync's task is not awaited, so they return without waiting for the user.
        /// </summary>
        private void ShowErrorDialog(string message)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                BringAppToFront();
                LanratraDialog.TellAsync(DialogTone.Danger, "Payment", "That payment could not start", message, "Close",
                    "M12 9v4M12 17h.01M10.3 3.9 1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0Z");
            });
        }

        /// <summary>
        /// The account's current reseller line, if it is reseller-billed. Checked before a plan purchase so
        /// the customer gets the reseller's own contact details instead of an internal error.
        /// </summary>
        internal static async Task<string> ResellerContactAsync()
        {
            // A missing response or subscription counts as not reseller-bound, and the purchase
            // goes on.
            var sub = (await new SubscriptionService().GetCurrentSubscriptionAsync(AuthTokenManager.CurrentToken))?.Data?.Subscription;
            return sub != null && sub.ResellerBound ? sub.ResellerContactText : null;
        }

        /// <summary>
        /// Shows the message as given; callers pass either the subscription's contact text or
        /// BillingInfo.ResellerText.
        /// </summary>
        internal static void ShowResellerContact(string message)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                BringAppToFront();
                LanratraDialog.TellAsync(DialogTone.Neutral, "Subscription", "Contact your reseller", message, "Close",
                    "M12 22a10 10 0 1 0 0-20 10 10 0 0 0 0 20ZM12 16v-4M12 8h.01");
            });
        }

        /// <summary>
        /// Tells the user their purchase can't start because the account is on another subscription that is
        /// still running — so it isn't billed twice or discounts the new package off the outgoing one. Goes
        /// through the custom themed dialog, brought to the front as a system-level prompt (the app's other
        /// error dialogs do the same, so this one does not pop up behind the main window).
        /// </summary>
        private void ShowBilledElsewhereDialog(string message)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                BringAppToFront();
                LanratraDialog.TellAsync(DialogTone.Neutral, "Subscription", "Your plan is billed elsewhere",
                    message, "Close",
                    "M12 9v4M12 17h.01M10.3 3.9 1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0Z");
            });
        }

        /// <summary>
        /// The window to parent a purchase prompt to, so it sits over the app (and on the app's screen)
        /// instead of landing on its own default location behind the main window.
        /// </summary>
        private Window GetActiveWindow() =>
            Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? Application.Current.MainWindow
            ?? Application.Current.Windows.OfType<Window>().FirstOrDefault();

        /// <summary>
        /// The async lambda's task is not awaited, so Invoke returns at its first await and
        /// PaymentCompleted can fire before the menu refresh finishes. Subscribers can receive
        /// PaymentCompleted from here as well as from HandlePaymentResult.
        /// </summary>
        private void OnSubscriptionUpdated(SubscriptionData subscription)
        {
            // Update the MainVPNPage to show the new plan
            Application.Current.Dispatcher.Invoke(async () =>
            {
                // Invalidate the subscription cache so the UI picks up the new plan
                MainVPNPage.InvalidateSubscriptionCache();

                // Refresh the menu page to show updated subscription data
                await RefreshMenuPageSubscription();
            });

            // Call the event handler with the updated subscription
            PaymentCompleted?.Invoke(subscription);
        }

        private async Task RefreshMenuPageSubscription()
        {
            try
            {
                // Refreshes only when the main window is a MainContainerWindow whose frame
                // currently shows MenuPage; otherwise it does nothing.
                var mainWindow = Application.Current.MainWindow as MainContainerWindow;

                // MenuPage is navigated into the main window's MainFrame.
                if (mainWindow?.MainFrame?.Content is Pages.MenuPage menuPage)
                {

                    // Refresh the subscription data
                    await menuPage.RefreshSubscriptionDataAsync();
                }
            }
            catch (Exception)
            {
                // Don't let the refresh routine crash the app.
            }
        }

        private void OnPaymentTimeout()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                LanratraDialog.TellAsync(DialogTone.Neutral, "Payment", "That payment link expired",
                    "The payment was not completed in time. Start the change again when you are ready.", "Close",
                    "M2 7h20M2 7a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2M2 7v10a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2V7M6 15h4");
            });
            PaymentTimedOut?.Invoke();
        }

        private async Task<PaymentResult> PollPaymentStatus(string sessionId, TimeSpan timeout)
        {
            // Deadline uses the local wall clock.
            var endTime = DateTime.Now.Add(timeout);
            var pollCount = 0;
            var consecutiveFailures = 0;

            // With 3 s between polls, 30 minutes allows at most about 600 status requests, and
            // fewer as request time adds up.
            while (DateTime.Now < endTime)
            {
                pollCount++;
                try
                {
                    var response = await _paymentService.GetPaymentSessionStatusAsync(sessionId);

                    if (response.Success && response.Data != null)
                    {
                        // Status is matched case-insensitively. A null or unrecognised status
                        // falls through like "pending" and polling continues.
                        var status = response.Data.Status?.ToLower();
                        // Only a successful, non-empty response resets the count. Five failures in
                        // a row end the poll, whether they are HTTP errors, exceptions or a mix.
                        consecutiveFailures = 0;

                        switch (status)
                        {
                            case "pending":
                                break;

                            case "completed":
                                return PaymentResult.Success("Payment completed successfully!", response.Data);

                            case "expired":
                                return PaymentResult.Failed("Payment session expired. Please try again.");

                            case "cancelled":
                                return PaymentResult.Cancelled("Payment was cancelled.");
                        }
                    }
                    else
                    {
                        // GetPaymentSessionStatusAsync catches its own exceptions and returns
                        // Success=false, so failures normally land here rather than in the catch
                        // below.
                        if (++consecutiveFailures >= 5)
                        {
                            // Fail fast — a service outage must not be reported (or appear) as a decline.
                            return PaymentResult.Failed(
                                "The payment service is not responding right now. No payment was taken. " +
                                "Please try again in a few minutes.");
                        }
                    }

                    await Task.Delay(3000); // check every 3s
                }
                catch (Exception)
                {
                    if (++consecutiveFailures >= 5)
                    {
                        return PaymentResult.Failed(
                            "The payment service is not responding right now. No payment was taken. " +
                            "Please try again in a few minutes.");
                    }
                    // After an exception the wait is 5 s instead of 3 s.
                    await Task.Delay(5000);
                }
            }

            // Reached only when the deadline passes with no terminal status. HandlePaymentResult
            // then keeps monitoring in case the payment completes late.
            return PaymentResult.Timeout("Payment confirmation timed out. Please check your account or contact support.");
        }

        private async Task<bool> HandlePaymentResult(PaymentResult result)
        {
            switch (result.Type)
            {
                case PaymentResultType.Success:
                    // Trial state comes from the backend, not the plan name — a paid plan never shows this.
                    if (result.SessionData != null)
                    {
                        // Replaces the pre-payment trial flag with the completed session's own
                        // value before the success title is chosen. TrialDays keeps the value from
                        // session creation when the status reports 0.
                        _trial = result.SessionData.Trial;
                        if (result.SessionData.TrialDays > 0) _trialDays = result.SessionData.TrialDays;
                    }
                    // Pull the backend's live entitlements BEFORE announcing success, so the UI shows the
                    // new plan right away instead of waiting for a later refresh.
                    await RefreshEntitlementsAsync();
                    ShowSuccessDialog(
                        _trial ? "Free trial started" : "Payment successful",
                        ActivationMessage(result));

                    // Invalidate the subscription cache so it's refreshed with the new plan
                    MainVPNPage.InvalidateSubscriptionCache();

                    // Start checking subscription updates
                    _subscriptionMonitor.StartMonitoring();

                    // Handle successful payment
                    PaymentCompleted?.Invoke(result.SessionData?.User != null ? ConvertToSubscriptionData(result.SessionData) : null);
                    // PaymentCompleted carries null when the status response has no user.
                    return true;

                case PaymentResultType.Failed:
                    // Failed covers both an expired session and repeated service failures.
                    ShowErrorDialog(result.Message);
                    return false;

                case PaymentResultType.Cancelled:
                    ShowInfoDialog(result.Message);
                    return false;

                case PaymentResultType.Timeout:
                    ShowInfoDialog(result.Message);
                    // Still try to monitor subscription updates in case payment was completed
                    _subscriptionMonitor.StartMonitoring();
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Names the plan the customer just activated, instead of the generic "payment successful" text.
        /// </summary>
        private string ActivationMessage(PaymentResult result)
        {
            // Example: a trial of 7 days on plan "Pro" gives "Your 7-day free trial of Pro has
            // started."
            var name = result.SessionData?.Plan?.Name;
            if (_trial)
            {
                var days = _trialDays > 0 ? _trialDays : 3;
                return string.IsNullOrWhiteSpace(name)
                    ? $"Your {days}-day free trial has started."
                    : $"Your {days}-day free trial of {name} has started.";
            }
            return string.IsNullOrWhiteSpace(name)
                ? "Your subscription is now active."
                : $"Your {name} subscription is now active.";
        }

        /// <summary>
        /// Pulls the backend's live entitlements so the UI reflects the new plan right away.
        /// Failures are swallowed.
        /// </summary>
        private static async Task RefreshEntitlementsAsync()
        {
            try
            {
                // Caches are cleared even when there is no token to refetch with.
                TrialStatusService.Invalidate();
                MainVPNPage.InvalidateSubscriptionCache();
                EntitlementService.ClearPersistedState();

                var token = AuthTokenManager.CurrentToken;
                if (string.IsNullOrEmpty(token)) return;

                var subs = new SubscriptionService();
                // ConfigureAwait(false) means the remaining steps may not resume on the UI thread,
                // so nothing added after them may touch UI objects directly.
                await subs.GetCurrentSubscriptionAsync(token, forceRefresh: true).ConfigureAwait(false);
                await subs.GetCurrentUserAsync(token).ConfigureAwait(false);
                await TrialStatusService.GetAsync(forceRefresh: true).ConfigureAwait(false);
                await SubscriptionSyncService.SyncNowAsync().ConfigureAwait(false);
                Lanratra.VPN.Safety.SafetyNav.InvalidatePlan();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Carries only the plan name, the price and a fixed "active" status. User is checked by
        /// the caller but not copied.
        /// </summary>
        private SubscriptionData ConvertToSubscriptionData(PaymentSessionStatusData sessionData)
        {
            try
            {
                // Convert the payment session status data to SubscriptionData.
                return new SubscriptionData
                {
                    Plan = sessionData.Plan?.Name ?? "Unknown Plan",
                    Status = "active",
                    Price = sessionData.Plan?.Price ?? 0m
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void ShowSuccessDialog(string title, string message)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                BringAppToFront();
                // The purchase already opened the customer's browser to pay, so the app is brought
                // forward first and the confirmation is shown over it.
                SuccessDialog.ShowSuccess(title, message);
            });
        }

        /// <summary>
        /// Bring the app forward before a purchase outcome is shown. The purchase opens the customer's
        /// browser to pay; once that page takes focus the window is pushed behind it, and a prompt raised
        /// then surfaces in the wrong place.
        /// </summary>
        private static void BringAppToFront()
        {
            try
            {
                var win = System.Windows.Application.Current.MainWindow;
                if (win == null) return;
                // Restored first, because activating a minimized window leaves it minimized.
                if (win.WindowState == System.Windows.WindowState.Minimized)
                    win.WindowState = System.Windows.WindowState.Normal;
                win.Show();
                win.Activate();
                // Setting Topmost on and back raises the window above others, including the
                // browser, without leaving it pinned on top.
                var wasTop = win.Topmost;
                win.Topmost = true;
                win.Topmost = wasTop;
            }
            catch (Exception)
            {
            }
        }

        private void ShowInfoDialog(string message)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                BringAppToFront();
                LanratraDialog.TellAsync(DialogTone.Neutral, "Payment", "Payment update", message, "Got it",
                    "M2 7h20M2 7a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2M2 7v10a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2V7M6 15h4");
            });
        }

        /// <summary>
        /// Stops the monitor that is started after a success or a timeout.
        /// </summary>
        public void StopMonitoring()
        {
            _subscriptionMonitor?.StopMonitoring();
        }

        /// <summary>
        /// PaymentHandler does not implement IDisposable, so a using block will not call this; it
        /// has to be called directly.
        /// </summary>
        public void Dispose()
        {
            _subscriptionMonitor?.Dispose();
            _paymentService?.Dispose();
            _authService?.Dispose();
        }
    }
}
