/*
 * Shows an error window and, through a static entry point, a styled error dialog, writing the
 * details to the console. The constructor fills in and truncates the message, logs the exception,
 * picks an owner window to center on, and wires Loaded and Closed. Those two events show a shared
 * overlay from PopupOverlayHelper while the window is up, then hide it and bring the owner back
 * once it closes. ShowSafely takes a different path: it never builds this window but passes
 * LanratraDialog an options object, with Detail and CodeFor supplying the technical text and a
 * short code. Almost every step sits in a try/catch that falls back to console output, so a
 * failure while reporting an error does not raise a new one.
 */
using System;
using System.Windows;
using Lanratra.VPN.Helpers;

namespace Lanratra.VPN
{
    public partial class ErrorPopup : Window
    {
        public ErrorPopup(string errorMessage, Exception exception = null)
        {
            // InitializeComponent must run first because it creates ErrorMessageText from the
            // XAML, which SetErrorMessage writes to.
            InitializeComponent();
            SetErrorMessage(errorMessage);
            // When no exception is passed, one is built from the message; since it was never
            // thrown its StackTrace is null, so LogException writes only the timestamped message
            // line.
            LogException(exception ?? new Exception(errorMessage));
            SetupModalBehavior();

       
            this.Closed += ErrorPopup_Closed;

            // Safely show overlay after loaded using the helper locator
            this.Loaded += (s, e) =>
            {
                // The overlay waits for Loaded so it appears only once the popup is being shown;
                // any centering handler added in SetupModalBehavior was subscribed earlier and
                // runs before this one.
                PopupOverlayHelper.ShowOverlay();
            };
        }

        private void SetErrorMessage(string message)
        {
            try
            {
                // Null, empty and whitespace-only messages all get the generic text.
                if (string.IsNullOrWhiteSpace(message))
                {
                    message = "An unexpected error occurred. Please try again.";
                }

                // Limit message length for better UI presentation
                if (message.Length > 300)
                {
                    // Keeps the text at exactly 300 characters: a 350-character message becomes
                    // its first 297 characters plus "...", while one of 300 or fewer is shown
                    // unchanged.
                    message = message.Substring(0, 297) + "...";
                }

                ErrorMessageText.Text = message;
            }
            catch (Exception ex)
            {
                // If anything above throws, the generic text is shown instead of a blank box.
                ErrorMessageText.Text = "An unexpected error occurred. Please try again.";
                Console.WriteLine($"Error setting error message: {ex.Message}");
            }
        }

