using System.Threading.Tasks;
using System.Windows;

namespace Lanratra.VPN
{
    /// <summary>"Subscription required", with the way to the plans.</summary>
    public static class SubscriptionPopup
    {
        /// <summary>
        /// Completes when the dialog is closed; choosing the plans opens the payment page in the
        /// main window's frame.
        /// </summary>
        public static async Task ShowAsync(string message)
        {
            var seePlans = await LanratraDialog.ConfirmAsync(new LanratraDialogOptions
            {
                Glyph = LanratraDialog.GlyphCard,
                Kicker = "Subscription",
                Title = "Subscription required",
                Body = message,
                PrimaryLabel = "See plans",
                CancelLabel = "Not now",
            });
            if (seePlans && Application.Current.MainWindow is MainContainerWindow main)
                main.MainFrame?.Navigate(new PaymentPage());
        }
    }
}
