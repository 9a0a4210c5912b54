using System;
using System.Net;
using System.Net.Http;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// Detects revoked/invalid sessions from API responses and returns the app
    /// to its logged-out state.
    /// </summary>
    public static class SessionGuard
    {
        private const string TAG = "SessionGuard";

        private static int _handling;

        /// <summary>
        /// Returns true when a response indicates the session is invalid. The
        /// caller should abort its in-flight work and not parse the body.
        /// </summary>
        public static bool HandleIfUnauthorized(HttpResponseMessage response, string context)
        {
            if (response == null || response.StatusCode != HttpStatusCode.Unauthorized)
            {
                return false;
            }

            // Stale responses: the request was sent with a token that has since
            // been replaced or cleared (logout/login race). Don't log out again.
            var sentToken = response.RequestMessage?.Headers?.Authorization?.Parameter;
            var currentToken = AuthTokenManager.CurrentToken;
            // If either token is missing, the comparison is skipped and the 401 is treated as
            // current.
            if (!string.IsNullOrEmpty(sentToken) && !string.IsNullOrEmpty(currentToken)
                && !string.Equals(sentToken, currentToken, StringComparison.Ordinal))
            {
                return false;
            }

            // A refresh token is available, so the session may still recover.
            if (!string.IsNullOrEmpty(AuthTokenManager.RefreshToken))
            {
                return false;
            }

            TriggerSessionExpired(context);
            return true;
        }

        public static void TriggerSessionExpired(string context)
        {
            // Already signed out: nothing to do, and no repeated popup.
            if (string.IsNullOrEmpty(AuthTokenManager.CurrentToken))
            {
                return;
            }

            // One popup/logout per incident.
            if (System.Threading.Interlocked.CompareExchange(ref _handling, 1, 0) != 0)
            {
                return;
            }

            var app = System.Windows.Application.Current;
            if (app == null)
            {
                // Without a WPF application nothing is dispatched, so the flag is reset here to
                // avoid locking out later attempts.
                _handling = 0;
                return;
            }

            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Tokens are cleared before the window logs out, so UI reacting to logout sees
                    // no token.
                    AuthTokenManager.Logout();
                    if (app.MainWindow is MainContainerWindow window)
                    {
                        window.LogOut();
                    }
                    InformationPopup.ShowInformationAsync(
                        "Your session has expired or was ended by the server. Please sign in again.");
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Reset runs after the popup call is started, not after the user dismisses it.
                    _handling = 0;
                }
            }));
        }
    }
}
