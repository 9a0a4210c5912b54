/*
 * Runs the sign-in page. SignIn_Click checks the two fields and calls AuthService.LoginAsync. A
 * failure with no LastError is reported as an unreachable server. An unverified account is sent to
 * the verification page, and any other refusal is shown inline. After a successful sign-in it logs
 * the event and waits for OfferRestoreAsync, so a pending account deletion can be cancelled before
 * OpenMainPage runs. OpenMainPage either navigates inside the main container or replaces the login
 * window. ForgotPassword_Click posts the typed email to the reset endpoint. Every message goes
 * through ShowError, which hides the error line when given null.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Lanratra.VPN.Helpers;
using Lanratra.VPN.Services;

namespace Lanratra.VPN
{
    /// <summary>
    /// Sign-in with email and password. An unverified account goes on to the verification page;
    /// an account scheduled for deletion is offered its restore once signed in.
    /// </summary>
    public partial class LoginPage : Page
    {
        public LoginPage()
        {
            InitializeComponent();
            // The legal documents are fetched now, before anyone can open them.
            PolicyService.Preload();
        }

        /// <summary>
        /// This is async void because it is an event handler, and WPF resumes the code after each
        /// await on the UI thread. That is why the controls can be touched directly after the
        /// awaits.
        /// </summary>
        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            // The email is trimmed so stray spaces do not count. The password is only checked for
            // being empty and is not trimmed.
            var email = EmailBox.Text.Trim();
            var password = PasswordHelper.GetPassword(PasswordInput);
            if (email.Length == 0 || string.IsNullOrEmpty(password))
            {
                ShowError("Please enter your email and password.");
                return;
            }

            // Clears any error left by an earlier attempt before the new request starts.
            ShowError(null);
            // Disabled during the request so a second click cannot sign in twice.
            SignInButton.IsEnabled = false;
            try
            {
                var auth = new AuthService();
                if (!await auth.LoginAsync(email, password))
                {
                    // No error means the server was never reached.
                    var error = auth.LastError;
                    if (error == null)
                    {
                        ShowError("Could not reach the server. Check your connection and try again.");
                        return;
                    }

                    // The failure is logged with both the message the user would see and the
                    // server's code. An unverified account goes to verification with a new code
                    // requested, and the message is not shown.
                    var message = ApiErrors.LoginMessage(error);
                    ActivityLogService.LogLoginFailed(email, message, error.Code);
                    if (ApiErrors.IsUnverifiedAccount(error))
                        NavigationService?.Navigate(new EmailVerificationPage(email, sendNewOtp: true));
                    else
                        ShowError(message);
                    return;
                }

                ActivityLogService.LogUserLogin();
                // Awaited before OpenMainPage, so the restore question is answered while the login
                // page is still on screen.
                await OfferRestoreAsync();
                OpenMainPage();
            }
            finally
            {
                // Also runs on the early returns and on an exception from the awaited calls, so
                // the button never stays disabled.
                SignInButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Signing in leaves a scheduled deletion in place, so the person is asked whether to
        /// keep the account.
        /// </summary>
        private static async Task OfferRestoreAsync()
        {
            var status = await AccountDeletionService.GetStatusAsync();
            // A null status, meaning nothing could be read, or an account not pending deletion
            // ends here with no prompt.
            if (status == null || !status.IsPendingDeletion) return;

            // The date is added only when the server gave one. It is written as day, full month
            // name and four-digit year in the current culture.
            var when = status.DeletionScheduledAt != null
                ? " on " + status.DeletionScheduledAt.Value.ToString("d MMMM yyyy")
                : string.Empty;
            var keep = await Notify.AskAsync("Account", "Keep your account?",
                "This account is scheduled for deletion" + when + ". Keep it to cancel the deletion.",
                "Keep my account", LanratraDialog.GlyphInfo);
            // Declining leaves the deletion scheduled and does nothing more.
            if (!keep) return;

            // Both outcomes show the server's message. A failed cancel still lets the sign-in
            // continue to the main page.
            var result = await AccountDeletionService.CancelAsync();
            if (result.Success) Notify.Done("Account", "Account restored", result.Message);
            else Notify.Warn("Account", "Account not restored", result.Message);
        }

        private void OpenMainPage()
        {
            // Any host other than these two windows leaves the page where it is.
            var host = Window.GetWindow(this);
            if (host is MainContainerWindow main)
            {
                main.NavigateToMainVPNPage();
            }
            else if (host is LoginWindow login)
            {
                // The main window is switched before the login window closes, so the closed
                // window is never the application's main window.
                var mainWindow = new MainContainerWindow();
                Application.Current.MainWindow = mainWindow;
                mainWindow.Show();
                login.Close();
            }
        }

        private async void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            // Only the email is needed here; the password box is not read.
            var email = EmailBox.Text.Trim();
            if (email.Length == 0)
            {
                ShowError("Enter your email address to get a reset link.");
                EmailBox.Focus();
                return;
            }

            ShowError(null);
            // The sender is the clicked button, disabled while the request runs so a second click
            // cannot send another reset request.
            var button = (Button)sender;
            button.IsEnabled = false;
            try
            {
                // The response is disposed once it has been read. On success the sent popup is
                // shown, and the error line stays empty because it was cleared above.
                using (var response = await ApiClient.PostJsonAsync(
                    ApiConfig.ApiBaseUrl + "/auth/forgot-password", new { email }))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        await EmailSentPopup.ShowAsync();
                        return;
                    }

                    var error = await ApiErrors.ParseAsync(response);
                    // Shows the server's message, or a fixed sentence when the parsed message is
                    // blank.
                    ShowError(string.IsNullOrWhiteSpace(error.Message)
                        ? "The reset link was not sent. Please try again in a few minutes."
                        : error.Message);
                }
            }
            catch (Exception)
            {
                // Any exception from the post, the parsing or the popup ends here with the same
                // unreachable-server text.
                ShowError("Could not reach the server. Check your connection and try again.");
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private void SignUp_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new SignUpPage());

        // LegalPage's Back returns here through the frame history.
        private void Terms_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new LegalPage(false));

        private void Privacy_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new LegalPage(true));

        /// <summary>
        /// Null or empty text clears the error line and collapses it; any other text shows it.
        /// </summary>
        private void ShowError(string message)
        {
            ErrorText.Text = message ?? string.Empty;
            ErrorText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
