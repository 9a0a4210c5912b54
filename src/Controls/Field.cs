/*
 * Attached properties for the Material form fields. Setting Placeholder on a PasswordBox hooks
 * Sync to its PasswordChanged and Loaded events, and Sync finds the template part named
 * "Placeholder" and shows it only while Password is empty. On any other element the Placeholder
 * value is just stored.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lanratra.VPN.Controls
{
    // Attached helpers for the Material form fields defined in Themes.xaml.
    //  - Placeholder: floating label text shared by ModernTextBox / FormPasswordBox.
    //  - Revealable: adds an eye/eye-off toggle to a PasswordBox.
    public static class Field
    {
        public static readonly DependencyProperty PlaceholderProperty =
            DependencyProperty.RegisterAttached(
                "Placeholder", typeof(string), typeof(Field),
                new PropertyMetadata(string.Empty, OnPlaceholderChanged));

        /// <summary>
        /// Registered without a change callback, so setting it runs no code in this class.
        /// </summary>
        public static readonly DependencyProperty RevealableProperty =
            DependencyProperty.RegisterAttached(
                "Revealable", typeof(bool), typeof(Field),
                new PropertyMetadata(false));

        public static string GetPlaceholder(DependencyObject o) => (string)o.GetValue(PlaceholderProperty);
        public static void SetPlaceholder(DependencyObject o, string value) => o.SetValue(PlaceholderProperty, value);

        public static bool GetRevealable(DependencyObject o) => (bool)o.GetValue(RevealableProperty);
        public static void SetRevealable(DependencyObject o, bool value) => o.SetValue(RevealableProperty, value);

        // Toggles the floating label on/off based on whether the box has a value.
        private static void OnPlaceholderChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (!(o is PasswordBox pb)) return;
            // Removing before adding keeps exactly one subscription, however often Placeholder
            // changes.
            pb.PasswordChanged -= Sync;
            pb.PasswordChanged += Sync;
            pb.Loaded -= OnLoaded;
            pb.Loaded += OnLoaded;
        }

        /// <summary>
        /// Runs Sync once on load, so a box that starts with a password hides its placeholder
        /// before any typing.
        /// </summary>
        private static void OnLoaded(object sender, RoutedEventArgs e) => Sync(sender, e);

        private static void Sync(object sender, RoutedEventArgs e)
        {
            if (!(sender is PasswordBox pb) || pb.Template == null) return;
            // If the template has no element named "Placeholder", nothing changes.
            if (!(pb.Template.FindName("Placeholder", pb) is UIElement ph)) return;
            ph.Visibility = string.IsNullOrEmpty(pb.Password)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }
}
