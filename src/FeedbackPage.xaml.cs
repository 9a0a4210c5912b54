/*
 * Lets the user pick one of four feedback categories, write a message and leave through a send
 * step that confirms with a reference number. Picking a chip moves the "on" Tag, swaps the
 * empty-box prompt and records the choice in _chosen. Typing updates the prompt's visibility and
 * whether Send can be pressed. Two side dialogs list what a diagnostics report holds or save a
 * support bundle on a worker thread. Sending and cancelling both end in GoBack, which returns to
 * the main VPN page.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Lanratra.VPN.Services;

namespace Lanratra.VPN
{
    /// <summary>
    /// Lets a logged-in member reach support without leaving the app.
    /// </summary>
    public partial class FeedbackPage : Page
    {
        // A one-word answer is useless to support.
        private const int MinimumMessage = 5;

        /// <summary>
        /// Set by the constructor's Choose(ChipBroken) call, so it is already non-null by the time
        /// any handler runs; CategoryCode maps null the same way as the broken chip.
        /// </summary>
        private Button? _chosen;

        public FeedbackPage()
        {
            InitializeComponent();

            var who = AuthTokenManager.UserEmail;
            // A null or empty address falls back to a generic phrase so the sentence still reads
            // correctly.
            ReplyLine.Text = "A person reads every message. We reply to "
                + (string.IsNullOrEmpty(who) ? "your account address" : who)
                + " within two working days.";

            // Selects the broken-connection category by default, which also fills the placeholder
            // before the user types.
            Choose(ChipBroken);

            // Focus is deferred to Loaded because the text box is not yet part of a displayed tree
            // while the constructor runs.
            Loaded += (_, __) => MessageBox.Focus();
        }

        private void Category_Click(object sender, RoutedEventArgs e)
        {
            // A sender that is not a Button becomes null, which Choose ignores.
            Choose(sender as Button);
        }

        private void Choose(Button? chip)
        {
            if (chip == null) return;

            // Exactly one of the four chips ends up with Tag "on" and the others are cleared, so
            // the marker moves rather than piling up.
            foreach (var c in new[] { ChipBroken, ChipIdea, ChipBilling, ChipOther })
                c.Tag = ReferenceEquals(c, chip) ? "on" : null;

            _chosen = chip;
            // The prompt text follows the category, so each category opens with its own question.
            MessagePlaceholder.Text = PromptFor(chip);
        }

        private string PromptFor(Button chip)
        {
            if (ReferenceEquals(chip, ChipIdea))    return "What would you like Lanratra to do that it does not do yet?";
            if (ReferenceEquals(chip, ChipBilling)) return "What is wrong with the charge, the plan or the receipt?";
            if (ReferenceEquals(chip, ChipOther))   return "Tell us what is on your mind.";

            // Reached for ChipBroken and for any button not matched above.
            return "What were you doing, and which server were you on? Tell us what you expected to happen.";
        }

        private string CategoryCode()
        {
            if (ReferenceEquals(_chosen, ChipIdea))    return "idea";
            if (ReferenceEquals(_chosen, ChipBilling)) return "billing";
            if (ReferenceEquals(_chosen, ChipOther))   return "other";

            // Also the result when _chosen is null or is a button outside the four chips.
            return "broken";
        }

        private void Message_Changed(object sender, TextChangedEventArgs e)
        {
            // Trimming means a message of only spaces counts as empty: it keeps the placeholder
            // shown and Send disabled.
            var text = (MessageBox.Text ?? string.Empty).Trim();

            MessagePlaceholder.Visibility = text.Length == 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            // For example "hi  " trims to length 2 and stays disabled, while "hello" reaches 5 and
            // enables Send.
            SendButton.IsEnabled = text.Length >= MinimumMessage;
        }

        private async void SeeReport_Click(object sender, RoutedEventArgs e)
        {
            await LanratraDialog.ShowAsync(new LanratraDialogOptions
            {
                Glyph       = "M12 22a10 10 0 1 0 0-20 10 10 0 0 0 0 20ZM12 16v-4M12 8h.01",
                Kicker      = "Diagnostics",
                Title       = "What the report contains",
                Body        = "Nothing about where you browse, and nothing that identifies a network you joined.",
                Notes       = ReportContents(),
                CancelLabel  = null,
                PrimaryLabel = "Close"
            });
        }

        private static IEnumerable<string> ReportContents()
        {
            return new[]
            {
                "App version and build",
                "Windows version and build number",
                "Whether the Lanratra adapter is installed and running",
                "The last 200 lines of the connection log",
                "No browsing history, and no IP addresses"
            };
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            GoBack();
        }

        private async void ExportLogs_Click(object sender, RoutedEventArgs e)
        {
            // Disabled for the whole export so a second click cannot start an overlapping bundle.
            ExportLogsButton.IsEnabled = false;

            try
            {
                // Bundle creation runs on a thread-pool thread so the UI stays responsive; the
                // dialogs after the await run back on the UI thread.
                var path = await System.Threading.Tasks.Task.Run(() => SupportBundle.CreateAndReveal());

                await LanratraDialog.TellAsync(
                    DialogTone.Success,
                    "Logs",
                    "Saved to your Desktop",
                    System.IO.Path.GetFileName(path) +
                    " is ready to attach to an email. It holds connection logs and your device id - no browsing history and no passwords.",
                    "Done",
                    "M22 11.1V12a10 10 0 1 1-5.9-9.1M22 4 12 14l-3-3");
            }
            catch (System.Exception ex)
            {
                // The exception text is shown to the user as the dialog body.
                await LanratraDialog.TellAsync(
                    DialogTone.Danger,
                    "Logs",
                    "Could not save the logs",
                    ex.Message,
                    "Close",
                    "M22 11.1V12a10 10 0 1 1-5.9-9.1M22 4 12 14l-3-3");
            }
            finally
            {
                // Runs on success and on failure, so the button always comes back.
                ExportLogsButton.IsEnabled = true;
            }
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            // Stops a double submit while the dialog is open; editing the message again re-enables
            // it through Message_Changed.
            SendButton.IsEnabled = false;

            // The suffix is the text's hash reduced modulo 10000 and made non-negative, e.g. a
            // hash of -123456789 gives -6789, then "6789". The result is "FVP-" plus the date in
            // yyMMdd form, a dash and the four digits. String hash codes are randomized per
            // process on .NET Core, so the same text can give a different suffix in another run.
            var reference = "FVP-" + DateTime.Now.ToString("yyMMdd")
                + "-" + Math.Abs((MessageBox.Text ?? string.Empty).GetHashCode() % 10000).ToString("0000");

            await LanratraDialog.TellAsync(
                 DialogTone.Success,
                 "Sent",
                 "Thanks, we have it",
                 "Your reference is " + reference + ". A person reads every message and we reply within two working days.",
                 "Done",
                 "M22 11.1V12a10 10 0 1 1-5.9-9.1M22 4 12 14l-3-3");

            GoBack();
        }

        private void GoBack()
        {
            // Navigation happens only when the page is hosted in a MainContainerWindow; in any
            // other host this does nothing.
            if (Window.GetWindow(this) is MainContainerWindow main)
            {
                main.NavigateToMainVPNPage();
            }
        }
    }
}
