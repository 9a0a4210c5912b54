/*
 * Attached properties that sidebar buttons carry as plain data: an icon geometry and a state-dot
 * flag. No change callbacks are registered, so setting them only stores values for whatever reads
 * them.
 */
using System.Windows;
using System.Windows.Media;

namespace Lanratra.VPN.Controls
{
    public static class Nav
    {
        // Glyph rendered by the restyled sidebar button.
        public static readonly DependencyProperty IconDataProperty =
            DependencyProperty.RegisterAttached(
                "IconData", typeof(Geometry), typeof(Nav),
                new PropertyMetadata(null));

        /// <summary>
        /// Returns null when IconData was never set, since that is the registered default.
        /// </summary>
        public static Geometry GetIconData(DependencyObject obj) =>
            (Geometry)obj.GetValue(IconDataProperty);

        public static void SetIconData(DependencyObject obj, Geometry value) =>
            obj.SetValue(IconDataProperty, value);

        // Renders the connection-state dot for a sidebar button.
        public static readonly DependencyProperty ShowStateDotProperty =
            DependencyProperty.RegisterAttached(
                "ShowStateDot", typeof(bool), typeof(Nav),
                new PropertyMetadata(false));

        /// <summary>
        /// False unless set, matching the registered default.
        /// </summary>
        public static bool GetShowStateDot(DependencyObject obj) =>
            (bool)obj.GetValue(ShowStateDotProperty);

        public static void SetShowStateDot(DependencyObject obj, bool value) =>
            obj.SetValue(ShowStateDotProperty, value);
    }
}
