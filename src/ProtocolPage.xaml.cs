/*
 * Lets the user choose how the VPN picks its protocol: automatic, WireGuard, OpenVPN over UDP or
 * OpenVPN over TCP 443. On Loaded the page reads the saved choice from user settings, then a text
 * file under the roaming AppData folder, then Application.Current.Properties. It highlights the
 * matching button and keeps that value as the baseline for the Save button. Card and button clicks
 * change only _selectedChoice and the visuals. Save writes the choice back to all three stores,
 * the last two as a display name that the mapping table reads back, and navigates back. The static
 * GetCurrentProtocolChoice lets other code read the choice without an instance.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lanratra.VPN.Networking;
using Lanratra.VPN.Properties;

namespace Lanratra.VPN
{
    public partial class ProtocolPage : Page
    {
        /// <summary>
        /// The choice currently highlighted on the page; changed by clicks, persisted only by
        /// SaveButton_Click.
        /// </summary>
        private UserProtocolChoice _selectedChoice = UserProtocolChoice.Auto;
        /// <summary>
        /// The choice as loaded or last saved; Save is visible only while it differs from
        /// _selectedChoice.
        /// </summary>
        private UserProtocolChoice _originalChoice = UserProtocolChoice.Auto;
        /// <summary>
        /// Built once in the constructor from a new ProtocolProber; stays unassigned if
        /// InitializeComponent throws first.
        /// </summary>
        private readonly ProtocolSelector _protocolSelector;
        /// <summary>
        /// Cancelled by Back, Save and Unloaded, and replaced on each automatic-mode refresh.
        /// </summary>
        private CancellationTokenSource? _testingCts;
        /// <summary>
        /// Re-entry guard for TestAutoProtocolAsync, set and cleared within the same call.
        /// </summary>
        private bool _isTestingProtocols = false;
        
        public ProtocolPage()
        {
            try
            {
                // If this throws, the catch below only logs it: Loaded is never subscribed, so the
                // page shows without loading any saved choice.
                InitializeComponent();
                
                // Create ProtocolSelector instance
                _protocolSelector = new ProtocolSelector(new ProtocolProber());
                
                // Initialize on Loaded instead of constructor to ensure controls are available
                this.Loaded += ProtocolPage_Loaded;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error initializing ProtocolPage: {ex.Message}");
            }
        }

        private void ProtocolPage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // This is called after the page is fully loaded and controls are available
                Console.WriteLine("ProtocolPage_Loaded event fired");
                
                // Load currently selected protocol
                LoadCurrentProtocol();
                
                // Set initial visibility of save button
                UpdateSaveButtonVisibility();
                
                // Only test protocols if we're actually in Auto mode
                if (_selectedChoice == UserProtocolChoice.Auto)
                {
#pragma warning disable CS1998
                    // The discarded task has no await inside it, so it finishes before this line
                    // returns, and it catches its own errors.
                    _ = TestAutoProtocolAsync(); // Fire and forget - explicit discard
#pragma warning restore CS1998
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in ProtocolPage_Loaded: {ex.Message}");
            }
        }
        
        private void ProtocolCard_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Cards carry the choice in Tag, so a card with no Tag or a non-Border sender is
                // ignored.
                if (sender is Border border && border.Tag != null)
                {
                    // The Tag text must be an enum member name with matching case, such as
                    // "WireGuard"; a numeric string also parses, and anything else leaves the
                    // selection unchanged.
                    if (Enum.TryParse<UserProtocolChoice>(border.Tag.ToString(), out var protocolChoice))
                    {
                        _selectedChoice = protocolChoice;
                        Console.WriteLine($"Selected protocol via card click: {_selectedChoice}");
                        
                        // Update UI
                        UpdateProtocolButtons();
                        
                        // Show/hide save button based on selection change
                        UpdateSaveButtonVisibility();
                        
                        // If Auto is selected, test protocols
                        if (protocolChoice == UserProtocolChoice.Auto)
                        {
#pragma warning disable CS1998
                            _ = TestAutoProtocolAsync(); // Fire and forget - explicit discard
#pragma warning restore CS1998
                        }
                        else
                        {
                            // Hide testing UI for non-auto protocols
                            AutoResultText.Visibility = Visibility.Collapsed;
                            // The automatic-mode note is hidden so it only shows while Auto is the
                            // selection.
                            TestingStatusPanel.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error selecting protocol via card: {ex.Message}");
            }
        }
        
        private void LoadCurrentProtocol()
        {
            try
            {
                // Try to get protocol from user settings first
                var currentChoice = UserProtocolChoice.Auto; // Default fallback
                
                try
                {
                    // First source checked; a read failure is logged and the lookup carries on
                    // with Auto.
                    var savedChoice = Settings.Default.SelectedProtocol;
                    if (!string.IsNullOrEmpty(savedChoice))
                    {
                        // Any name the table does not know maps to Auto, which lets the file
                        // lookup below run.
                        currentChoice = MapLegacyProtocolName(savedChoice);
                        Console.WriteLine($"Loaded protocol from Settings: {savedChoice} -> {currentChoice}");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error loading from Settings: {ex.Message}");
                }
                
                // If user didn't choose, try to load from file
                if (currentChoice == UserProtocolChoice.Auto)
                {
                    // Consulted only while the result is still Auto, so a stored "Automatic" in
                    // settings can still be overridden here; for example settings "Automatic" and
                    // file "WireGuard" give WireGuard.
                    try
                    {
                        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                        string selectionFile = Path.Combine(appData, "LanratraVPN", "selected_protocol.txt");
                        
                        if (File.Exists(selectionFile))
                        {
                            // Trimmed so a trailing newline in the file does not break the name
                            // match.
                            string savedName = File.ReadAllText(selectionFile).Trim();
                            if (!string.IsNullOrEmpty(savedName))
                            {
                                currentChoice = MapLegacyProtocolName(savedName);
                                Console.WriteLine($"Loaded protocol from file: {savedName} -> {currentChoice}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error loading from file: {ex.Message}");
                    }
                }
                
                // Fall back to App.Properties if still not found
                if (currentChoice == UserProtocolChoice.Auto && Application.Current.Properties.Contains("SelectedProtocol"))
                {
                    // This key holds the display name written by SaveSelectedProtocol, unlike
                    // "SelectedProtocolChoice", which holds the enum value.
                    var savedName = Application.Current.Properties["SelectedProtocol"] as string;
                    if (!string.IsNullOrEmpty(savedName))
                    {
                        currentChoice = MapLegacyProtocolName(savedName);
                        Console.WriteLine($"Loaded protocol from App.Properties: {savedName} -> {currentChoice}");
                    }
                }
                
                // Both fields get the loaded value, so Save starts hidden until the user picks
                // something different.
                _selectedChoice = currentChoice;
                _originalChoice = _selectedChoice; // Track original selection for save button visibility
                Console.WriteLine($"Final selected choice: {_selectedChoice}");
                
                // Store in application properties for consistency
                Application.Current.Properties["SelectedProtocolChoice"] = _selectedChoice;
                
                UpdateProtocolButtons();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading current protocol: {ex.Message}");
                _selectedChoice = UserProtocolChoice.Auto; // Default to Auto
                _originalChoice = UserProtocolChoice.Auto;
            }
        }
        
        private UserProtocolChoice MapLegacyProtocolName(string legacyName)
        {
            // Matching is case-insensitive through ToLowerInvariant. Every name
            // GetLegacyProtocolName writes comes back here as its own choice, e.g. "OpenVPN
            // TCP/443" becomes OpenVpnTcp443. A null name matches nothing and gives Auto. The
            // static copy below must keep the same table, or the page and GetCurrentProtocolChoice
            // would read a stored name differently.
            return legacyName?.ToLowerInvariant() switch
            {
                "automatic" => UserProtocolChoice.Auto,
                "wireguard" => UserProtocolChoice.WireGuard,
                "openvpn" => UserProtocolChoice.OpenVpnUdp,
                "openvpn udp" => UserProtocolChoice.OpenVpnUdp,
                "openvpn tcp" => UserProtocolChoice.OpenVpnTcp443,
                "openvpn tcp/443" => UserProtocolChoice.OpenVpnTcp443,
                "ikev2" => UserProtocolChoice.OpenVpnUdp, // Most similar to UDP
                "ipsec" => UserProtocolChoice.OpenVpnTcp443, // Most similar to TCP
                _ => UserProtocolChoice.Auto // Default to Auto
            };
        }
        
        private void UpdateProtocolButtons()
        {
            try
            {
                // The four button names passed below must match the x:Name values in the page
                // markup, because the lookup is done by string.
                Console.WriteLine($"UpdateProtocolButtons called - Selected choice: {_selectedChoice}");
                
                // Update all protocol buttons with styles
                UpdateButtonStyle("AutomaticButton", UserProtocolChoice.Auto);
                UpdateButtonStyle("WireGuardButton", UserProtocolChoice.WireGuard);
                UpdateButtonStyle("OpenVpnUdpButton", UserProtocolChoice.OpenVpnUdp);
                UpdateButtonStyle("OpenVpnTcp443Button", UserProtocolChoice.OpenVpnTcp443);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error updating protocol buttons: {ex.Message}");
            }
        }
        
        private void UpdateButtonStyle(string buttonName, UserProtocolChoice choice)
        {
            try
            {
                // A renamed or missing button is only logged and keeps its old style.
                var button = this.FindName(buttonName) as Button;
                if (button != null)
                {
                    if (choice == _selectedChoice)
                    {
                        // FindResource throws if the key is missing; the catch below logs that and
                        // leaves the button as it was.
                        button.Style = this.FindResource("AppSelectedButtonStyle") as Style;
                        Console.WriteLine($"Set {buttonName} to selected style");
                    }
                    else
                    {
                        button.Style = this.FindResource("EmptyCircleButtonStyle") as Style;
                        Console.WriteLine($"Set {buttonName} to empty style");
                    }
                }
                else
                {
                    Console.WriteLine($"Button {buttonName} not found");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error updating button {buttonName}: {ex.Message}");
            }
        }
        
        private void ProtocolOption_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && button.Tag != null)
                {
                    // Same Tag rules as the card handler: the Tag must parse as a
                    // UserProtocolChoice name, or the click changes nothing.
                    if (Enum.TryParse<UserProtocolChoice>(button.Tag.ToString(), out var protocolChoice))
                    {
                        _selectedChoice = protocolChoice;
                        Console.WriteLine($"Selected protocol: {_selectedChoice}");
                        
                        // Update UI
                        UpdateProtocolButtons();
                        
                        // Show/hide save button based on selection change
                        UpdateSaveButtonVisibility();
                        
                        // If Auto is selected, test protocols
                        if (protocolChoice == UserProtocolChoice.Auto)
                        {
#pragma warning disable CS1998
                            _ = TestAutoProtocolAsync(); // Fire and forget - explicit discard
#pragma warning restore CS1998
                        }
                        else
                        {
                            // Hide testing UI for non-auto protocols
                            AutoResultText.Visibility = Visibility.Collapsed;
                            TestingStatusPanel.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error selecting protocol: {ex.Message}");
            }
        }
        
        private async Task TestAutoProtocolAsync()
        {
            // A second call while one is running returns at once.
            if (_isTestingProtocols) return;
            
            try
            {
                _isTestingProtocols = true;
                
                // Cancel any previous testing
                _testingCts?.Cancel();
                // Each refresh replaces the token source after cancelling the previous one.
                _testingCts = new CancellationTokenSource();
                
                Console.WriteLine("Automatic protocol selection will be handled by VPN SDK during connection");
                
                // Hide testing status and show that automatic selection is available
                TestingStatusPanel.Visibility = Visibility.Collapsed;
                // Nothing is probed here; the note only tells the user that the protocol is picked
                // while connecting.
                AutoResultText.Text = "Will choose best protocol during connection";
                AutoResultText.ToolTip = "The VPN SDK will automatically select the best available protocol when connecting to servers";
                AutoResultText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0, 150, 200)); // Blue
                AutoResultText.Visibility = Visibility.Visible;
                
                Console.WriteLine("Auto selection info displayed - protocol selection will happen during VPN connection");
            }
            catch (Exception ex)
            {
                // The fallback shows shorter text with the same colour and visibility, so the user
                // still sees a note.
                Console.WriteLine($"Error setting up auto selection info: {ex.Message}");
                
                // Show a generic message instead of failing
                TestingStatusPanel.Visibility = Visibility.Collapsed;
                AutoResultText.Text = "Automatic selection available";
                AutoResultText.ToolTip = "Protocol will be selected automatically during connection";
                AutoResultText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0, 150, 200)); // Blue
                AutoResultText.Visibility = Visibility.Visible;
            }
            finally
            {
                // Cleared in finally so a failure cannot leave later calls blocked by the guard.
                _isTestingProtocols = false;
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Cancel any testing
                _testingCts?.Cancel();
                
                // Navigate back to main page
                if (NavigationService.CanGoBack)
                {
                    // Leaves without saving, so the highlighted choice is not written to any
                    // store.
                    NavigationService.GoBack();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error navigating back: {ex.Message}");
            }
        }
        
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Cancel any testing
                _testingCts?.Cancel();
                
                // Save the selected protocol
                SaveSelectedProtocol();
                
                // Update the original selection to match the new selection
                _originalChoice = _selectedChoice;
                
                // Update save button visibility
                UpdateSaveButtonVisibility();
                
                // Navigate back to main page
                if (NavigationService.CanGoBack)
                {
                    // Back navigation happens only when the navigation journal has a previous
                    // page.
                    NavigationService.GoBack();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving protocol: {ex.Message}");
            }
        }
        
        private void SaveSelectedProtocol()
        {
            try
            {
                Console.WriteLine($"Saving protocol selection: {_selectedChoice}");
                
                // Convert the choice enum back to a protocol name for VpnConnectionService compatibility
                var protocolName = GetLegacyProtocolName(_selectedChoice);
                
                // Save to user settings (primary storage)
                try
                {
                    // Each store is written inside its own try, so a failing settings save does
                    // not stop the properties and file writes.
                    Settings.Default.SelectedProtocol = protocolName;
                    Settings.Default.Save();
                    Console.WriteLine($"Protocol saved to Settings: {protocolName}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error saving to Settings: {ex.Message}");
                }
                
                // Save to application properties for immediate access
                Application.Current.Properties["SelectedProtocol"] = protocolName;
                // The enum is stored here as well, so GetCurrentProtocolChoice sees the new choice
                // at once without re-parsing a name.
                Application.Current.Properties["SelectedProtocolChoice"] = _selectedChoice;
                
                // Save to file as additional backup
                try
                {
                    // The folder is created on first save, because the later read in
                    // LoadCurrentProtocol expects it under roaming AppData.
                    string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    string appFolder = Path.Combine(appData, "LanratraVPN");
                    
                    if (!Directory.Exists(appFolder))
                    {
                        Directory.CreateDirectory(appFolder);
                    }
                    
                    string selectionFile = Path.Combine(appFolder, "selected_protocol.txt");
                    // Overwrites the whole file with the bare display name, which
                    // LoadCurrentProtocol trims and maps back.
                    File.WriteAllText(selectionFile, protocolName);
                    Console.WriteLine($"Protocol saved to file: {selectionFile}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error saving protocol to file: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving protocol: {ex.Message}");
            }
        }
        
        private string GetLegacyProtocolName(UserProtocolChoice choice)
        {
            // The default arm covers values outside the four named members, such as an integer
            // cast to the enum, and stores them as "Automatic".
            return choice switch
            {
                UserProtocolChoice.Auto => "Automatic",
                UserProtocolChoice.WireGuard => "WireGuard",
                UserProtocolChoice.OpenVpnUdp => "OpenVPN UDP",
                UserProtocolChoice.OpenVpnTcp443 => "OpenVPN TCP/443",
                _ => "Automatic" // Default fallback
            };
        }
        
        /// <summary>
        /// Update the visibility of the save button based on selection changes
        /// </summary>
        private void UpdateSaveButtonVisibility()
        {
            try
            {
                // Show save button only if the selection has changed from the original
                bool showSaveButton = _selectedChoice != _originalChoice;
                // For example, with original WireGuard, clicking Auto shows Save and clicking
                // WireGuard again hides it.
                SaveButton.Visibility = showSaveButton ? Visibility.Visible : Visibility.Collapsed;
                
                Console.WriteLine($"Save button visibility: {(showSaveButton ? "Visible" : "Hidden")} - Original: {_originalChoice}, Selected: {_selectedChoice}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error updating save button visibility: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Public method to get the current protocol choice - can be called from other parts of the app
        /// </summary>
        public static UserProtocolChoice GetCurrentProtocolChoice()
        {
            try
            {
                // Try application properties first (most immediate)
                if (Application.Current.Properties.Contains("SelectedProtocolChoice"))
                {
                    // Only a boxed UserProtocolChoice counts; a missing key or any other stored
                    // type falls through to settings.
                    var choice = Application.Current.Properties["SelectedProtocolChoice"];
                    if (choice is UserProtocolChoice protocolChoice)
                    {
                        return protocolChoice;
                    }
                }
                
                // Try settings (persistent)
                try
                {
                    // The file store is not read here, so this method checks only the properties
                    // entry and then settings.
                    var savedChoice = Settings.Default.SelectedProtocol;
                    if (!string.IsNullOrEmpty(savedChoice))
                    {
                        // Map legacy names to choices
                        return MapLegacyProtocolNameStatic(savedChoice);
                    }
                }
                catch
                {
                    // Ignore settings errors
                }
                
                // Default fallback
                return UserProtocolChoice.Auto;
            }
            catch
            {
                // Any failure, such as Application.Current being null, yields Auto instead of an
                // exception.
                return UserProtocolChoice.Auto;
            }
        }
        
        private static UserProtocolChoice MapLegacyProtocolNameStatic(string legacyName)
        {
            // Static twin of MapLegacyProtocolName, needed because GetCurrentProtocolChoice has no
            // instance to call.
            return legacyName?.ToLowerInvariant() switch
            {
                "automatic" => UserProtocolChoice.Auto,
                "wireguard" => UserProtocolChoice.WireGuard,
                "openvpn" => UserProtocolChoice.OpenVpnUdp,
                "openvpn udp" => UserProtocolChoice.OpenVpnUdp,
                "openvpn tcp" => UserProtocolChoice.OpenVpnTcp443,
                "openvpn tcp/443" => UserProtocolChoice.OpenVpnTcp443,
                "ikev2" => UserProtocolChoice.OpenVpnUdp, // Most similar to UDP
                "ipsec" => UserProtocolChoice.OpenVpnTcp443, // Most similar to TCP
                _ => UserProtocolChoice.Auto // Default fallback
            };
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clean up resources
            _testingCts?.Cancel();
            // Cancelled first, so anything observing the token is signalled before the source is
            // disposed.
            _testingCts?.Dispose();
        }
    }
}
