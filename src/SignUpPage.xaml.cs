using System;
using System.Windows;
using System.Windows.Controls;
using Lanratra.VPN.Helpers;
using Lanratra.VPN.Services;

namespace Lanratra.VPN
{
    /// <summary>
    /// Registers an account; the code the server emails then verifies it on the next page.
    /// </summary>
    public partial class SignUpPage : Page
    {
        public SignUpPage()
        {
            InitializeComponent();
        }

        private async void SignUp_Click(object sender, RoutedEventArgs e)
        {
            var username = UsernameBox.Text.Trim();
            var email = EmailBox.Text.Trim();
            var password = PasswordHelper.GetPassword(PasswordInput);
            if (username.Length == 0 || email.Length == 0 || string.IsNullOrEmpty(password))
            {
                ShowError("Please enter a username, your email and a password.");
                return;
            }

            ShowError(null);
            // Disabled during the request so a second click cannot register twice.
            SignUpButton.IsEnabled = false;
            try
            {
                using (var response = await ApiClient.PostJsonAsync(
                    ApiConfig.ApiBaseUrl + "/auth/register", new { username, email, password }))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // After verification a new account goes on to choose its plan.
                        NavigationService?.Navigate(new EmailVerificationPage(email, fromSignup: true));
                        return;
                    }

                    var error = await ApiErrors.ParseAsync(response);
                    var message = ApiErrors.RegistrationMessage(error, out var field);
                    ActivityLogService.LogRegistrationFailed(email, message, error.Code);
                    ShowError(message);
                    // The box the message is about takes the focus.
                    if (field == "email") EmailBox.Focus();
                    else if (field == "username") UsernameBox.Focus();
                }
            }
            catch (Exception)
            {
                ShowError("Could not reach the server. Check your connection and try again.");
            }
            finally
            {
                SignUpButton.IsEnabled = true;
            }
        }

        private void SignIn_Click(object sender, RoutedEventArgs e)
        {
            var navigation = NavigationService;
            if (navigation == null) return;
            // The login page is rebuilt only when there is no history to return to.
            if (navigation.CanGoBack) navigation.GoBack();
            else navigation.Navigate(new LoginPage());
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message ?? string.Empty;
            ErrorText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
