/*
 * Runs a WPF page that collects a six-digit code for a phone number and posts it to the server to
 * confirm that number. When the page loads it asks the server to send a code, and it runs a
 * 45-second countdown that keeps the resend link disabled; each resend restarts that countdown.
 * Six single-digit boxes feed EnteredCode. Typing, backspace and paste move focus between the
 * boxes or spread digits across them, and every edit decides again whether submit is enabled. The
 * countdown and the error display share OtpMessage, and _showingCodeError decides which of them
 * owns it. Success, Back and Change number all leave through GoBackToAccount, which stops the
 * timer before navigating.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Lanratra.VPN.Services;
using Newtonsoft.Json;

namespace Lanratra.VPN
{
    /// <summary>
    /// Asks for the six-digit code texted to a recovery number and confirms it with the server.
    /// A one-second timer gates the resend link; it is stopped whenever the page is left.
    /// </summary>
    public partial class PhoneVerificationPage : Page
    {
        /// <summary>
        /// Shared client from ApiClient, used by both the verify and resend requests; headers for
        /// each request are set in Post.
        /// </summary>
        private static readonly HttpClient Client = ApiClient.Http;

        /// <summary>
        /// Trimmed once, this exact string is the phone_number sent with every request and is
        /// quoted in the success dialog.
        /// </summary>
        private readonly string _phoneNumber;
        private DispatcherTimer _resendTimer;
        /// <summary>
        /// Seconds left before a resend is allowed; any value above zero keeps the link disabled
        /// and makes ResendOTP_Click return early.
        /// </summary>
        private int _resendRemaining;
        /// <summary>
        /// While true, PaintResend leaves OtpMessage alone so countdown ticks cannot overwrite an
        /// error; ClearCodeError is what resets it.
        /// </summary>
        private bool _showingCodeError;

        public PhoneVerificationPage(string phoneNumber)
        {
            InitializeComponent();

            _phoneNumber = (phoneNumber ?? string.Empty).Trim();
            // Only the label falls back to placeholder text; the requests still send the trimmed
            // value even when it is empty.
            PhoneDisplay.Text = _phoneNumber.Length > 0 ? _phoneNumber : "your number";

            SetupOtpInputs();
            // The countdown starts before the first code is requested, so the link is already
            // disabled when the page appears.
            StartResendCountdown();

            Loaded += (s, e) =>
            {
                OTP1.Focus();
                // Not awaited; RequestCodeAsync catches failures of the send itself and reports
                // them through ShowCodeError.
                _ = RequestCodeAsync(initial: true);
            };
        }

        // ------------------------------------------------------------------
        // Six boxes rather than one field: each one holds a single digit.
        // ------------------------------------------------------------------

        private void SetupOtpInputs()
        {
            // Array order defines which box counts as next and previous for focus moves, and where
            // Spread starts writing.
            var boxes = new[] { OTP1, OTP2, OTP3, OTP4, OTP5, OTP6 };

            foreach (var current in boxes)
            {
                TextBox box = current;

                box.PreviewTextInput += (s, e) =>
                {
                    // Marking the event handled drops a typed non-digit before it reaches the box;
                    // pasted text goes through the handler below instead.
                    e.Handled = !char.IsDigit(e.Text[0]);
                };

                box.TextChanged += (s, e) =>
                {
                    // Spread writes one digit back into this box, which raises TextChanged again
                    // with a length of one, so focus steps forward briefly before Spread puts it
                    // on the last box filled.
                    if (box.Text.Length > 1)
                    {
                        // A longer entry is split across the boxes rather than truncated.
                        Spread(boxes, Array.IndexOf(boxes, box), box.Text);
                        // Spread already clears the error and refreshes the button before it
                        // returns.
                        return;
                    }

                    if (box.Text.Length == 1)
                    {
                        // Typing a digit moves the focus on to the next box.
                        int index = Array.IndexOf(boxes, box) + 1;
                        // A digit in the sixth box leaves focus where it is.
                        if (index < boxes.Length)
                        {
                            boxes[index].Focus();
                        }
                    }

                    // Also runs when a box is emptied, so deleting a digit clears an error and
                    // disables submit.
                    ClearCodeError();
                    RefreshSubmitEnabled();
                };

                box.PreviewKeyDown += (s, e) =>
                {
                    // Backspace in an already-empty box moves focus back one box and does not
                    // delete the digit there.
                    if (e.Key == Key.Back && string.IsNullOrEmpty(box.Text))
                    {
                        int index = Array.IndexOf(boxes, box) - 1;
                        if (index >= 0)
                        {
                            boxes[index].Focus();
                            // Marked handled only when focus actually moved; in the first box the
                            // key passes through unchanged.
                            e.Handled = true;
                        }
                    }
                };

                DataObject.AddPastingHandler(box, (s, e) =>
                {
                    // Clipboard data that is not text is left to the default paste handling.
                    if (!e.DataObject.GetDataPresent(typeof(string))) return;

                    string pasted = (string)e.DataObject.GetData(typeof(string));

                    // Example: pasting "12-34 56" into the first box fills the six boxes with 1 to
                    // 6, since Spread drops the dash and the space.
                    Spread(boxes, Array.IndexOf(boxes, box), pasted);
                    // Cancelling keeps the box from also inserting the raw pasted string.
                    e.CancelCommand();
                });
            }
        }

        /// <summary>Places each digit of <paramref name="text"/> in successive boxes from <paramref name="start"/>.</summary>
        private void Spread(TextBox[] boxes, int start, string text)
        {
            // With no digits, nothing changes and focus stays where it is.
            string digits = new string((text ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digits.Length == 0)
            {
                return;
            }

            int last = start;
            // Digits beyond the sixth box are dropped: a six-digit paste into the fifth box fills
            // boxes five and six with its first two digits.
            for (int i = 0; i < digits.Length && start + i < boxes.Length; i++)
            {
                boxes[start + i].Text = digits[i].ToString();
                last = start + i;
            }

            // Focus lands on the last box written, with the caret after its digit.
            boxes[last].Focus();
            boxes[last].CaretIndex = boxes[last].Text.Length;

            ClearCodeError();
            RefreshSubmitEnabled();
        }

        private void RefreshSubmitEnabled()
        {
            TextBox[] boxes = { OTP1, OTP2, OTP3, OTP4, OTP5, OTP6 };
            // Every box must hold exactly one character after trimming, so a partly filled code
            // keeps the button disabled.
            SubmitButton.IsEnabled = boxes.All(b => b.Text.Trim().Length == 1);
        }

        private string EnteredCode()
        {
            // Empty boxes add nothing, so a partial entry gives fewer than six characters, which
            // Submit_Click rejects.
            return string.Concat(OTP1.Text, OTP2.Text, OTP3.Text, OTP4.Text, OTP5.Text, OTP6.Text);
        }

        private void ClearOtpBoxes()
        {
            foreach (TextBox box in new[] { OTP1, OTP2, OTP3, OTP4, OTP5, OTP6 })
            {
                box.Text = string.Empty;
            }

            // Clearing raises each box's TextChanged, which also clears any shown error, so a
            // caller that wants an error has to show it afterwards.
            RefreshSubmitEnabled();
            OTP1.Focus();
        }

        // ------------------------------------------------------------------
        // Resend countdown. The timer is only ever created here, so there is exactly one of it.
        // ------------------------------------------------------------------

        private void StartResendCountdown()
        {
            // Every call resets the full 45 seconds, including a resend while the timer already
            // exists.
            _resendRemaining = 45;

            // Created once and reused; later calls only restart it.
            if (_resendTimer == null)
            {
                _resendTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _resendTimer.Tick += (s, e) =>
                {
                    _resendRemaining--;
                    // Example: from 45, the 45th tick reaches 0, stops the timer and repaints with
                    // the link enabled.
                    if (_resendRemaining <= 0)
                    {
                        _resendTimer.Stop();
                    }
                    PaintResend();
                };
            }

            _resendTimer.Start();
            PaintResend();
        }

        private void PaintResend()
        {
            bool waiting = _resendRemaining > 0;

            ResendRun.Text = waiting ? "Resend in " + _resendRemaining + "s" : "Resend the code";
            ResendOTPLink.IsEnabled = !waiting;
            ResendOTPLink.Foreground = Hex(waiting ? "#6B6B78" : "#FF4A5C");

            // The expiry hint shows only during the countdown, and only when no error owns the
            // message.
            if (!_showingCodeError)
            {
                OtpMessage.Foreground = Hex("#6B6B78");
                OtpMessage.Text = waiting
                    ? "The code expires 10 minutes after it was sent."
                    : string.Empty;
            }
        }

        private void ShowCodeError(string message = null)
        {
            // The flag is set first so later countdown ticks leave this message in place.
            _showingCodeError = true;
            OtpMessage.Foreground = Hex("#FF8D99");
            OtpMessage.Text = string.IsNullOrWhiteSpace(message)
                ? "That code is not right. Check the last text we sent."
                : message;
        }

        private void ClearCodeError()
        {
            // Does nothing without an error, so ordinary typing does not repaint on every
            // keystroke.
            if (!_showingCodeError) return;
            _showingCodeError = false;
            // Repainting brings back the expiry hint, or blank text, in place of the error.
            PaintResend();
        }

        // ------------------------------------------------------------------
        // Submit / resend / change number
        // ------------------------------------------------------------------

        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            string code = EnteredCode();
            if (code.Length != 6)
            {
                ShowCodeError("Enter all six digits.");
                return;
            }

            // Disabled while the request is in flight; finally hands enablement back to
            // RefreshSubmitEnabled.
            SubmitButton.IsEnabled = false;
            SubmitButton.Content = "Confirming…";

            try
            {
                using (HttpRequestMessage request = Post("/auth/verify-phone-otp",
                           new { phone_number = _phoneNumber, otp = code }))
                using (HttpResponseMessage response = await Client.SendAsync(request))
                {
                    // Read before the status check because error replies supply the message chosen
                    // by MessageFrom.
                    string body = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        await LanratraDialog.TellAsync(
                            DialogTone.Success,
                            "Profile",
                            "Number confirmed",
                            _phoneNumber + " is now your recovery number. We will only use it to help you back into your account.",
                            "Done",
                            "M22 11.1V12a10 10 0 1 1-5.9-9.1M22 4 12 14l-3-3");

                        // GoBackToAccount stops the timer before navigating away; finally still
                        // runs after this return.
                        GoBackToAccount();
                        return;
                    }

                    // The boxes are cleared first, because clearing them fires TextChanged and
                    // ClearCodeError; the error shown below then stays.
                    ClearOtpBoxes();

                    // A 400 gets the wrong-code fallback and any other failure status gets the
                    // generic one; both prefer the server's own message text.
                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        ShowCodeError(MessageFrom(body, "That code is not right. Check the last text we sent."));
                    }
                    else
                    {
                        ShowCodeError(MessageFrom(body, "We could not confirm the number just now. Try again in a moment."));
                    }
                }
            }
            catch (Exception)
            {
                // Unlike the failure statuses above, this path keeps the entered digits in the
                // boxes.
                ShowCodeError("We could not reach Lanratra. Check your connection and try again.");
            }
            finally
            {
                SubmitButton.Content = "Confirm number";
                // After a failed attempt the boxes were just cleared, so the button stays disabled
                // until six digits are entered again.
                RefreshSubmitEnabled();
            }
        }

        private async void ResendOTP_Click(object sender, RoutedEventArgs e)
        {
            if (_resendRemaining > 0) return;

            // The countdown restarts before the request, so a failed resend still waits the full
            // 45 seconds; only the first request can end the countdown early.
            StartResendCountdown();
            ClearOtpBoxes();
            await RequestCodeAsync(initial: false);
        }

        private async Task RequestCodeAsync(bool initial)
        {
            try
            {
                using (HttpRequestMessage request = Post("/auth/resend-phone-otp",
                           new { phone_number = _phoneNumber }))
                using (HttpResponseMessage response = await Client.SendAsync(request))
                {
                    // On success the method returns here, so the AllowResendNow call below runs
                    // only after a failed or unreachable first request.
                    if (response.IsSuccessStatusCode) return;

                    string body = await response.Content.ReadAsStringAsync();

                    // Example: an error body {"message":"Slow down"} shows "Slow down"; a body
                    // without that field shows the fallback chosen by initial.
                    ShowCodeError(MessageFrom(body, initial
                        ? "We could not send a code to that number."
                        : "We could not send another code just now."));
                }
            }
            catch (Exception)
            {
                ShowCodeError("We could not reach Lanratra. Check your connection and try again.");
            }

            if (initial)
            {
                // Let the user retry straight away when the first attempt is the one that failed.
                AllowResendNow();
            }
        }

        /// <summary>
        /// Ends the countdown early, used when the very first code never reached them so there is
        /// no point making them sit out forty-five seconds first. The error stays on screen: this
        /// is called straight after an error has been shown.
        /// </summary>
        private void AllowResendNow()
        {
            // Stopping the timer ends further ticks; with the counter at zero, PaintResend enables
            // the link.
            if (_resendTimer != null) _resendTimer.Stop();
            _resendRemaining = 0;

            bool keepError = _showingCodeError;
            // _showingCodeError is already true after a failure, so PaintResend changes only the
            // link and leaves the error text.
            PaintResend();
            _showingCodeError = keepError;
        }

        private void ChangePhone_Click(object sender, RoutedEventArgs e)
        {
            // The number comes in only through the constructor, so this shares Back's route out of
            // the page.
            GoBackToAccount();
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            GoBackToAccount();
        }

        private void GoBackToAccount()
        {
            // Stopped first so the timer no longer ticks and repaints this page once it is off
            // screen.
            if (_resendTimer != null)
            {
                _resendTimer.Stop();
            }

            var nav = NavigationService;
            // Back navigation is used when the frame has history; otherwise the host window shows
            // the account page, and if neither applies nothing happens.
            if (nav != null && nav.CanGoBack)
            {
                nav.GoBack();
                return;
            }

            if (Window.GetWindow(this) is MainContainerWindow hostWindow)
            {
                hostWindow.NavigateToAccountPage();
            }
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        private static Brush Hex(string hex)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        private static HttpRequestMessage Post(string path, object body)
        {
            // The base URL and path are joined by plain concatenation, so each path starts with a
            // slash, as both callers' paths do.
            var request = new HttpRequestMessage(HttpMethod.Post, ApiConfig.ApiBaseUrl + path)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };

            // The token is read for every request; without one, the request goes out with no
            // Authorization header.
            string token = AuthTokenManager.CurrentToken;
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            // The caller owns the returned request and disposes it, as both call sites do with
            // using.
            return request;
        }

        /// <summary>
        /// Pulls a readable sentence out of a JSON error body, so the user sees the server's own
        /// wording rather than a number. Falls back when the body offers nothing useful.
        /// </summary>
        private static string MessageFrom(string responseBody, string fallback)
        {
            if (string.IsNullOrWhiteSpace(responseBody)) return fallback;

            try
            {
                // Example: {"message":"Code expired"} yields "Code expired", while {"error":"x"}
                // has no message and yields the fallback.
                dynamic parsed = JsonConvert.DeserializeObject<dynamic>(responseBody);
                if (parsed != null && parsed.message != null)
                {
                    string message = parsed.message.ToString();
                    // A blank message also falls back.
                    if (!string.IsNullOrWhiteSpace(message)) return message;
                }
            }
            catch (Exception)
            {
                // Not JSON at all - show the fallback rather than the raw body.
            }

            return fallback;
        }
    }
}
