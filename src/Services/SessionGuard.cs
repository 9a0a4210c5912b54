using System;
using System.Net.Http;
using System.Windows;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// Signs the member out when a 401 comes back on an
    /// authenticated request.
    ///
    /// Without this, an ended session left a fully signed-in UI that
    /// could only fail.
    /// </summary>
    public static class SessionGuard
    {
        private const string TAG = "SessionGuard";

        // Several concurrent 401s must collapse into a single sign-out.
        private static int _handling;

        /// <summary>
        /// True when the response was a session-ending 401 — the caller
        /// should then short-circuit without showing a popup.
        /// </summary>
        public static bool HandleIfUnauthorized(HttpResponseMessage response, string context)
        {
            if (response == null || response.StatusCode != System.Net.HttpStatusCode.Unauthorized)
                return false;

            // Parameter is the bearer token without its scheme, so it compares directly with
            // CurrentToken.
            var sentAuth = response.RequestMessage?.Headers?.Authorization?.Parameter;
            var current = AuthTokenManager.CurrentToken;

            // A stale 401 from a request fired before the last re-login must
            // not sign the new session out.
            if (!string.IsNullOrEmpty(sentAuth) && !string.IsNullOrEmpty(current)
                && !string.Equals(sentAuth, current, StringComparison.Ordinal))
            {
                return false;
            }

            // While a refresh token is held, the session is not signed out here.
            if (!string.IsNullOrEmpty(AuthTokenManager.RefreshToken))
                return false;

            // Reached only for a 401 sent with the current token, or when either token is missing.
            TriggerSessionExpired(context);
            return true;
        }

        public static void TriggerSessionExpired(string context)
        {
            // Guests hold no session to end.
            if (string.IsNullOrEmpty(AuthTokenManager.CurrentToken))
                return;

            // The first caller takes the flag; later ones return until the UI work releases it.
            if (System.Threading.Interlocked.CompareExchange(ref _handling, 1, 0) != 0)
                return;

            var app = Application.Current;
            // With no WPF application there is no UI to update, so the flag is released at once.
            if (app == null) { _handling = 0; return; }

            // Queued onto the UI thread because 401s arrive on background threads. The caller is
            // not blocked.
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Clears the token first, so any further TriggerSessionExpired call returns
                    // early at the guest check.
                    AuthTokenManager.Logout();

                    if (app.MainWindow is MainContainerWindow mcw)
                        mcw.LogOut();

                    // Not awaited: the flag resets before the popup closes, but the emptied token
                    // already stops repeats.
                    InformationPopup.ShowInformationAsync(
                        "Your session has expired or was ended by the server. Please sign in again.");
                }
                catch (Exception) { }
                finally
                {
                    // Released in finally so that a failed sign-out does not block future ones.
                    _handling = 0;
                }
            }));
        }
    }
}
