using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Lanratra.VPN.Controls
{
    // Renders text with extra horizontal space between the letters (CSS `letter-spacing`),
    // which WPF lacks. Use `{Binding Text, RelativeSource={RelativeSource Self}}` so a
    // TextBlock keeps its bindings/triggers seeing a real Text value.
    public static class Tracking
    {
        /// <summary>
        /// Spacing is in device-independent pixels; a value of zero or less renders plain text.
        /// </summary>
        public static readonly DependencyProperty SpacingProperty =
            DependencyProperty.RegisterAttached(
                "Spacing", typeof(double), typeof(Tracking),
                new PropertyMetadata(0.0, OnChanged));

        /// <summary>
        /// Either property changing rebuilds the inlines, so the order they are set in does not
        /// matter.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.RegisterAttached(
                "Text", typeof(string), typeof(Tracking),
                new PropertyMetadata(null, OnChanged));

        public static double GetSpacing(DependencyObject o) => (double)o.GetValue(SpacingProperty);
        public static void SetSpacing(DependencyObject o, double v) => o.SetValue(SpacingProperty, v);
        public static string GetText(DependencyObject o) => (string)o.GetValue(TextProperty);
        public static void SetText(DependencyObject o, string v) => o.SetValue(TextProperty, v);

        private static void OnChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (!(o is TextBlock tb)) return;
            string text = GetText(tb);
            double spacing = GetSpacing(tb);
            // Text becoming null or empty clears the earlier inlines; a Spacing change with no
            // Text leaves the block's own text alone.
            if (string.IsNullOrEmpty(text))
            {
                if (e.Property == TextProperty) tb.Inlines.Clear();
                return;
            }

            tb.Inlines.Clear();
            if (spacing <= 0)
            {
                tb.Inlines.Add(new Run(text));
                return;
            }

            // "ABC" with spacing 2 becomes A, gap, B, gap, C: 2n-1 inlines with no gap after the
            // last letter.
            for (int i = 0; i < text.Length; i++)
            {
                tb.Inlines.Add(new Run(text[i].ToString()));
                if (i < text.Length - 1)
                    tb.Inlines.Add(new InlineUIContainer(
                        new Border { Width = spacing, Height = 0 })
                    { BaselineAlignment = BaselineAlignment.Baseline });
            }
        }
    }
}
