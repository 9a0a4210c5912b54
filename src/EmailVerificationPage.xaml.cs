/*
 * Lets a user type a six-digit email verification code, checks it against the API and then moves
 * the user on into the app. The constructor wires up six one-digit boxes, starts a 45-second
 * resend cooldown, and can ask the server for a new code in the background. Typing, paste and
 * backspace handlers move focus between the boxes, clear any code error, and enable Submit only
 * when every box holds one character. On a successful check, stored tokens lead to the plan page
 * or main window, and otherwise to login; on a failed check the boxes are cleared and the server's
 * message is shown inline. The _showingCodeError flag decides whether the countdown repaint may
 * overwrite the message line under the boxes.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Lanratra.VPN.Services;
using Newtonsoft.Json;

namespace Lanratra.VPN
{
    public partial class EmailVerificationPage : Page
    {
        /// <summary>
        /// Sent as the email in every request payload, and shown on the page.
        /// </summary>
        private readonly string userEmail;
        private readonly bool _wasRedirectedFromLogin;
        /// <summary>
        /// After a successful check inside MainContainerWindow, true leads to the plan page and
        /// false leads to the main VPN page.
        /// </summary>
        private readonly bool _fromSignup;
        // Resend cooldown.
        public const int ResendCountdownSeconds = 45;

        // Shared across screens.
        private static readonly HttpClient client = ApiClient.Http;

        /// <summary>
        /// Created on the first countdown and then reused, so its Tick handler is attached only
        /// once and a restart resets the count without stacking timers.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _resendTimer;
        /// <summary>
        /// Seconds left in the cooldown; while this is above zero the resend link is disabled and
        /// ResendOTP_Click returns early.
        /// </summary>
        private int _resendRemaining;
        /// <summary>
        /// True while an error is shown in OtpMessage; it stops PaintResend from replacing that
        /// error with the expiry hint on each tick.
        /// </summary>
        private bool _showingCodeError;

        /// <summary>
        /// sendNewOtp asks the server for a fresh code, and message, when given, replaces the
        /// description text.
        /// </summary>
        public EmailVerificationPage(string email, bool sendNewOtp = false, bool fromSignup = false, string message = null)
        {
            InitializeComponent();

            userEmail = email;
            _wasRedirectedFromLogin = sendNewOtp;
            _fromSignup = fromSignup;
            EmailDisplay.Text = email;

            // Handlers are attached before anything else can change the boxes; all six start
            // empty, so the next call disables Submit.
            SetupOTPInputs();
            RefreshSubmitEnabled();
            // The cooldown starts whether or not a new code is requested.
            StartResendCountdown();

            if (sendNewOtp)
            {
                // A null or empty message falls back to the built-in login-redirect wording.
                DescriptionRun.Text = string.IsNullOrEmpty(message)
                    ? "Your account needs to be verified before you can log in. We've sent a new verification code to your email "
                    : message;
                // The request runs without being awaited, so the constructor returns at once and
                // the page shows while the request is still in flight.
                _ = SendNewOtpAsync();
            }
            else if (!string.IsNullOrEmpty(message))
            {
                DescriptionRun.Text = message;
            }
        }

        /// <summary>
        /// Trim means a box holding only whitespace does not count; for example, digits in five
        /// boxes and an empty sixth keep Submit disabled.
        /// </summary>
        private void RefreshSubmitEnabled()
        {
            var otpBoxes = new[] { OTP1, OTP2, OTP3, OTP4, OTP5, OTP6 };
            SubmitButton.IsEnabled = otpBoxes.All(b => b.Text.Trim().Length == 1);
        }

        /// <summary>
        /// Each call resets the count to the full 45 seconds and repaints at once, so the link
        /// shows "Resend in 45s" before the first tick.
        /// </summary>
        private void StartResendCountdown()
        {
            _resendRemaining = ResendCountdownSeconds;
            if (_resendTimer == null)
            {
                _resendTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1),
                };
                // Ticks fire about once a second; on the 45th tick the count reaches 0, the timer
                // stops, and the final repaint enables the link.
                _resendTimer.Tick += (s, e) =>
                {
                    _resendRemaining--;
                    if (_resendRemaining <= 0) _resendTimer.Stop();
                    PaintResend();
                };
            }
            _resendTimer.Start();
            PaintResend();
        }

        /// <summary>
        /// While waiting, the link is grey and disabled; at zero it turns red and becomes
        /// clickable.
        /// </summary>
        private void PaintResend()
        {
            var waiting = _resendRemaining > 0;
            ResendRun.Text = waiting
                ? $"Resend in {_resendRemaining}s"
                : "Resend the code";
            ResendOTPLink.IsEnabled = !waiting;
            ResendOTPLink.Foreground = Hex(waiting ? "#6B6B78" : "#FF4A5C");

            // The hint under the boxes is rewritten only when no code error is showing; once the
            // cooldown ends, the hint is cleared.
            if (!_showingCodeError)
            {
                OtpMessage.Foreground = Hex("#6B6B78");
                OtpMessage.Text = waiting
                    ? "The code expires 15 minutes after it was sent."
                    : string.Empty;
            }
        }

        /// <summary>
        /// The flag is set first so that later countdown ticks leave this message in place; a null
        /// or whitespace message uses the default wording.
        /// </summary>
        private void ShowCodeError(string message = null)
        {
            _showingCodeError = true;
            OtpMessage.Foreground = Hex("#FF8D99");
            OtpMessage.Text = string.IsNullOrWhiteSpace(message)
                ? "That code is not right. Check the last email we sent."
                : message;
        }

        private void ClearCodeError()
        {
            // Returns early so ordinary typing, which calls this on every change, repaints only
            // when an error is actually on screen.
            if (!_showingCodeError) return;
            _showingCodeError = false;
            // Repainting puts the grey expiry hint back, or an empty line if the cooldown has
            // ended.
            PaintResend();
        }

        /// <summary>
        /// Parses a "#RRGGBB" string and builds a new brush on every call.
        /// </summary>
        private static Brush Hex(string hex)
        {
            return new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(hex));
        }

        private void SetupOTPInputs()
        {
            // The array order sets the forward and backward focus order between the boxes.
            var otpBoxes = new[] { OTP1, OTP2, OTP3, OTP4, OTP5, OTP6 };
            foreach (var otpBox in otpBoxes)
            {
                // Paste handling: accept 1-6 digits and distribute across boxes
                DataObject.AddPastingHandler(otpBox, (s, e) =>
                {
                    if (e.DataObject.GetDataPresent(typeof(string)))
                    {
                        var pasted = (string)e.DataObject.GetData(typeof(string));
                        // Non-digits are stripped and a null paste counts as empty; for example,
                        // "12-34 56" becomes "123456".
                        var digits = new string((pasted ?? string.Empty).Where(char.IsDigit).ToArray());
                        if (!string.IsNullOrEmpty(digits))
                        {
                            // Filling starts at the box pasted into and stops at the last box; for
                            // example, pasting "123456" into OTP3 fills OTP3 to OTP6 with 1, 2, 3
                            // and 4 and drops the rest.
                            int startIndex = Array.IndexOf(otpBoxes, otpBox);
                            int lastPopulated = startIndex;
                            for (int i = 0; i < digits.Length && startIndex + i < otpBoxes.Length; i++)
                            {
                                otpBoxes[startIndex + i].Text = digits[i].ToString();
                                lastPopulated = startIndex + i;
                            }
                            // Focus ends on the last box that was filled, with the caret after its
                            // digit.
                            otpBoxes[lastPopulated].Focus();
                            otpBoxes[lastPopulated].CaretIndex = otpBoxes[lastPopulated].Text.Length;
                        }
                        // Cancels the default paste so the raw clipboard text never lands in the
                        // box, even when it held no digits.
                        e.CancelCommand();
                    }
                });

                otpBox.PreviewTextInput += (s, e) =>
                {
                    // Any typed character that is not a digit is swallowed before it reaches the
                    // box.
                    if (!char.IsDigit(e.Text[0]))
                    {
                        e.Handled = true;
                        return;
                    }
                };

                otpBox.TextChanged += (s, e) =>
                {
                    // If a full OTP is entered via paste in one box, distribute
                    if (otpBox.Text.Length > 1)
                    {
                        var digits = new string(otpBox.Text.Where(char.IsDigit).ToArray());
                        int startIndex = Array.IndexOf(otpBoxes, otpBox);
                        int lastPopulated = startIndex;
                        for (int i = 0; i < digits.Length && startIndex + i < otpBoxes.Length; i++)
                        {
                            otpBoxes[startIndex + i].Text = digits[i].ToString();
                            lastPopulated = startIndex + i;
                        }
                        otpBoxes[lastPopulated].Focus();
                        otpBoxes[lastPopulated].CaretIndex = otpBoxes[lastPopulated].Text.Length;
                        return;
                    }

                    // A single digit moves focus to the next box, except in the last box; an
                    // emptied box keeps focus but still clears the error and refreshes Submit.
                    if (otpBox.Text.Length == 1)
                    {
                        int currentIndex = Array.IndexOf(otpBoxes, otpBox);
                        if (currentIndex < otpBoxes.Length - 1)
                        {
                            otpBoxes[currentIndex + 1].Focus();
                        }
                    }
                    ClearCodeError();
                    RefreshSubmitEnabled();
                };

                otpBox.PreviewKeyDown += (s, e) =>
                {
                    // Backspace in an already empty box moves focus back one box and marks the key
                    // handled; in OTP1 nothing happens.
                    if (e.Key == Key.Back && string.IsNullOrEmpty(otpBox.Text))
                    {
                        int currentIndex = Array.IndexOf(otpBoxes, otpBox);
                        if (currentIndex > 0)
                        {
                            otpBoxes[currentIndex - 1].Focus();
                            e.Handled = true;
                        }
                    }
                };

                // When the paste holds six or more digits, the first six fill OTP1 to OTP6
                // whichever box received the paste, and focus moves to OTP6.
                System.Windows.DataObject.AddPastingHandler(otpBox, (sender, e) =>
                {
                    if (e.DataObject.GetDataPresent(typeof(string)))
                    {
                        var pasteData = (string)e.DataObject.GetData(typeof(string));
                        string digits = new string(pasteData.Where(char.IsDigit).ToArray());

                        if (digits.Length >= 6)
                        {
                            for (int i = 0; i < 6 && i < digits.Length; i++)
                            {
                                otpBoxes[i].Text = digits[i].ToString();
                            }
                            otpBoxes[5].Focus();
                            e.CancelCommand();
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Each assignment fires TextChanged, which disables Submit and clears any code error
        /// before focus returns to OTP1.
        /// </summary>
        private void ClearOtpBoxes()
        {
            foreach (var box in new[] { OTP1, OTP2, OTP3, OTP4, OTP5, OTP6 })
            {
                box.Text = string.Empty;
            }
            OTP1.Focus();
        }

        /// <summary>
        /// Posts the same resend payload as ResendOTP_Click, but the outcome is not shown to the
        /// user and exceptions are caught without a message.
        /// </summary>
        private async Task SendNewOtpAsync()
        {
            try
            {
                var payload = new
                {
                    email = userEmail,
                    otpType = "email_verification"
                };
                var json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                string url = ApiConfig.ApiBaseUrl + "/auth/resend-otp";
                var response = await client.PostAsync(url, content);

                if (response.IsSuccessStatusCode)
                {
                    Dispatcher.Invoke(() =>
                    {
                    });
                }
                else
                {
                    await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Joins the six trimmed boxes, posts them to the verify endpoint, and then either signs
        /// the user in and navigates, or shows the server's error inline.
        /// </summary>
        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            // Join the six boxes. Trimming each one first.
            var otp = OTP1.Text.Trim()
                    + OTP2.Text.Trim()
                    + OTP3.Text.Trim()
                    + OTP4.Text.Trim()
                    + OTP5.Text.Trim()
                    + OTP6.Text.Trim();

            // A short code, such as one with an empty box, shows the message and sends nothing.
            if (otp.Length != 6)
            {
                ShowCodeError("Enter all six digits.");
                return;
            }

            var btn = sender as Button;
            // The button stays disabled for the whole request and is re-enabled in the finally
            // block, even after an exception.
            if (btn != null) btn.IsEnabled = false;

            // Visual confirmation that the click registered.
            var border = btn?.Template.FindName("border", btn) as Border;
            // If the button template has no element named "border", the visual change is skipped.
            if (border != null) border.Background = Brushes.Gray;

            try
            {
                var payload = new
                {
                    email = userEmail,
                    otp,
                    otpType = "email_verification"
                };
                var json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                string url = ApiConfig.ApiBaseUrl + "/auth/verify-otp-mobile";
                var response = await client.PostAsync(url, content);
                if (response.IsSuccessStatusCode)
                {
                    // The verify endpoint returns the session tokens; store them.
                    string responseText = await response.Content.ReadAsStringAsync();
                    var session = ApiErrors.ExtractSession(responseText);

                    // HasToken decides whether this verification also signed the user in.
                    if (session.HasToken)
                    {
                        // The page's own email is stored when the response carries none.
                        AuthTokenManager.SaveTokens(
                            session.AccessToken,
                            session.RefreshToken,
                            session.ExpiresIn,
                            session.UserId,
                            session.Email ?? userEmail);

                        // Logging and subscription sync start only once tokens have been saved.
                        ActivityLogService.LogEmailVerification(userEmail);
                        SubscriptionSyncService.Start();
                    }
                    else
                    {
                        // Not awaited, so navigation below goes ahead while the popup is open.
                        InformationPopup.ShowInformationAsync("Email verified successfully. Please log in.");
                    }

                    if (session.HasToken)
                    {
                        try
                        {
                            var hostWindow = Window.GetWindow(this);
                            // Within the container window the page navigates in place; from the
                            // login window a new container replaces it.
                            if (hostWindow is MainContainerWindow mcw)
                            {
                                if (_fromSignup) mcw.NavigateToChoosePlanPage();
                                else mcw.NavigateToMainVPNPage();
                            }
                            else if (hostWindow is LoginWindow loginWindow)
                            {
                                var mainWindow = new MainContainerWindow();
                                // The new window becomes the application's main window before the
                                // login window closes, so the application still has a main window
                                // afterwards.
                                Application.Current.MainWindow = mainWindow;
                                mainWindow.Show();
                                loginWindow.Close();
                            }
                            else
                            {
                                NavigationService?.Navigate(new LoginPage());
                            }
                        }
                        catch (Exception) { NavigationService?.Navigate(new LoginPage()); }
                    }
                    else
                    {
                        // Without new tokens, a token already held by AuthTokenManager still
                        // counts as signed in; otherwise the user is sent to the login page.
                        if (!string.IsNullOrEmpty(AuthTokenManager.CurrentToken))
                        {
                            try
                            {
                                var hostWindow = Window.GetWindow(this);
                                if (hostWindow is MainContainerWindow mcw)
                                {
                                    if (_fromSignup) mcw.NavigateToChoosePlanPage();
                                    else mcw.NavigateToMainVPNPage();
                                }
                                else if (hostWindow is LoginWindow login)
                                {
                                    var mainWindow = new MainContainerWindow();
                                    Application.Current.MainWindow = mainWindow;
                                    mainWindow.Show();
                                    login.Close();
                                }
                                else
                                {
                                    // For any other host, a container window is opened and the
                                    // hosting window, if there is one, is closed.
                                    var container = new MainContainerWindow();
                                    Application.Current.MainWindow = container;
                                    container.Show();
                                    Window.GetWindow(this)?.Close();
                                }
                            }
                            catch (Exception) { NavigationService?.Navigate(new LoginPage()); }
                        }
                        else
                        {
                            NavigationService?.Navigate(new LoginPage());
                        }
                    }
                }
                else
                {
                    // The parsed error supplies both the user-facing OTP message and the code that
                    // is logged with it.
                    var error = await ApiErrors.ParseAsync(response);
                    var message = ApiErrors.OtpMessage(error);

                    ActivityLogService.LogEmailVerificationFailed(
                        userEmail, message, error.Code);

                    // Clear the boxes and show the message in the page.
                    ClearOtpBoxes();
                    // Called after ClearOtpBoxes because clearing fires TextChanged, which would
                    // otherwise wipe a message set earlier.
                    ShowCodeError(message);
                }
            }
            catch (Exception)
            {
                // Network or parsing exceptions show a generic popup; the entered digits stay in
                // the boxes.
                ErrorPopup.ShowSafely("An unexpected error occurred. Please try again later.", null);
            }
            finally
            {
                // set the button element enable true
                if (btn != null) btn.IsEnabled = true;
                // Restore the visual

                if (border != null) border.Background = (Brush)new System.Windows.Media.SolidColorBrush(
                ((SolidColorBrush)Application.Current.FindResource("TextPrimaryBrush")).Color);
            }
        }

        private void ChangeEmail_Click(object sender, RoutedEventArgs e)
        {
            // A page not hosted in a navigation frame has no NavigationService, so the click does
            // nothing.
            var navService = NavigationService;
            if (navService == null)
            {
                return;
            }

            // Goes back through history when it can, and opens a new SignUpPage otherwise.
            if (navService.CanGoBack)
            {
                navService.GoBack();
            }
            else
            {
                navService.Navigate(new SignUpPage());
            }
        }

        /// <summary>
        /// Ignored while the cooldown runs; the link is also disabled then.
        /// </summary>
        private async void ResendOTP_Click(object sender, RoutedEventArgs e)
        {
            // Cooldown still running.
            if (_resendRemaining > 0) return;
            // The cooldown restarts before the request is sent, so it applies even when the
            // request fails.
            StartResendCountdown();

            try
            {
                var payload = new
                {
                    email = userEmail,
                    otpType = "email_verification"
                };
                var json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                string url = ApiConfig.ApiBaseUrl + "/auth/resend-otp";
                var response = await client.PostAsync(url, content);

                if (response.IsSuccessStatusCode)
                {
                    Notify.Tell("Confirm email", "Success", "OTP has been resent to your email.", null);
                }
                else
                {
                    string errorResponse = await response.Content.ReadAsStringAsync();
                    // A JSON body with a message field is reduced to that text; a JSON body
                    // without one is shown raw; a body that cannot be parsed as JSON gets the
                    // fixed wording.
                    try
                    {
                        // Parse the JSON error from the server
                        dynamic errorData = JsonConvert.DeserializeObject(errorResponse);

                        // Get the 'message' value
                        if (errorData?.message != null)
                        {
                            errorResponse = errorData.message.ToString();
                        }
                    }
                    catch
                    {
                        errorResponse = "Failed to resend OTP. Please try again.";
                    }

                    // Server-side refusals are shown with a "Resend Failed" prefix, while network
                    // exceptions get the generic message below.
                    ErrorPopup.ShowSafely("Resend Failed: " + errorResponse, null);
                }
            }
            catch (Exception)
            {
                ErrorPopup.ShowSafely("An unexpected error occurred. Please try again later.", null);
            }
        }
    }
}
