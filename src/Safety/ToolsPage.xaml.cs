/*
 * Drives the Tools page. It shows a plan banner while SafetyNav reports no plan, labels the check
 * tile with the last saved score, and sends each tool button to its own page through SafetyNav.Go.
 * PlanChanged is subscribed on load and dropped on unload, so the banner follows plan updates only
 * while the page is shown. The diagnostics button builds the support bundle off the UI thread and
 * puts its row back however that ends.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Lanratra.VPN.Services;

namespace Lanratra.VPN.Safety
{
    /// <summary>
    /// The Tools section: the whole-connection check, the individual
    /// checkers behind it, and the speed test.
    /// </summary>
    public partial class ToolsPage : Page
    {
        public ToolsPage()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a single subscription when Loaded fires again on a
            // return visit.
            SafetyNav.PlanChanged -= OnPlanChanged;
            SafetyNav.PlanChanged += OnPlanChanged;
            ShowPlan();
            ShowLastCheck();

            // A refresh is only requested when no plan is known. It is not awaited, and its result
            // reaches the banner through PlanChanged and ShowPlan.
            if (!SafetyNav.HasPlan) SafetyNav.RefreshPlanAsync();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            SafetyNav.PlanChanged -= OnPlanChanged;
        }

        private void OnPlanChanged(object sender, EventArgs e) { ShowPlan(); }

        private void ShowPlan()
        {
            PlanBanner.Visibility = SafetyNav.HasPlan ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ShowLastCheck()
        {
            SafetyData data = SafetyStore.Data;
            // If any condition fails, the tile's Tag is left as it was. For example, a score of 82
            // from three days ago gives "Last score 82/100…", but the same score from eight days
            // ago sets nothing.
            object score;
            // A stale score would advertise a result the user no longer has, so
            // the tile says nothing about it once a week old.
            if (data.LastCheckUtc.HasValue &&
                data.LastFacts != null && data.LastFacts.TryGetValue("score", out score) && score != null &&
                (DateTime.UtcNow - data.LastCheckUtc.Value).TotalDays < 7)
            {
                PilotTile.Tag = "Last score " + Convert.ToInt32(score) + "/100. Run it again any time the connection feels off.";
            }
        }

        private void Plans_Click(object sender, RoutedEventArgs e)
        {
            SafetyNav.OpenPlans(this);
        }

        private void Pilot_Click(object sender, RoutedEventArgs e)
        {
            SafetyNav.Go(this, new PilotPage());
        }

        private void Ask_Click(object sender, RoutedEventArgs e)
        {
            SafetyNav.Go(this, new AskPilotPage());
        }

        private void Checkup_Click(object sender, RoutedEventArgs e)
        {
            SafetyNav.Go(this, new SecurityCheckupPage());
        }

        private void Link_Click(object sender, RoutedEventArgs e)
        {
            SafetyNav.Go(this, new LinkCheckPage());
        }

        private void Leak_Click(object sender, RoutedEventArgs e)
        {
            SafetyNav.Go(this, new LeakTestPage());
        }

        private void Speed_Click(object sender, RoutedEventArgs e)
        {
            SafetyNav.Go(this, new SpeedTestPage());
        }

        private async void Diagnostics_Click(object sender, RoutedEventArgs e)
        {
            // The disabled row stops a second click from starting another report while the first
            // is being written.
            DiagnosticsRow.IsEnabled = false;
            DiagnosticsTitle.Text = "Saving the report…";
            try
            {
                // The await resumes on the UI thread, so the toast and the finally block can touch
                // controls.
                await Task.Run(() => SupportBundle.CreateAndReveal());
                ToastService.Show("Diagnostics report saved. Attach it when you write to support@helpdesk.example.", false);
            }
            catch (Exception ex)
            {
                // Failures are logged and shown as a toast instead of escaping this async void
                // handler.
                VpnLog.Write("Diagnostics report failed: " + ex.Message, "Warning");
                ToastService.Show("Couldn't save the report. Try again.", false);
            }
            finally
            {
                DiagnosticsTitle.Text = "Save a diagnostics report";
                DiagnosticsRow.IsEnabled = true;
            }
        }
    }
}
