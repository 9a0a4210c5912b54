/*
 * Shows a short message as a card in an attached ItemsControl and, when asked and allowed by
 * settings, raises WindowsNotificationRequested for another notifier. Show moves the call onto the
 * UI dispatcher, then ShowInApp builds the card, animates it in, and gives it its own
 * DispatcherTimer that later fades it out and removes it from the host. Attach must run before
 * cards can appear; Brush and Font fall back to fixed values when resource keys are absent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// Brief notification cards added to a host list: they fade and slide in, stay for a moment,
    /// then fade out and are removed. Optionally also raises a request for a Windows notification.
    /// </summary>
    public static class ToastService
    {
        /// <summary>
        /// One host for all calls; a later Attach replaces it, but each card is removed from the
        /// host captured when it was shown.
        /// </summary>
        private static ItemsControl _host;

        /// <summary>The app's own (richer) notifier subscribes to this.</summary>
        public static event EventHandler<string> WindowsNotificationRequested;

        /// <summary>Called once by the shell; without a host, Show is a no-op.</summary>
        public static void Attach(ItemsControl host) => _host = host;

        public static void Show(string message, bool alsoNotify = false)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            var app = Application.Current;
            if (app == null) return;

            // From another thread the whole call is reposted and this one returns before any card
            // exists.
            if (!app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.BeginInvoke(new Action(() => Show(message, alsoNotify)));
                return;
            }

            // With no host attached this does nothing, but the notification below can still be
            // raised.
            ShowInApp(message);

            // Needs both the caller's flag and the user's AllowNotifications setting.
            if (alsoNotify && Properties.Settings.Default.AllowNotifications)
                WindowsNotificationRequested?.Invoke(null, message);
        }

        private static void ShowInApp(string message)
        {
            var host = _host;
            if (host == null) return;

            var card = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding  = new Thickness(16, 11, 16, 11),
                Margin   = new Thickness(0, 6, 0, 0),
                Background  = Brush("ChromeBrush", Color.FromRgb(26, 26, 31)),
                BorderBrush = Brush("CardBorderBrush", Color.FromArgb(18, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Opacity  = 0,
                Child = new TextBlock
                {
                    Text = message,
                    FontFamily = Font("PoppinsMedium"),
                    FontSize = 13,
                    Foreground = Brush("InkBrush", Colors.White),
                },
                RenderTransform = new TranslateTransform(0, 8),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black, BlurRadius = 24,
                    ShadowDepth = 6, Direction = 270, Opacity = 0.45,
                },
            };

            // Cards are appended, so several toasts stack in arrival order, each with its own
            // timer.
            host.Items.Add(card);

            // ease-out 160ms fade + slide
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            card.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
            ((TranslateTransform)card.RenderTransform).BeginAnimation(
                TranslateTransform.YProperty,
                new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease });

            // hold 2.6s, then fade out and remove
            var life = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.6) };
            // The timer starts together with the 160 ms fade-in, so a card stays fully shown about
            // 2.44 s and is gone about 2.8 s after it appears.
            life.Tick += (s, e) =>
            {
                // Stopping first makes the tick run once per card.
                life.Stop();
                var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200));
                // Removal waits for the fade to finish so the card does not vanish abruptly.
                fade.Completed += (s2, e2) => host.Items.Remove(card);
                card.BeginAnimation(UIElement.OpacityProperty, fade);
            };
            life.Start();
        }

        /// <summary>
        /// Application-level resources are searched; a missing key yields a new solid brush of the
        /// fallback colour on each call.
        /// </summary>
        private static Brush Brush(string key, Color fallback)
            => Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);

        private static FontFamily Font(string key)
            => Application.Current?.TryFindResource(key) as FontFamily ?? new FontFamily("Segoe UI");
    }
}