        private void SetupModalBehavior()
        {
            try
            {
                // Find the best owner window
                Window owner = null;
                
                // Try to use MainWindow first
                if (Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
                {
                    // A visible MainWindow is preferred; a hidden one is passed over for the
                    // search below.
                    owner = Application.Current.MainWindow;
                }
                else
                {
                    // Find any visible window
                    foreach (Window window in Application.Current.Windows)
                    {
                        // The popup itself is already listed in Application.Current.Windows, so it
                        // is skipped; the first other visible window in that collection becomes
                        // the owner.
                        if (window.IsVisible && window != this)
                        {
                            owner = window;
                            break;
                        }
                    }
                }

                if (owner != null)
                {
                    Owner = owner;
                    
                    // Set to center on owner
                    WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    Topmost = false; // Don't use Topmost when we have an owner
                    
                    // Also center manually after loaded for better positioning
                    this.Loaded += (s, e) => CenterOnOwner();
                }
                else
                {
                    // Fallback to center screen with Topmost
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    // With no owner, Topmost keeps the popup from opening behind other windows.
                    Topmost = true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error setting up modal behavior: {ex.Message}");
                // Any failure falls back to the same settings as the no-owner case.
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                Topmost = true;
            }
        }

        private void CenterOnOwner()
        {
            try
            {
                if (Owner != null)
                {
                    // ActualWidth and ActualHeight are laid out by the time Loaded fires, which is
                    // why this runs from that event. Example: an owner at Left 100 and 800 wide
                    // with a 400-wide popup gives 100 + (800 - 400) / 2 = 300.
                    var left = Owner.Left + (Owner.ActualWidth - this.ActualWidth) / 2;
                    var top = Owner.Top + (Owner.ActualHeight - this.ActualHeight) / 2;
                    
                    // Ensure it's still within screen bounds
                    Left = Math.Max(0, Math.Min(left, SystemParameters.PrimaryScreenWidth - this.ActualWidth));
                    // Min keeps the right and bottom edges on the primary screen, then Max keeps
                    // the top-left corner at or above 0, so a popup larger than the screen is
                    // pinned at 0.
                    Top = Math.Max(0, Math.Min(top, SystemParameters.PrimaryScreenHeight - this.ActualHeight));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error centering popup on owner: {ex.Message}");
            }
        }

        private void LogException(Exception exception)
        {
            try
            {
                // The timestamp uses local time.
                var logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] UNHANDLED EXCEPTION: {exception.Message}";
                
                if (exception.StackTrace != null)
                {
                    logMessage += $"\nStack Trace: {exception.StackTrace}";
                }
                
                if (exception.InnerException != null)
                {
                    logMessage += $"\nInner Exception: {exception.InnerException.Message}";
                }
                
                Console.WriteLine(logMessage);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to log exception: {ex.Message}");
            }
        }

        private void ErrorPopup_Closed(object sender, EventArgs e)
        {
            try
            {
                // The overlay is hidden first, whether or not an owner was found.
                PopupOverlayHelper.HideOverlay();
                
                // Restore MainWindow visibility
                if (Owner != null)
                {
                    // A minimized owner is set back to Normal before Activate and Focus so it
                    // actually comes forward.
                    if (Owner.WindowState == WindowState.Minimized)
                    {
                        Owner.WindowState = WindowState.Normal;
                    }
                    
                    Owner.Activate();
                    Owner.Focus();
                    Owner.Show();
                    Owner.Visibility = Visibility.Visible;
                }
                else
                {
                    // Fallback: restore any visible windows
                    foreach (Window window in Application.Current.Windows)
                    {
                        // Without an owner, the first loaded window other than this one is
                        // restored and activated, and the loop stops there.
                        if (window != this && window.IsLoaded)
                        {
                            if (window.WindowState == WindowState.Minimized)
                            {
                                window.WindowState = WindowState.Normal;
                            }
                            window.Activate();
                            window.Focus();
                            window.Show();
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error closing overlay: {ex.Message}");
            }
        }

        private void OkayButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // DialogResult can only be set on a window opened with ShowDialog; otherwise WPF
                // throws InvalidOperationException and the catch below hides the window instead of
                // closing it.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error closing error popup: {ex.Message}");
                // Force hide if close fails
                try
                {
                    Hide();
                }
                catch
                {
                    // Last resort - ignore
                }
            }
        }

        /// <summary>
        /// Static method to safely show error popup from anywhere in the application
        /// </summary>
        public static void ShowSafely(string errorMessage, Exception exception = null)
        {
            try
            {
                // Without a running Application nothing is shown and nothing is logged.
                if (Application.Current == null)
                {
                    return; // Can't show if no application
                }

                // Invoke runs the lambda on the UI thread and blocks the caller until it returns,
                // so this can be called from background threads; an exception thrown inside is
                // rethrown here and caught below.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The message becomes the dialog Title; TechnicalDetail and ErrorCode are both
                    // null when no exception is given.
                    LanratraDialog.ShowAsync(new LanratraDialogOptions
                    {
                        Tone = DialogTone.Danger,
                        Glyph = "M12 9v4M12 17h.01M10.3 3.9 1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0Z",
                        Kicker = "Something went wrong",
                        Title = errorMessage,
                        Body = "Nothing was lost. What you typed is still here.",
                        TechnicalDetail = Detail(exception),
                        ErrorCode = CodeFor(exception),
                        CancelLabel = null,
                        PrimaryLabel = "Close",
                    });
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to show error popup: {ex.Message}");
                // The original message is still written out so it is not lost when the dialog
                // fails.
                Console.WriteLine($"Original error: {errorMessage}");
            }
        }

        // The technical body of the dialog holds the exception type and messages.
        private static string Detail(Exception exception)
        {
            if (exception == null) return null;
            // For example, an InvalidOperationException with message "x" gives
            // "InvalidOperationException · x"; only one level of inner exception is added.
            string d = exception.GetType().Name + " · " + exception.Message;
            if (exception.InnerException != null) d += Environment.NewLine + exception.InnerException.Message;
            return d;
        }

        // NAV-002 / NET-001 / SEC-001 stand for conditions we recognise. APP-001 stands for
        // "we could not classify this".
        private static string CodeFor(Exception exception)
        {
            if (exception == null) return null;
            // A null message is treated as empty so the IndexOf checks cannot throw.
            string m = exception.Message ?? string.Empty;
            // The checks run top-down and the first match wins: "journal" matches any exception
            // type, so a SocketException whose message mentions a journal gets NAV-002, not
            // NET-001, while "navigate" only counts for an InvalidOperationException because &&
            // binds tighter than ||.
            if (m.IndexOf("journal", StringComparison.OrdinalIgnoreCase) >= 0
                || exception is InvalidOperationException && m.IndexOf("navigate", StringComparison.OrdinalIgnoreCase) >= 0) return "NAV-002";
            if (exception is System.Net.Sockets.SocketException || exception is System.Net.Http.HttpRequestException) return "NET-001";
            if (exception is UnauthorizedAccessException) return "SEC-001";
            // Because "is" also matches subclasses, derived socket, HTTP or access exceptions get
            // the same codes; anything else falls through to this.
            return "APP-001";
        }
    }
}
