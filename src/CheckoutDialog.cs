/*
 * Shows a modal checkout over an overlay host panel and hands the customer's choice back as an
 * awaitable task. ShowAsync moves to the UI dispatcher if needed, builds the control, fills in its
 * text and totals, adds it to the host and returns the task of a TaskCompletionSource. Ticking or
 * unticking the add-on reruns Recalculate, which rebuilds the summary rows and the total. Escape,
 * a scrim click, the close and change links and the pay button all go through Close. Close fades
 * the control out, removes it from the host and only then completes the task.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Lanratra.VPN.Helpers;
using Lanratra.VPN.Services;

namespace Lanratra.VPN
{
    /// <summary>
    /// What checkout concluded, so the caller can branch without re-reading the UI.
    /// </summary>
    public class CheckoutResult
    {
        /// <summary>True when the customer chose to pay.</summary>
        public bool Confirmed { get; set; }

        /// <summary>True when they followed the "Change plan" link back to the catalogue.</summary>
        public bool ChangePlan { get; set; }

        /// <summary>Whether the dedicated-IP add-on was ticked.</summary>
        public bool DedicatedIp { get; set; }
    }

    /// <summary>
    /// The in-app checkout - one screen that states the plan, the total and the VAT it includes.
    /// Opens over its own host, scrim and all, and resolves when the customer pays or steps away.
    /// </summary>
    public partial class CheckoutDialog : UserControl
    {
        /// <summary>The dedicated-IP add-on price.</summary>
        public const decimal DedicatedIpPrice = 4.99m;

        /// <summary>VAT rate included in the prices shown.</summary>
        public const decimal VatRate = 0.20m;

        /// <summary>
        /// Completed after the closing fade finishes. ShowAsync hands its task to the caller, so
        /// the caller resumes only once the overlay has left the host.
        /// </summary>
        private TaskCompletionSource<CheckoutResult> _completion;
        private Panel _host;
        /// <summary>
        /// Set by the first Close, so a second trigger (Escape pressed during the fade, say)
        /// neither starts another fade nor tries to set the result again.
        /// </summary>
        private bool _closing;

        private Plan _plan;
        /// <summary>
        /// Shown verbatim in the body text. Null or empty picks the first-time wording instead of
        /// the "plan ended" wording.
        /// </summary>
        private string _endedOn;

        /// <summary>Creates checkout, ready to open over a host panel.</summary>
        public CheckoutDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens the checkout for a plan and waits for the customer to pay or step away.
        /// </summary>
        public static Task<CheckoutResult> ShowAsync(Plan plan, string endedOn = null, bool dedicatedIp = false)
        {
            // Off the UI thread, the whole call is marshalled onto the dispatcher and its task is
            // returned, because the control can only be built and added to the host there.
            if (!Application.Current.Dispatcher.CheckAccess())
                return Application.Current.Dispatcher.Invoke(() => ShowAsync(plan, endedOn, dedicatedIp));

            Panel host = OverlayHost.Resolve();
            // With no host to show the overlay on, the call resolves at once as not confirmed
            // rather than leaving the caller waiting.
            if (host == null) return Task.FromResult(new CheckoutResult { Confirmed = false });

            var dialog = new CheckoutDialog
            {
                _plan = plan,
                _endedOn = endedOn,
                _host = host,
                _completion = new TaskCompletionSource<CheckoutResult>(),
            };
            // The checkbox is set before Apply, so the first Recalculate already includes a
            // preselected add-on.
            dialog.DedicatedIpCheck.IsChecked = dedicatedIp;
            dialog.Apply();

            host.Children.Add(dialog);
            OverlayHost.StretchOver(host, dialog);
            // A z-index of 2100 draws the dialog and its scrim over any host children with lower
            // values.
            Panel.SetZIndex(dialog, 2100);
            // Focus and the fade-in wait for Loaded, because the control must be in the visual
            // tree before it can take keyboard focus.
            dialog.Loaded += dialog.OnLoaded;
            return dialog._completion.Task;
        }

        // ------------------------------------------------------------------ data

        private void Apply()
        {
            // A null plan yields "Start your plan" here and "Plan plan" below, with a price of
            // zero.
            TitleText.Text = "Start " + (_plan == null ? "your plan" : _plan.Name);
            BodyText.Text = string.IsNullOrEmpty(_endedOn)
                ? "Paying now activates the plan and connects every device."
                : "Your plan ended " + _endedOn + ". Paying now reconnects every device.";

            PlanNameText.Text = (_plan == null ? "Plan" : _plan.Name) + " plan";
            PlanNoteText.Text = PerMonthLabel();
            PlanPriceText.Text = Money(PlanPrice());
            AddonPriceText.Text = Money(DedicatedIpPrice);

            Recalculate();
        }

        private decimal PlanPrice()
        {
            return _plan == null ? 0m : _plan.Price;
        }

        /// <summary>
        /// For a plan spanning several months, the label shows the total divided by Duration: a
        /// Price of 59.88 over 12 gives "€4.99 a month". A Duration of 1 or less shows "Billed
        /// monthly", which also avoids dividing by zero.
        /// </summary>
        private string PerMonthLabel()
        {
            if (_plan == null || _plan.Duration <= 1) return "Billed monthly";
            return Money(_plan.Price / _plan.Duration) + " a month";
        }

        private void Recalculate()
        {
            bool dedicated = DedicatedIpCheck.IsChecked == true;
            // The subtotal is the tax-inclusive amount the customer pays. For example, 59.88 +
            // 4.99 = 64.87, and 64.87 - 64.87 / 1.20 = 10.8117, which rounds to a VAT of 10.81.
            decimal subtotal = PlanPrice() + (dedicated ? DedicatedIpPrice : 0m);

            // VAT is carved out of the total rather than added on the end.
            decimal vat = Math.Round(subtotal - subtotal / (1 + VatRate), 2);

            // The rows are rebuilt from scratch on each toggle, so the add-on row appears or
            // disappears without leaving duplicates.
            SummaryLines.Children.Clear();
            SummaryLines.Children.Add(SummaryLine((_plan == null ? "Plan" : _plan.Name) + " plan",
                Money(PlanPrice()), false));
            if (dedicated)
                SummaryLines.Children.Add(SummaryLine("Dedicated IP", Money(DedicatedIpPrice), false));
            // (int)(0.20 * 100) renders as "20%". The row is muted because the VAT already sits
            // inside the total and is not added to it.
            SummaryLines.Children.Add(SummaryLine("VAT included (" + (int)(VatRate * 100) + "%)", Money(vat), true));

            TotalText.Text = Money(subtotal);
            PayButton.Content = "Continue to payment · " + Money(subtotal);
        }

        private FrameworkElement SummaryLine(string label, string amount, bool muted)
        {
            // The left-aligned label and right-aligned amount share one cell, so each row spans
            // the full width with its figure at the right edge.
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 9) };
            grid.Children.Add(new TextBlock
            {
                Text = label,
                HorizontalAlignment = HorizontalAlignment.Left,
                FontFamily = (FontFamily)FindResource("PoppinsRegular"),
                FontSize = 13.5,
                Foreground = muted ? (Brush)FindResource("MutedBrush") : (Brush)FindResource("QuietInkBrush"),
            });
            grid.Children.Add(new TextBlock
            {
                Text = amount,
                HorizontalAlignment = HorizontalAlignment.Right,
                FontFamily = (FontFamily)FindResource("PoppinsSemiBold"),
                FontSize = 13.5,
                Foreground = muted ? (Brush)FindResource("MutedBrush") : (Brush)FindResource("InkBrush"),
            });
            return grid;
        }

        private static string Money(decimal amount)
        {
            // Always two decimal places after a euro sign. ToString gets no culture, so the
            // decimal separator follows the current culture.
            return "€" + amount.ToString("0.00");
        }

        // ------------------------------------------------------------------ behaviour

        private void Addon_Changed(object sender, RoutedEventArgs e)
        {
            Recalculate();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Focus();
            Keyboard.Focus(this);
            // The 120 ms fade-in matches the fade-out in Close.
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120)));
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Marked handled so Escape does not also reach ancestor handlers.
                e.Handled = true;
                Close(new CheckoutResult { Confirmed = false });
                return;
            }
            base.OnKeyDown(e);
        }

        private void Scrim_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close(new CheckoutResult { Confirmed = false });
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close(new CheckoutResult { Confirmed = false });
        }

        private void Change_Click(object sender, RoutedEventArgs e)
        {
            // Not a purchase: Confirmed stays false and the caller checks ChangePlan to return to
            // the catalogue.
            Close(new CheckoutResult { Confirmed = false, ChangePlan = true });
        }

        private void Pay_Click(object sender, RoutedEventArgs e)
        {
            // DedicatedIp is read only on payment. Every other exit leaves it false.
            Close(new CheckoutResult { Confirmed = true, DedicatedIp = DedicatedIpCheck.IsChecked == true });
        }

        private void Close(CheckoutResult result)
        {
            if (_closing) return;
            _closing = true;

            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120));
            fade.Completed += (s, e) =>
            {
                // Removal and the result both wait for the fade, so the caller's continuation runs
                // with the overlay already gone.
                if (_host != null) _host.Children.Remove(this);
                if (_completion != null) _completion.TrySetResult(result);
            };
            BeginAnimation(OpacityProperty, fade);
        }
    }
}
