/*
 * Bridges PasswordBox.Password, which cannot be bound, to an attached Password property that can
 * be. With Attach set to true, each edit in the box is copied into Password and HasPassword. A
 * change to Password from outside is written into the box unless it is the echo of the box's own
 * edit, which the private IsUpdating flag marks.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lanratra.VPN.Helpers
{
    public class PasswordHelper
    {
        /// <summary>
        /// Registered without BindsTwoWayByDefault, so a binding that must receive typed text needs
        /// Mode=TwoWay.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.RegisterAttached(
           "Password",
           typeof(string),
           typeof(PasswordHelper),
           new FrameworkPropertyMetadata(string.Empty, OnPasswordPropertyChanged));

        public static readonly DependencyProperty AttachProperty = DependencyProperty.RegisterAttached(
            "Attach", typeof(bool), typeof(PasswordHelper), new PropertyMetadata(false, Attach));

        /// <summary>
        /// Set only for the span of PasswordChanged, so the SetPassword there does not write the
        /// same text back into the box.
        /// </summary>
        private static readonly DependencyProperty IsUpdatingProperty =
           DependencyProperty.RegisterAttached("IsUpdating", typeof(bool), typeof(PasswordHelper));


        public static void SetAttach(DependencyObject dp, bool value)
        {
            dp.SetValue(AttachProperty, value);
        }

        public static bool GetAttach(DependencyObject dp)
        {
            return (bool)dp.GetValue(AttachProperty);
        }
        public static string GetPassword(DependencyObject dp)
        {
            return (string)dp.GetValue(PasswordProperty);
        }

        public static void SetPassword(DependencyObject dp, string value)
        {
            dp.SetValue(PasswordProperty, value);
        }

        public static readonly DependencyProperty HasPasswordProperty =
        DependencyProperty.RegisterAttached("HasPassword", typeof(bool), typeof(PasswordHelper),
        new PropertyMetadata(false));

        public static bool GetHasPassword(DependencyObject dp)
        {
            return (bool)dp.GetValue(HasPasswordProperty);
        }

        public static void SetHasPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(HasPasswordProperty, value);
        }



        private static bool GetIsUpdating(DependencyObject dp)
        {
            return (bool)dp.GetValue(IsUpdatingProperty);
        }

        private static void SetIsUpdating(DependencyObject dp, bool value)
        {
            dp.SetValue(IsUpdatingProperty, value);
        }

        private static void OnPasswordPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox passwordBox = sender as PasswordBox;
            // The handler is detached while the box is written, so that write does not raise
            // PasswordChanged back into this class; re-adding it afterwards means a Password
            // binding alone also wires the box up, with no duplicate handler.
            passwordBox.PasswordChanged -= PasswordChanged;

            if (!GetIsUpdating(passwordBox))
            {
                passwordBox.Password = (string)e.NewValue;
            }
            passwordBox.PasswordChanged += PasswordChanged;
        }

        private static void Attach(
            DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is PasswordBox passwordBox))
                return;

            // Unsubscribing on the old true value keeps toggling Attach from stacking handlers.
            if ((bool)e.OldValue)
            {
                passwordBox.PasswordChanged -= PasswordChanged;
            }

            if ((bool)e.NewValue)
            {
                passwordBox.PasswordChanged += PasswordChanged;
                // Seeds HasPassword from whatever the box already holds when attached.
                SetHasPassword(passwordBox, !string.IsNullOrEmpty(passwordBox.Password));
            }
        }

        /// <summary>
        /// Example: typing "ab" sets Password to "ab" and HasPassword to true; clearing the box
        /// sets "" and false.
        /// </summary>
        private static void PasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordBox passwordBox = sender as PasswordBox;
            SetIsUpdating(passwordBox, true);
            SetPassword(passwordBox, passwordBox.Password);
            SetHasPassword(passwordBox, !string.IsNullOrEmpty(passwordBox.Password));
            SetIsUpdating(passwordBox, false);
        }


    }
}
