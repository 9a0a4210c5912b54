using System;
using System.Windows;
using System.Windows.Controls;

namespace Lanratra.VPN.Helpers
{
    // Backs overlays/popups with the window's own content instead of a named
    // element buried in XAML.
    public static class OverlayHost
    {
        /// <summary>
        /// Caps the walk through wrapper controls so a deep or odd content tree ends with null.
        /// </summary>
        private const int MaxDepth = 8;

        // First panel-like element directly under a window's content, so it can
        // hold an overlay as a sibling stretched across the whole window.
        public static Panel Resolve()
        {
            // Prefers the main window, then falls back to the first open window that yields a
            // panel.
            var panel = Resolve(Application.Current?.MainWindow);
            if (panel != null) return panel;

            if (Application.Current == null) return null;
            foreach (Window w in Application.Current.Windows)
            {
                panel = Resolve(w);
                if (panel != null) return panel;
            }
            return null;
        }

        public static Panel Resolve(Window window)
        {
            object content = window?.Content;
            for (int i = 0; i < MaxDepth && content != null; i++)
            {
                // Only single-child wrappers are unwrapped; any other content type stops the
                // search.
                if (content is Panel panel) return panel;
                if (content is Decorator decorator) { content = decorator.Child; continue; }
                if (content is ContentControl control) { content = control.Content; continue; }
                return null;
            }
            return null;
        }

        // Mark a child so it fills the whole root panel and sits above its
        // sibling content. Only Grid actually honours row/column spans (a
        // Canvas uses attached Left/Top instead), so those are set best-effort;
        // stretching covers every panel type.
        public static void StretchOver(Panel host, FrameworkElement child)
        {
            if (host == null || child == null) return;

            child.HorizontalAlignment = HorizontalAlignment.Stretch;
            child.VerticalAlignment = VerticalAlignment.Stretch;

            if (!(host is Grid grid)) return;

            Grid.SetRow(child, 0);
            Grid.SetColumn(child, 0);
            // Math.Max keeps the span at least 1 when the Grid declares no rows or columns.
            Grid.SetRowSpan(child, Math.Max(1, grid.RowDefinitions.Count));
            Grid.SetColumnSpan(child, Math.Max(1, grid.ColumnDefinitions.Count));
        }
    }
}
