/*
 * Fills an account screen: on load it derives a display name and avatar initials from the
 * signed-in email, then fills a device list from a local cache first and the session service
 * second. The name field commits optimistically, updating the screen at once and rolling back if
 * the profile PUT fails. Device revocation, signing out other devices, phone entry, password
 * reset, sign-out and account deletion each ask for confirmation in a dialog before acting. Both
 * revocation paths end by reloading the device list. `_savedName` is the state that name commits,
 * Escape and rollbacks all compare against.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lanratra.VPN;
using Lanratra.VPN.Controls;
using Lanratra.VPN.Services;
using Lanratra.VPN.Utils;

namespace Lanratra.VPN
{
    /// <summary>
    /// Account: profile, sign-in method, and the sessions screen.
    /// </summary>
    public partial class AccountPage : Page
    {
        /// <summary>
        /// One service instance serves both the list load and the revocation handlers.
        /// </summary>
        private readonly SessionService _sessions = new SessionService();
        /// <summary>
        /// Bound once as the list's ItemsSource and then cleared and refilled in place by
        /// RenderDevices, so the list never needs rebinding.
        /// </summary>
        private readonly ObservableCollection<SessionInfo> _devices = new ObservableCollection<SessionInfo>();

        /// <summary>
        /// The last name accepted locally. Escape restores it, CommitName compares against it to
        /// skip unchanged saves, and SaveNameAsync checks it before rolling back.
        /// </summary>
        private string _savedName = "";
        /// <summary>
        /// Key shared by the cache read and write in LoadDevicesAsync.
        /// </summary>
        private const string DevicesCacheKey = "active_sessions";

        public AccountPage()
        {
            InitializeComponent();
        }

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Bound before loading so that the cached render in LoadDevicesAsync shows up at once.
            DeviceList.ItemsSource = _devices;

            var email = AuthTokenManager.UserEmail ?? "";
            // Only the part before the first '@' is used, so a local part "jo.smith" becomes the
            // name "jo.smith". An email without '@' is used whole.
            var local = email.Contains("@") ? email.Split('@')[0] : email;
            // An empty or whitespace local part, including a missing email, falls back to
            // "Account".
            _savedName = string.IsNullOrWhiteSpace(local) ? "Account" : local;

            NameBox.Text = _savedName;
            AvatarInitials.Text = Initials(_savedName);
            AccountMetaText.Text = string.IsNullOrWhiteSpace(email) ? "Signed in" : email;

            // Awaited last, so the profile fields are filled even while the device request is
            // slow.
            await LoadDevicesAsync();
        }

        // ── Helpers ───────────────────────────────────────────────────────

        private static string Initials(string name)
        {
            // Dots, underscores, hyphens and plus signs count as word breaks, and empty pieces are
            // dropped. "jo.smith" gives "JS", "jo..smith" also gives "JS", and "account" gives
            // "A". Parts after the second are ignored.
            var parts = (name ?? "").Split(new[] { ' ', '.', '_', '-', '+' },
                                           StringSplitOptions.RemoveEmptyEntries);
            // A name made only of separators, such as "._-", leaves no parts and yields the fixed
            // letter "F".
            if (parts.Length == 0) return "F";
            var a = char.ToUpperInvariant(parts[0][0]).ToString();
            return parts.Length > 1 ? a + char.ToUpperInvariant(parts[1][0]) : a;
        }

        // ── Profile: the name is the field ────────────────────────────────
        // The account section's name row is a text field, so there is no
        // dialog. Committing happens on Enter or on losing focus; Escape puts
        // the stored name back and leaves the field.

        private void NameBox_KeyDown(object sender, KeyEventArgs e)
        {
            // CommitName can safely run twice here. If clearing focus also raises LostFocus, the
            // repeat finds the value equal to `_savedName` and returns, so only one save starts.
            if (e.Key == Key.Return)
            {
                Keyboard.ClearFocus();
                CommitName();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // The text is restored before focus is cleared, so any LostFocus commit sees the
                // stored name and does nothing.
                NameBox.Text = _savedName;
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        private void NameBox_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitName();
        }

        private void CommitName()
        {
            var value = (NameBox.Text ?? "").Trim();

            if (value.Length == 0)
            {
                // An empty name would blank the avatar; put it back instead.
                NameBox.Text = _savedName;
                return;
            }

            // An unchanged name sends no request.
            if (value == _savedName) return;

            // Kept so SaveNameAsync can restore it if the server rejects the new name.
            var previous = _savedName;
            // The field and avatar update before the request finishes. A failed save undoes this
            // later.
            _savedName = value;
            NameBox.Text = value;
            AvatarInitials.Text = Initials(value);
            // Not awaited, so the screen stays responsive. SaveNameAsync catches its own request
            // errors and rolls back by itself.
            _ = SaveNameAsync(value, previous);
        }

        private async Task SaveNameAsync(string name, string previous)
        {
            // Stays false when there is no email, when the request throws, or when the status is
            // not a success. All three cases lead to a rollback.
            var saved = false;
            try
            {
                var email = AuthTokenManager.UserEmail;
                if (!string.IsNullOrEmpty(email))
                {
                    using (var response = await ApiClient.SendAsync(
                        HttpMethod.Put,
                        ApiConfig.ApiBaseUrl + "/auth/profile",
                        new { name, email }))
                    {
                        saved = response.IsSuccessStatusCode;
                    }
                }
            }
            catch (Exception) { }

            // Rolls back only if this call's name is still the current one. If the user commits
            // "A" and then "B", and A's save fails afterwards, `_savedName` is "B" and nothing is
            // undone.
            if (!saved && _savedName == name)
            {
                _savedName = previous;
                NameBox.Text = previous;
                AvatarInitials.Text = Initials(previous);
                Notify.Warn("Account", "Name not saved", "Check your connection and try again.");
            }
        }

        // ── Sessions ──────────────────────────────────────────────────────

        private async Task LoadDevicesAsync()
        {
            // Paint the last known list first, then confirm it against the server.
            var cached = SessionCacheManager.Get<List<SessionInfo>>(DevicesCacheKey);
            // The cache is painted only while the list is empty, as on first load. Reloads after a
            // revocation don't flash the older cached list.
            if (cached != null && _devices.Count == 0) RenderDevices(cached);

            List<SessionInfo> sessions = null;
            try
            {
                sessions = await _sessions.GetActiveSessionsAsync();
                // Only a successful (non-null) result refreshes the cache, so a failed fetch never
                // overwrites the last good list.
                if (sessions != null)
                    SessionCacheManager.Set(DevicesCacheKey, sessions, 1440);
            }
            catch (Exception) { }

            // The service answers null when the list could not be loaded. With no cache an empty
            // list is rendered; a failed refresh with a cache leaves the current list on screen.
            if (sessions == null && cached != null) return;   // offline: keep the cached list
            // This renders fresh sessions when the fetch worked. When both fetch and cache are
            // null, it renders an empty list, because RenderDevices treats null as empty.
            RenderDevices(sessions);
        }

        private void RenderDevices(List<SessionInfo> sessions)
        {
            _devices.Clear();
            foreach (var session in sessions ?? new List<SessionInfo>())
                _devices.Add(session);

            // Shows the current count, so three sessions give "DEVICES · 3 OF 10".
            Tracking.SetText(DevicesHeading, "DEVICES · " + _devices.Count + " OF 10");
            DevicesEmpty.Visibility = _devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            DevicesEmpty.Text = "No other devices are signed in.";
            // Shown only when at least one session is not the current one, which matches the set
            // SignOutOthers_Click acts on.
            SignOutOthersButton.Visibility =
                _devices.Count(d => !d.IsCurrent) > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void RevokeDevice_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button inherits the row's SessionInfo as its DataContext. Any other
            // sender does nothing.
            var device = (sender as FrameworkElement)?.DataContext as SessionInfo;
            if (device == null)
                return;

            var confirmed = await LanratraDialog.ConfirmAsync(new LanratraDialogOptions
            {
                Glyph = "M9 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h4M16 17l5-5-5-5M21 12H9",
                Kicker = "Devices",
                Title = "Sign " + device.Title + " out?",
                Body = "That device loses its Lanratra session and has to sign in again. " +
                       "Your subscription and settings are not affected.",
                PrimaryLabel = "Sign out",
            });
            if (!confirmed) return;

            // A failed revoke is swallowed. The reload that follows shows whatever the server now
            // reports.
            try { await _sessions.RevokeSessionAsync(device.SessionId); }
            catch (Exception) { /* let the refresh below sort it out */ }
            await LoadDevicesAsync();
        }

        private async void SignOutOthers_Click(object sender, RoutedEventArgs e)
        {
            // Snapshotted before the dialog is awaited, so the names listed in Notes are exactly
            // the sessions revoked, even if `_devices` changes meanwhile.
            var others = _devices.Where(d => !d.IsCurrent).ToList();
            if (others.Count == 0) return;

            var confirmed = await LanratraDialog.ConfirmAsync(new LanratraDialogOptions
            {
                Glyph = "M9 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h4M16 17l5-5-5-5M21 12H9",
                Kicker = "Devices",
                Title = others.Count == 1 ? "Sign out 1 other device?"
                                         : "Sign out " + others.Count + " other devices?",
                Body = "Every device except this PC is signed out and has to sign in again. " +
                       "This PC stays connected.",
                Notes = others.Select(d => d.Title).ToList(),
                PrimaryLabel = "Sign them out",
            });
            if (!confirmed) return;

            // Revoked one at a time. A failure on one device does not stop the others.
            foreach (var device in others)
            {
                try { await _sessions.RevokeSessionAsync(device.SessionId); }
                catch (Exception) { /* keep going */ }
            }
            await LoadDevicesAsync();
        }

        private async void PhoneRow_Click(object sender, RoutedEventArgs e)
        {
            LanratraDialogResult answer = await LanratraDialog.ShowAsync(new LanratraDialogOptions
            {
                Glyph = "M15 2H9a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h6a2 2 0 0 0 2-2V4a2 2 0 0 0-2-2ZM12 18h.01",
                Kicker = "Profile",
                Title = "Add phone number",
                Body = "We text a 6-digit code to confirm the number is yours. " +
                       "It is only used for account recovery.",
                Field = DialogField.Phone,
                FieldPlaceholder = "Phone number",
                RequireField = true,
                PrefixPlaceholderText = "+00",
                PrefixValue = DiallingCodes.DefaultDiallingCode(),
                PrimaryLabel = "Send code",
            });
            if (!answer.Confirmed) return;

            // A prefix without a plus gets one. Code "44" and number "123 456" combine to "+44 123
            // 456". An empty code leaves just the trimmed number.
            var code = (answer.ChoiceCode ?? string.Empty).Trim();
            if (code.Length > 0 && !code.StartsWith("+")) code = "+" + code;
            var phone = (code + " " + (answer.Value ?? string.Empty)).Trim();

            // Navigation happens only when the page is hosted in a navigation container.
            if (NavigationService != null)
                NavigationService.Navigate(new PhoneVerificationPage(phone));
        }

        private async void PasswordRow_Click(object sender, RoutedEventArgs e)
        {
            // Read before the dialog so the body can name the address. A missing email still shows
            // the dialog and only warns after confirmation.
            var email = AuthTokenManager.UserEmail;

            var confirmed = await LanratraDialog.ConfirmAsync(new LanratraDialogOptions
            {
                Glyph = "M2 15.5a5.5 5.5 0 1 0 11 0a5.5 5.5 0 1 0-11 0ZM21 2l-9.6 9.6M15.5 7.5l3 3L22 7l-3-3",
                Kicker = "Security",
                Title = "Reset your password",
                Body = "We email a reset link to " + (string.IsNullOrEmpty(email) ? "your address" : email) +
                       ". It stays valid for one hour and this PC stays signed in.",
                PrimaryLabel = "Send reset link",
            });
            if (!confirmed) return;

            if (string.IsNullOrEmpty(email))
            {
                Notify.Warn("Security", "Reset link not sent",
                    "We couldn't find the email address for this account. " +
                    "Sign out and use \"Forgot password\" instead.");
                return;
            }

            try
            {
                using (var response = await ApiClient.SendAsync(
                    HttpMethod.Post,
                    ApiConfig.ApiBaseUrl + "/auth/forgot-password",
                    new { email }))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        Notify.Done("Security", "Reset link sent",
                            "Check your inbox. The link stays valid for one hour.");
                        return;
                    }

                    // On a failed status, the server's JSON "message" field is preferred. A body
                    // that is not JSON, or lacks the field, falls back to the generic text.
                    string message = null;
                    try
                    {
                        var body = await response.Content.ReadAsStringAsync();
                        message = (string)Newtonsoft.Json.Linq.JObject.Parse(body)["message"];
                    }
                    catch { }

                    Notify.Warn("Security", "Reset link not sent",
                        string.IsNullOrWhiteSpace(message) ? "Please try again in a few minutes." : message);
                }
            }
            catch (Exception)
            {
                Notify.Warn("Security", "Reset link not sent", "Check your connection and try again.");
            }
        }

        private async void SignOut_Click(object sender, RoutedEventArgs e)
        {
            var confirmed = await LanratraDialog.ConfirmAsync(new LanratraDialogOptions
            {
                Glyph = "M9 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h4M16 17l5-5-5-5M21 12H9",
                Kicker = "Account",
                Title = "Sign out of Lanratra?",
                Body = "The tunnel closes and this PC is disconnected. " +
                       "Your locations, favourites and settings stay on this PC.",
                PrimaryLabel = "Sign out",
            });
            if (!confirmed) return;

            var main = Application.Current.MainWindow as MainContainerWindow;
            main?.LogOut();
        }

        // ── Delete account ────────────────────────────────────────────────

        private async void DeleteAccount_Click(object sender, RoutedEventArgs e)
        {
            // Assigned inside the Validate closure, so after confirmation it holds the result of
            // the last attempt for DeletionMessage.
            var request = (AccountDeletionResult)null;

            var answer = await LanratraDialog.ShowAsync(new LanratraDialogOptions
            {
                Tone = DialogTone.Danger,
                Glyph = "M12 9v4M12 17h.01M10.3 3.9 1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0Z",
                Kicker = "Danger zone",
                Title = "Delete your Lanratra account?",
                Body = "Every device is signed out and your subscription is cancelled without a refund. " +
                       "Your data is erased after a 30-day review period.",
                Field = DialogField.Password,
                FieldPlaceholder = "Your password",
                RequireField = true,
                Choices = AccountDeletionService.Reasons.Select(r => new DialogChoice(r.Code, r.Label)),
                DetailChoiceCode = "other",
                DetailPlaceholderText = "Tell us more (optional)",
                PrimaryLabel = "Request deletion",
                Validate = async result =>
                {
                    var reason = AccountDeletionService.ComposeReason(result.ChoiceCode, result.Detail);
                    request = await AccountDeletionService.RequestAsync(result.Value, reason);
                    // Returns the server message only when the request neither succeeded nor was
                    // already pending. An already-pending deletion is treated like a fresh one,
                    // and null signals acceptance.
                    return !request.Success && !request.AlreadyPending ? request.Message : null;
                },
            });
            if (!answer.Confirmed) return;

            // The success dialog is awaited before logging out, so the user reads the scheduled
            // date first.
            await LanratraDialog.TellAsync(
                DialogTone.Success,
                "Request sent",
                "Deletion request received",
                DeletionMessage(request),
                "Sign out",
                "M22 11.1V12a10 10 0 1 1-5.9-9.1M22 4 12 14l-3-3");

            var main = Application.Current.MainWindow as MainContainerWindow;
            main?.LogOut();
        }

        /// <summary>
        /// Built from what the request actually did, not from assumption:
        /// the scheduled date when the server gave one, and a note when a
        /// store-billed subscription has to be cancelled separately.
        /// </summary>
        private static string DeletionMessage(AccountDeletionResult request)
        {
            // A null request or a missing date gives "in 30 days". A date is written as day, full
            // month name and four-digit year.
            var when = request?.ScheduledAt != null
                ? "on " + request.ScheduledAt.Value.ToString("d MMMM yyyy")
                : "in 30 days";

            var message = "Your account is scheduled for deletion " + when +
                          ". Sign in again before then to keep it, and a confirmation email follows.";

            // The store note is added only when the result lists at least one store subscription.
            if (request?.StoreSubscriptions != null && request.StoreSubscriptions.Count > 0)
                message += " A subscription billed by an app store has to be cancelled there as well.";

            return message;
        }
    }
}
