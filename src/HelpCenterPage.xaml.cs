/*
 * Shows the help centre's FAQ list and the cards that lead to guides, feedback and legal text. The
 * list first shows cached or bundled entries so it is never blank, then swaps in a fresh copy once
 * the page has loaded. FAQ cards work as an accordion: the one expanded panel is held in a field
 * and closed before another opens. Card clicks either open a web page through the shell or
 * navigate this page's frame, and show failures in a warning dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Net.Http;
using Lanratra.VPN.Services;
using System.Windows.Media.Animation;

namespace Lanratra.VPN
{
    /// <summary>
    /// The help centre: FAQs plus guide, contact and legal cards.
    /// </summary>
    public partial class HelpCenterPage : Page
    {
        /// <summary>
        /// The expanded FAQ panel, or null when all are collapsed.
        /// </summary>
        private StackPanel? _open;

        public HelpCenterPage()
        {
            InitializeComponent();

            FaqList.ItemsSource = HelpService.Cached() ?? HelpService.Bundled;
            // A null result from the refresh leaves the cached or bundled list in place.
            Loaded += async (_, _) =>
            {
                var fresh = await HelpService.RefreshAsync();
                if (fresh == null) return;
                // The new items bring new panels, so the old reference is dropped before the swap.
                _open = null;
                FaqList.ItemsSource = fresh;
            };
        }

        private void FaqItem_Click(object sender, MouseButtonEventArgs e)
        {
            // A card must be a Border around a StackPanel whose first child is the header and
            // second the answer; anything else is ignored.
            if (sender is not Border card || card.Child is not StackPanel panel || panel.Children.Count < 2) return;

            // Clicking the open card closes it and leaves none open; clicking another closes the
            // old one and opens the new one.
            var reopen = panel != _open;
            if (_open != null) SetOpen(_open, false);
            if (reopen) SetOpen(panel, true);
            _open = reopen ? panel : null;
        }

        private static void SetOpen(StackPanel panel, bool open)
        {
            panel.Children[1].Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            // The chevron is found only when it is the header grid's last child; it turns 90
            // degrees when open and back to 0 when closed.
            if (panel.Children[0] is Grid head && head.Children[head.Children.Count - 1] is System.Windows.Shapes.Path chevron)
                chevron.RenderTransform = new System.Windows.Media.RotateTransform(open ? 90 : 0);
        }

        private void GuidesCard_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // UseShellExecute lets the address open in the default browser rather than being
                // run as a program.
                Process.Start(new ProcessStartInfo { FileName = "https://vpn-help.example/help-desk/windows/", UseShellExecute = true });
            }
            catch (System.Exception ex) { Notify.Warn("Help", "Could not open the Windows guides", ex.Message); }
        }

        private void ContactCard_Click(object sender, MouseButtonEventArgs e)
        {
            // With no hosting navigation service the click does nothing.
            NavigationService?.Navigate(new FeedbackPage());
        }

        private void PrivacyPolicyCard_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Navigate to legal page with Privacy Policy content
                NavigationService?.Navigate(new LegalPage(showPrivacy: true, returnTo: () => new HelpCenterPage()));
            }
            catch (System.Exception ex)
            {
                Notify.Warn("Help", "Navigation Error", "Error navigating to Privacy Policy: " + ex.Message);
            }
        }

        private void TermsConditionsCard_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Navigate to legal page with Terms & Conditions content
                NavigationService?.Navigate(new LegalPage(showPrivacy: false, returnTo: () => new HelpCenterPage()));
            }
            catch (System.Exception ex)
            {
                Notify.Warn("Help", "Navigation Error", "Error navigating to Terms & Conditions: " + ex.Message);
            }
        }
    }
}
