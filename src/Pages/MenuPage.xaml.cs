using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Lanratra.VPN.Pages
{
    /// <summary>
    /// The menu: the account's subscription summary and the way into the pages the sidebar
    /// does not hold. PaymentHandler refreshes it after a payment while it is shown.
    /// </summary>
    public partial class MenuPage : Page
    {
        public MenuPage()
        {
            InitializeComponent();
            EmailText.Text = AuthTokenManager.UserEmail ?? "";
            Loaded += async (s, e) => await SubscriptionUpgradePage.ShowPlanAsync(PlanText, PlanNote, false);
        }

        public Task RefreshSubscriptionDataAsync()
        {
            EmailText.Text = AuthTokenManager.UserEmail ?? "";
            return SubscriptionUpgradePage.ShowPlanAsync(PlanText, PlanNote, true);
        }

        private void Plans_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new PaymentPage());
        private void Protocol_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new ProtocolPage());
        private void Tv_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new TvLinkPage());
        private void Help_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new HelpCenterPage());
        private void Legal_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new LegalPage());
    }
}
