/*
 * Shows a help page whose FAQ list starts with cached or bundled entries and is swapped for
 * refreshed entries after the page loads, if the refresh returns any. FAQ items act as an
 * accordion: _open holds the single expanded panel, which is collapsed before another is expanded
 * and forgotten when the list is replaced. Card clicks open the Windows guides through the shell
 * or navigate to the feedback or legal pages. Failures are reported through Notify, which routes
 * each alert kind to LanratraDialog with its own tone, button label and icon.
 */
using System;
using Lanratra.VPN.Services;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using Newtonsoft.Json;

namespace Lanratra.VPN
{
    public partial class HelpCenterPage : Page
    {
        public HelpCenterPage()
        {
            InitializeComponent();

            // Cached() may return null, and the bundled list then fills in, so the page has
            // content before any refresh completes.
            FaqList.ItemsSource = HelpService.Cached() ?? HelpService.Bundled;

            Loaded += async (_, _) =>
            {
                // Loaded can fire again each time the page is shown, so the refresh may run more
                // than once; a null result leaves the current list untouched.
                var fresh = await HelpService.RefreshAsync();
                if (fresh != null)
                {
                    // The open panel belongs to the replaced items, so the reference is dropped
                    // instead of being collapsed.
                    _open = null;
                    FaqList.ItemsSource = fresh;
                }
            };
        }

        /// <summary>
        /// The expanded FAQ panel, or null when none is open; FaqItem_Click keeps at most one
        /// expanded.
        /// </summary>
        StackPanel? _open;

        void FaqItem_Click(object sender, MouseButtonEventArgs e)
        {
            // Only a Border holding a StackPanel with at least two children is handled, because
            // SetOpen reads children 0 and 1.
            if (sender is not Border { Child: StackPanel { Children.Count: >= 2 } panel })
                return;

            // With A open, clicking A gives toShow false, so A collapses and _open becomes null;
            // clicking B collapses A, expands B and stores B.
            bool toShow = panel != _open;
            if (_open != null) SetOpen(_open, false);
            if (toShow) SetOpen(panel, true);
            _open = toShow ? panel : null;
        }

        static void SetOpen(StackPanel panel, bool open)
        {
            panel.Children[1].Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            // The chevron is the header Grid's last child and turns 90 degrees when open; a header
            // that isn't a Grid or doesn't end in a Path only changes the body's visibility.
            if (panel.Children[0] is Grid head && head.Children[head.Children.Count - 1] is System.Windows.Shapes.Path chev)
                chev.RenderTransform = new RotateTransform(open ? 90 : 0);
        }

        private void GuidesCard_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the URL in the default browser instead of
                // treating it as a program to run.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://fortisvpn.example/help-desk/windows/",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Notify.Warn("Help", "Could not open the Windows guides", ex.Message);
            }
        }

        private void ContactCard_Click(object sender, MouseButtonEventArgs e)
        {
            // A page outside a navigation host has a null NavigationService, and then the click
            // does nothing.
            NavigationService?.Navigate(new FeedbackPage());
        }

        private void PrivacyPolicyCard_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (NavigationService != null)
                {
                    // Going back runs the factory, giving a new help page with every item
                    // collapsed and its own refresh.
                    NavigationService.Navigate(new LegalPage(showPrivacyPolicy: true, backPageFactory: () => new HelpCenterPage()));
                }
            }
            catch (Exception ex)
            {
                Notify.Warn("Help", "Navigation Error", $"Error navigating to Privacy Policy: {ex.Message}");
            }
        }

        private void TermsConditionsCard_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (NavigationService != null)
                {
                    NavigationService.Navigate(new LegalPage(showPrivacyPolicy: false, backPageFactory: () => new HelpCenterPage()));
                }
            }
            catch (Exception ex)
            {
                Notify.Warn("Help", "Navigation Error", $"Error navigating to Terms & Conditions: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Every alert the app shows, in one dialog — a status tone, a short kicker, a
    /// title and one line of body.
    /// </summary>
    public static class Notify
    {
        /// <summary>A notice about something that went wrong.</summary>
        public static void Warn(string kicker, string title, string body)
            => LanratraDialog.TellAsync(DialogTone.Danger, kicker, title, body, "Close",
                "M12 9v4M12 17h.01M10.3 3.9 1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0Z");

        // A single OK - nothing to confirm, nothing to decline.
        public static void Tell(string kicker, string title, string body, string? glyph = null)
            => LanratraDialog.TellAsync(DialogTone.Neutral, kicker, title, body, "Got it", glyph);

        /// <summary>
        /// An action finished - completion or success, and not an error.
        /// </summary>
        public static void Done(string kicker, string title, string body)
            => LanratraDialog.TellAsync(DialogTone.Success, kicker, title, body, "Done", "M22 11.1V12a10 10 0 1 1-5.9-9.1M22 4 12 14l-3-3");

        /// <summary>
        /// A question with no consequence worth signalling - Neutral, so the ink alone
        /// carries it; a brand chip would say "act", and nothing here is the act.
        /// </summary>
        public static Task<bool> AskAsync(string kicker, string title, string body,
                string verb, string? glyph = null)
            => LanratraDialog.ConfirmAsync(new LanratraDialogOptions
            {
                Tone = DialogTone.Neutral, Glyph = glyph,
                Kicker = kicker, Title = title, Body = body, PrimaryLabel = verb
            });

        /// <summary>A question with real consequences - the Danger chip earns its place.</summary>
        public static Task<bool> ConfirmRiskAsync(string kicker, string title, string body, string verb)
            => LanratraDialog.ConfirmAsync(new LanratraDialogOptions
            {
                Tone = DialogTone.Danger,
                Glyph = "M12 9v4M12 17h.01M10.3 3.9 1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0Z",
                Kicker = kicker, Title = title, Body = body, PrimaryLabel = verb
            });
    }
}
