/*
 * Shows a notice over the application's main window and lets callers await its dismissal.
 * ShowAsync closes any popup still open, then creates a new one with its own TaskCompletionSource.
 * It inserts that popup into the window's content and awaits the source. Close removes the control
 * and completes the source, which resumes the awaiting caller. The static _currentPopup field
 * keeps one popup shown at a time.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Lanratra.VPN
{
    
    public partial class EmailSentPopup : UserControl
    {
        private TaskCompletionSource<bool> _taskCompletionSource;
        private static EmailSentPopup _currentPopup;

        public EmailSentPopup()
        {
            InitializeComponent();
        }

        public static async Task ShowAsync()
        {
            try
            {
                
                // Closing the previous popup completes its task, so an earlier ShowAsync still
                // awaiting returns.
                if (_currentPopup != null)
                {
                    _currentPopup.Close();
                    _currentPopup = null;
                }
                
                
                var popup = new EmailSentPopup();
                popup._taskCompletionSource = new TaskCompletionSource<bool>();
                _currentPopup = popup;
                
                
                var mainWindow = Application.Current.MainWindow;

                if (mainWindow?.Content is Panel mainPanel)
                {
                    mainPanel.Children.Add(popup);
                    // A high ZIndex draws the popup above the panel's other children.
                    Panel.SetZIndex(popup, 1000);
                }
                else if (mainWindow?.Content is Grid mainGrid)
                {
                    mainGrid.Children.Add(popup);
                    Panel.SetZIndex(popup, 1000);
                }
                else
                {
                    var content = mainWindow?.Content as FrameworkElement;
                    var grid = new Grid();
                    // The existing content must be detached from the window before the new Grid
                    // can adopt it, since a WPF element may have only one logical parent.
                    mainWindow.Content = null; 
                    if (content != null)
                    {
                        grid.Children.Add(content);
                    }
                    grid.Children.Add(popup);
                    Panel.SetZIndex(popup, 1000);
                    mainWindow.Content = grid;
                }

                popup.HorizontalAlignment = HorizontalAlignment.Stretch;
                popup.VerticalAlignment = VerticalAlignment.Stretch;

                
                await popup._taskCompletionSource.Task;
            }
            catch (Exception )
            {
                
                if (_currentPopup != null)
                {
                    _currentPopup.Close();
                    _currentPopup = null;
                }
            }
        }

        private void Close()
        {
            try
            {
                
                if (Parent is Panel parent)
                {
                    parent.Children.Remove(this);
                }
                
                // Completing the task resumes the awaiting ShowAsync; a second Close on the same
                // popup throws from SetResult, and the empty catch absorbs it.
                _taskCompletionSource?.SetResult(true);
                
                if (_currentPopup == this)
                {
                    _currentPopup = null;
                }
            }
            catch (Exception )
            {
                
            }
        }


        private void OkayButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Overlay_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            
            Close();
        }

        private void PopupContent_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            
            // Marking the event handled stops it bubbling further, so ancestor MouseDown handlers
            // do not run for clicks on the content.
            e.Handled = true;        
        }
    }
}
