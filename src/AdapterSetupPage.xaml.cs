using System;
using System.Windows;
using System.Windows.Controls;
using Lanratra.VPN.Properties;
using Lanratra.VPN.Services;

namespace Lanratra.VPN
{
    /// <summary>
    /// The first screen a new user sees while the network adapter is missing.
    ///
    /// Installing the adapter is offered here rather than hidden inside the first Connect press,
    /// because it is a real prompt and a user should understand why it is coming.
    /// </summary>
    public partial class AdapterSetupPage : Page
    {
        public AdapterSetupPage()
        {
            InitializeComponent();
        }

        /// <summary>True on the first launch only, and only while the adapter is still missing.</summary>
        public static bool ShouldShow()
        {
            // Any failure while reading the setting or probing the adapter counts as "don't show",
            // so a failing check cannot block startup.
            try
            {
                return !Settings.Default.AdapterSetupSeen && !AdapterService.IsInstalled();
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void MarkSeen()
        {
            // A failed save is swallowed. The flag then may not persist, and the page can appear
            // again on the next launch.
            try
            {
                Settings.Default.AdapterSetupSeen = true;
                Settings.Default.Save();
            }
            catch (Exception) { }
        }

        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled while installing, so a second install cannot start and
            // the page cannot be left mid-install.
            InstallButton.IsEnabled = false;
            LaterButton.IsEnabled = false;
            InstallLabel.Text = "Installing…";
            HelperText.Visibility = Visibility.Collapsed;

            bool ok = await AdapterService.EnsureInstalledAsync();

            // The buttons are restored before the result is checked, so a failed attempt can be
            // retried.
            InstallButton.IsEnabled = true;
            LaterButton.IsEnabled = true;
            InstallLabel.Text = "Install adapter";

            // The seen flag is not set on failure, so the page is offered again on the next launch
            // while the adapter is still missing.
            if (!ok)
            {
                // The user almost certainly clicked No on the Windows prompt, which is legitimate.
                // Explain rather than silently failing on the next Connect.
                HelperText.Text = "Lanratra can't connect without the adapter. Try again and choose Yes on the Windows prompt, or continue and it will ask on your first connect.";
                HelperText.Visibility = Visibility.Visible;
                return;
            }

            MarkSeen();
            ToastService.Show("Lanratra adapter installed.", alsoNotify: false);
            Continue();
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            // Choosing Later marks the page seen even though the adapter is still missing. The
            // install is then left to the first connect.
            MarkSeen();
            Continue();
        }

        /// <summary>Hands the user on to the shell.</summary>
        private void Continue()
        {
            if (Application.Current.MainWindow is MainContainerWindow main)
            {
                main.NavigateToMainVPNPage();
                return;
            }

            // NavigationService is null when the page is not hosted in a frame, and then nothing
            // happens.
            NavigationService?.Navigate(new MainVPNPage());
        }
    }
}
