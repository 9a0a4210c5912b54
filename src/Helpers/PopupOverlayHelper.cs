/*
 * Shares one overlay element across all popups, using a reference count. ShowOverlay increments
 * the count and shows the element; HideOverlay decrements it and collapses the element only when
 * the count reaches zero. The element comes from Initialize or is looked up once, lazily, as
 * "PopupOverlay" on a MainContainerWindow main window.
 */
using System;
using System.Windows;

namespace Lanratra.VPN.Helpers
{

    public static class PopupOverlayHelper
    {
        private static UIElement _overlayElement;
        /// <summary>
        /// Number of popups shown and not yet hidden; shared static state for the whole app.
        /// </summary>
        private static int _popupCount = 0;
        
      
        public static void Initialize(UIElement overlayElement)
        {
            _overlayElement = overlayElement;
        
        }
        

        public static void ShowOverlay()
        {
            _popupCount++;
            
            if (_overlayElement != null)
            {
                _overlayElement.Visibility = Visibility.Visible;
             
            }
            else
            {
                // Try to get element from MainWindow
                TryInitializeFromMainWindow();
                if (_overlayElement != null)
                {
                    _overlayElement.Visibility = Visibility.Visible;
                
                }
            }
        }

        public static void HideOverlay()
        {
            // Example: two shows then one hide leaves the count at 1 and the overlay visible; the
            // second hide reaches 0 and collapses it.
            _popupCount--;
            
            if (_popupCount <= 0)
            {
                // Clamping at zero means extra hides do not require extra shows before the overlay
                // can appear again.
                _popupCount = 0;
                
                if (_overlayElement != null)
                {
                    _overlayElement.Visibility = Visibility.Collapsed;
             
                }
                else
                {
                    // Try to get element from MainWindow
                    TryInitializeFromMainWindow();
                    if (_overlayElement != null)
                    {
                        _overlayElement.Visibility = Visibility.Collapsed;
         
                    }
                }
            }
        }

        /// <summary>
        /// Resets the count regardless of open popups; it does no lazy lookup, so with no element
        /// set only the count changes.
        /// </summary>
        public static void ForceHideOverlay()
        {
            _popupCount = 0;
            
            if (_overlayElement != null)
            {
                _overlayElement.Visibility = Visibility.Collapsed;
            }
        }

        public static bool HasActivePopups()
        {
            return _popupCount > 0;
        }

        private static void TryInitializeFromMainWindow()
        {
            // Any exception is swallowed, leaving the element null, so show and hide then change
            // only the count.
            try
            {
                if (_overlayElement != null) return;

                if (Application.Current?.MainWindow is MainContainerWindow mainWindow)
                {
                    var overlayElement = mainWindow.FindName("PopupOverlay") as UIElement;
                    if (overlayElement != null)
                    {
                        Initialize(overlayElement);
                    }
                  
                }
              
            }
            catch (Exception)
            {
              
            }
        }
    }
}
