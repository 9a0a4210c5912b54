using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Lanratra.VPN.Models;
using Lanratra.VPN.Services;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// Comprehensive payment handling that manages the entire subscription purchase flow
    /// </summary>
    public class PaymentHandler
    {
        private readonly PaymentService _paymentService;
        private readonly SubscriptionMonitor _subscriptionMonitor;
        private readonly AuthService _authService;
        private const string TAG = "[PaymentHandler]";

        public event Action<SubscriptionData> PaymentCompleted;
        public event Action PaymentTimedOut;

        // Whether the active session is the no-card-needed free trial (drives the messaging).
        private bool _trial;
        private int _trialDays;
        private int _durationMonths; // selected duration, used for trial terms
        public bool StartedTrial => _trial;
        private string _billingCycle = "monthly"; // used as a trial-terms fallback

        public PaymentHandler()
        {
            _authService = new AuthService();
            _paymentService = new PaymentService(_authService);
            _subscriptionMonitor = new SubscriptionMonitor();

            // Subscribe to subscription updates
            _subscriptionMonitor.SubscriptionUpdated += OnSubscriptionUpdated;
            _subscriptionMonitor.PaymentTimeout += OnPaymentTimeout;
        }

        /// <summary>
        /// Create a payment session for the selected plan, confirm trial terms when it is a free trial,
        /// open the payment page in the browser and wait for the result
        /// </summary>
        public async Task<bool> HandlePlanPurchaseAsync(string planId, string billingCycle = "monthly", int durationMonths = 0)
        {
            // Stored before any check so the trial-terms fallback uses this purchase's values.
            _durationMonths = durationMonths;
            _billingCycle = billingCycle;
            try
            {
                if (!_authService.IsAuthenticated())
                {
                    ShowErrorDialog("Please log in to purchase a subscription.");
                    return false;
                }

                // Step 1: Create payment session
                ShowLoadingDialog("Creating secure payment session...");
                var sessionResponse = await _paymentService.CreatePaymentSessionAsync(planId, billingCycle);
                HideLoadingDialog();

                // Session creation failures are returned in the response and shown; only
                // exceptions reach the catch below.
                if (!sessionResponse.Success || sessionResponse.Data == null)
                {
                    ShowErrorDialog($"Failed to create payment session: {sessionResponse.Message}");
                    return false;
                }

                // Note if this session is the no-card-needed free trial; show the
                // trial terms (and take confirmation) before opening the browser.
                _trial = sessionResponse.Data.Trial;
                _trialDays = sessionResponse.Data.TrialDays;

                if (_trial)
                {
                    var decision = await ShowTrialTermsAsync(sessionResponse.Data);
                    // If the user declines, the method stops here and the session is never opened
                    // or polled.
                    if (!decision.Confirmed) return false;
                }

                // Step 2: Open system browser with payment URL
                OpenBrowserForPayment(sessionResponse.Data.PaymentUrl);

                // Step 3: Poll for payment status (instead of waiting indefinitely)
                var paymentResult = await PollPaymentStatus(sessionResponse.Data.SessionId, TimeSpan.FromMinutes(30));

                // Step 4: Handle result
                return await HandlePaymentResult(paymentResult);
            }
            catch (Exception ex)
            {
                HideLoadingDialog();
                ShowErrorDialog($"Failed to initiate payment: {ex.Message}");
                return false;
            }
        }

        // Show the trial terms in a branded Lanratra dialog before opening the
        // browser, not a Windows MessageBox. Returns whether the user confirmed.
        private Task<LanratraDialogResult> ShowTrialTermsAsync(PaymentSessionData session)
        {
            // With no day count from the server, 7 days is assumed, and ActivationMessage uses the
            // same default.
            var days = _trialDays > 0 ? _trialDays : 7;
            var price = session.Plan != null ? session.Plan.Price.ToString("0.00") : null;
            // Months come from the plan duration, then the chosen duration, then the billing
            // cycle. Example: no plan, no duration and "yearly" give 12, which reads "year".
            var period = PeriodLabel(session.Plan != null && session.Plan.Duration > 0
                ? session.Plan.Duration
                : _durationMonths > 0 ? _durationMonths : (_billingCycle == "yearly" ? 12 : 1));
            // The charge date is counted from now on this machine, not from when the server starts
            // the trial.
            var charge = DateTime.Now.AddDays(days).ToString("d MMMM yyyy");

            var body = price == null
                ? $"Free for {days} days. Cancel anytime before {charge} and you will not be charged."
                : $"Free for {days} days, then €{price} per {period}. Cancel anytime before {charge} and you will not be charged.";

            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
                LanratraDialog.TellAsync(
                    DialogTone.Neutral,
                    "Free trial",
                    $"Your {days}-day free trial",
                    body,
                    "Continue",
                    "M2 7h20M2 7a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2M2 7v10a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2V7M6 15h4"));
        }

        /// <summary>
        /// Example: 24 or more reads "2 years", 12 to 23 reads "year", 6 reads "6 months", and 1 or
        /// less reads "month".
        /// </summary>
        private static string PeriodLabel(int months)
        {
            if (months >= 24) return "2 years";
            if (months >= 12) return "year";
            return months > 1 ? $"{months} months" : "month";
        }
        
        private void OpenBrowserForPayment(string paymentUrl)
        {
            try
            {
                // UseShellExecute hands the URL to the default browser; on failure the poll below
                // still runs.
                Process.Start(new ProcessStartInfo
                {
                    FileName = paymentUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ShowErrorDialog($"Failed to open browser: {ex.Message}");
            }
        }
        
        private void ShowPaymentInstructionDialog()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                LanratraDialog.TellAsync(
                    DialogTone.Neutral,
                    "Payment",
                    "Finish paying in your browser",
                    "Lanratra opened a secure payment page. Complete the payment there and come back, and your subscription activates on its own.",
                    "Got it",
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
        /// Runs on the UI thread because polling resumes off it.
        /// </summary>
        private void ShowErrorDialog(string message)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                BringAppToFront();
                LanratraDialog.TellAsync(
                    DialogTone.Danger,
                    "Payment",
                    "That payment could not start",
                    message,
                    "Close",
                    "M12 9v4M12 17h.01M10.3 3.9 1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0Z");
                });
        }
        
        private System.Windows.Window GetActiveWindow()
        {
            var activeWindow = System.Windows.Application.Current.Windows
                .OfType<System.Windows.Window>()
                .FirstOrDefault(w => w.IsActive);
            
            return activeWindow ?? System.Windows.Application.Current.MainWindow ?? System.Windows.Application.Current.Windows.OfType<System.Windows.Window>().FirstOrDefault();
        }
        
        private void OnSubscriptionUpdated(SubscriptionData subscription)
        {
            // Invoke does not wait for this async lambda past its first await, so PaymentCompleted
            // can fire before the menu refresh ends.
            System.Windows.Application.Current.Dispatcher.Invoke(async () =>
            {
                // Invalidate all cached subscription data in MainVPNPage so it refetches from server
                MainVPNPage.InvalidateSubscriptionCache();

                // Refresh subscription and user data in MenuPage if it's currently visible
                await RefreshMenuPageSubscription();
            });
            
            PaymentCompleted?.Invoke(subscription);
        }

        private async Task RefreshMenuPageSubscription()
        {
            try
            {
                // Access the current MenuPage instance and refresh its subscription data
                if ((System.Windows.Application.Current.MainWindow as MainContainerWindow)?.Content is System.Windows.Controls.Frame frame)
                {
                    if (frame.Content is MenuPage menuPage)
                    {
                        await menuPage.RefreshSubscriptionDataAsync();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void OnPaymentTimeout()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                LanratraDialog.TellAsync(
                    DialogTone.Neutral,
                    "Payment",
                    "That payment link expired",
                    "The payment was not completed in time. Start the change again when you are ready.",
                    "Close",
                    "M2 7h20M2 7a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2M2 7v10a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2V7M6 15h4");
            });
            
            PaymentTimedOut?.Invoke();
        }

        /// <summary>
        /// Poll payment status until completion, failure, or timeout
        /// </summary>
        private async Task<PaymentResult> PollPaymentStatus(string sessionId, TimeSpan timeout)
        {
            var endTime = DateTime.Now.Add(timeout);
            var pollCount = 0;
            var consecutiveFailures = 0;

            // The deadline is checked only between polls, so one slow request can run past the
            // timeout.
            while (DateTime.Now < endTime)
            {
                pollCount++;

                try
                {
                    var statusResponse = await _paymentService.GetPaymentSessionStatusAsync(sessionId);

                    if (statusResponse.Success && statusResponse.Data != null)
                    {
                        // The comparison ignores case because the status is lowered first; a null
                        // status falls to default and keeps polling.
                        var status = statusResponse.Data.Status?.ToLower();

                        consecutiveFailures = 0;

                        switch (status)
                        {
                            case "pending":
                                // Continue polling
                                break;

                            case "completed":
                                return PaymentResult.Success("Payment completed successfully!", statusResponse.Data);

                            case "expired":
                                return PaymentResult.Failed("Payment session expired. Please try again.");

                            case "cancelled":
                                return PaymentResult.Cancelled("Payment was cancelled.");

                            default:
                                break;
                        }
                    }
                    else
                    {
                        // A non-success response is an INFRASTRUCTURE problem, not a
                        // user cancel: report it as a failure so the user doesn't think
                        // they stopped the payment. Consecutive failures surface after a
                        // grace period to ride out a transient backend restart.
                        consecutiveFailures++;
                        // Example: 5 failed replies with 3 s waits between them give up after
                        // about 12 s of delays.
                        if (consecutiveFailures >= 5)
                        {
                            return PaymentResult.Failed("The payment service is not responding right now. No payment was taken. Please try again in a few minutes.");
                        }
                    }

                    await Task.Delay(3000); // Wait 3 seconds between checks
                }
                catch (Exception)
                {
                    consecutiveFailures++;
                    if (consecutiveFailures >= 5)
                    {
                        return PaymentResult.Failed("The payment service is not responding right now. No payment was taken. Please try again in a few minutes.");
                    }
                    // Exceptions wait 5 s instead of 3 s, and they share the same 5-failure limit
                    // as failed replies.
                    await Task.Delay(5000); // Wait longer on error
                }
            }

            return PaymentResult.Timeout("Payment confirmation timed out. Please check your account or contact support.");
        }

        /// <summary>
        /// Handle the payment result and update UI accordingly
        /// </summary>
        private async Task<bool> HandlePaymentResult(PaymentResult result)
        {
            switch (result.Type)
            {
                case PaymentResultType.Success:
                    // Carry the trial flag through so the success copy is mode-aware.
                    if (result.SessionData != null)
                    {
                        // The final session data overrides the trial flag from session creation,
                        // so the message matches what the server actually started.
                        _trial = result.SessionData.Trial;
                        if (result.SessionData.TrialDays > 0) _trialDays = result.SessionData.TrialDays;
                    }
                    // Clear the cached subscription BEFORE the success dialog so any
                    // refresh that runs in response to payment completion sees the new
                    // subscription on the first try.
                    await RefreshEntitlementsAsync();
                    ShowSuccessDialog(_trial ? "Free trial started" : "Payment successful", ActivationMessage(result));
                    MainVPNPage.InvalidateSubscriptionCache();
                    _subscriptionMonitor.StartMonitoring();
                    // When the session has no user, listeners receive null instead of a
                    // subscription.
                    PaymentCompleted?.Invoke(result.SessionData?.User != null ? ConvertToSubscriptionData(result.SessionData) : null);
                    return true;

                case PaymentResultType.Failed:
                    ShowErrorDialog(result.Message);
                    return false;

                case PaymentResultType.Cancelled:
                    ShowInfoDialog(result.Message); // Info only
                    return false;

                case PaymentResultType.Timeout:
                    ShowInfoDialog(result.Message); // Info only
                    // After a timeout the payment may still complete, so monitoring goes on and
                    // can raise PaymentCompleted later.
                    _subscriptionMonitor.StartMonitoring(); // Continue monitoring in background
                    return false;

                default:
                    return false;
            }
        }

        // Mode-aware confirmation line for the success dialog (no plan-name prefix).
        private string ActivationMessage(PaymentResult result)
        {
            var planName = result.SessionData?.Plan?.Name;
            if (_trial)
            {
                var days = _trialDays > 0 ? _trialDays : 7;
                return !string.IsNullOrWhiteSpace(planName)
                    ? $"Your {days}-day free trial of {planName} has started."
                    : $"Your {days}-day free trial has started.";
            }

            return !string.IsNullOrWhiteSpace(planName)
                ? $"Your {planName} subscription is now active."
                : "Your subscription is now active.";
        }
        
        /// <summary>
        /// Refresh is best effort; errors are swallowed so a successful payment is still reported
        /// as success.
        /// </summary>
        private static async Task RefreshEntitlementsAsync()
        {
            try
            {
                // Drop every cached copy (shared trial service, per-page copies, persisted
                // snapshot) and re-pull so the UI flips trial -> active immediately.
                TrialStatusService.Invalidate();
                MainVPNPage.InvalidateSubscriptionCache();
                EntitlementService.ClearPersistedState();

                var token = AuthTokenManager.CurrentToken;
                // The caches are already cleared before this check, so with no token the next read
                // goes to the server.
                if (string.IsNullOrEmpty(token)) return;

                var subService = new SubscriptionService();
                await subService.GetCurrentSubscriptionAsync(token, forceRefresh: true).ConfigureAwait(false);
                await subService.GetCurrentUserAsync(token).ConfigureAwait(false);
                await TrialStatusService.GetAsync(forceRefresh: true).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Convert PaymentSessionStatusData to SubscriptionData
        /// </summary>
        private SubscriptionData ConvertToSubscriptionData(PaymentSessionStatusData sessionData)
        {
            try
            {
                // Only plan name, status and price are filled in; the status is set to active
                // without the server saying so.
                return new SubscriptionData
                {
                    Plan = sessionData.Plan?.Name ?? "Unknown Plan",
                    Status = "active", // Assuming successful payment means active subscription
                    Price = sessionData.Plan?.Price ?? 0,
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
                SuccessDialog.ShowSuccess(title, message);
            });
        }

        /// <summary>
        /// Surface the app window so feedback dialogs are actually visible. The
        /// session poll runs while the browser is in the foreground, so without
        /// this the success/error dialog appears BEHIND the browser and the user
        /// thinks nothing happened.
        /// </summary>
        private static void BringAppToFront()
        {
            try
            {
                var window = System.Windows.Application.Current.MainWindow;
                if (window == null) return;
                if (window.WindowState == System.Windows.WindowState.Minimized)
                {
                    window.WindowState = System.Windows.WindowState.Normal;
                }
                window.Show();
                window.Activate();
                // Setting Topmost on and then back to its old value raises the window above the
                // browser without leaving it always on top.
                var wasTopmost = window.Topmost;
                window.Topmost = true;
                window.Topmost = wasTopmost;
            }
            catch (Exception)
            {
                // Best-effort only; never let UI focus break the flow.
            }
        }
        
        private void ShowInfoDialog(string message)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                BringAppToFront();
                LanratraDialog.TellAsync(
                    DialogTone.Neutral,
                    "Payment",
                    "Payment update",
                    message,
                    "Got it",
                    "M2 7h20M2 7a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2M2 7v10a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2V7M6 15h4");
            });
        }

        /// <summary>
        /// Stop subscription monitoring (called on app closure)
        /// </summary>
        public void StopMonitoring()
        {
            _subscriptionMonitor?.StopMonitoring();
        }
        
        public void Dispose()
        {
            _subscriptionMonitor?.Dispose();
            _paymentService?.Dispose();
            _authService?.Dispose();
        }
    }
}
