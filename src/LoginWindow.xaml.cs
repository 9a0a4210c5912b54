using System.Windows;

namespace Lanratra.VPN
{
    /// <summary>
    /// A window of its own for signing in: a frame that starts on the login page. The pages of
    /// the sign-in flow open the main window from here once signed in.
    /// </summary>
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
            LoginFrame.Navigate(new LoginPage());
        }
    }
}
