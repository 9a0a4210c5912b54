/*
 * Lets the user choose a server location, either from a filtered and searchable country list or
 * from one country's cities. Every redraw goes through Refresh, which reads the current filter,
 * search text and drilled-into country and rebuilds the lists, headline and shortcut rows. Changes
 * raised by the location and dedicated IP services are queued onto the page's dispatcher and lead
 * back to Refresh. A choice is handed to the main page by storing it on LocationsService before
 * navigating.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Lanratra.VPN.Models;
using Lanratra.VPN.Services;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using UserControl = System.Windows.Controls.UserControl;

namespace Lanratra.VPN
{
    public partial class ServerLocationPage : Page
    {
        /// <summary>
        /// Resets to All only when a chip click chooses it; it survives drilling into and out of a
        /// country.
        /// </summary>
        private LocationsService.Filter _filter = LocationsService.Filter.All;
        private System.Windows.Threading.DispatcherTimer? _searchDebounce;
        /// <summary>
        /// The country whose cities are shown; null means the country list.
        /// </summary>
        private ServerLocation? _country;

        public ServerLocationPage()
        {
            InitializeComponent();
            // One handler is attached to both lists, so clicks from any button in their item
            // templates bubble up to Row_Click.
            var handler = new RoutedEventHandler(Row_Click);
            PageList.AddHandler(ButtonBase.ClickEvent, handler);
            PageRecentList.AddHandler(ButtonBase.ClickEvent, handler);

            LocationsService.Changed += LocationsService_Changed;
            DedicatedIpService.Changed += DedicatedIpService_Changed;
            // The services are static and would otherwise keep this page alive through their event
            // lists after it leaves.
            Unloaded += (_, _) =>
            {
                LocationsService.Changed -= LocationsService_Changed;
                DedicatedIpService.Changed -= DedicatedIpService_Changed;
            };

            Loaded += async (_, _) =>
            {
                // Draws from whatever is already loaded first; the service calls below are not
                // read for results, so new data arrives through the Changed subscriptions.
                Refresh();
                PageSearch.Focus();
                DedicatedIpService.RefreshAsync();
                await LocationsService.LoadAsync(false);
            };
        }

        private void DedicatedIpService_Changed()
        {
            // Queued on the dispatcher so the UI is touched on its own thread whatever thread
            // raised the event.
            Dispatcher.BeginInvoke(new Action(RefreshDedicated));
        }

        private void RefreshDedicated()
        {
            PageDedicated.Visibility = DedicatedIpService.ShowRow ? Visibility.Visible : Visibility.Collapsed;
            PageDedicated.Content = DedicatedIpService.Title;
            PageDedicated.Tag = DedicatedIpService.Subline;
            PageDedicated.IsEnabled = DedicatedIpService.Available;
        }

        private void PageDedicated_Click(object sender, RoutedEventArgs e)
        {
            // Without a dedicated IP the row becomes a purchase link and nothing is picked.
            if (!DedicatedIpService.HasIp)
            {
                DedicatedIpService.OpenBuyPage();
                return;
            }

            // The flag is set before navigating so the main page finds it when it appears; if
            // neither navigation path applies it stays set.
            LocationsService.PendingDedicated = true;
            if (Application.Current.MainWindow is MainContainerWindow main) main.NavigateToMainVPNPage();
            else if (NavigationService != null && NavigationService.CanGoBack) NavigationService.GoBack();
        }

        private void LocationsService_Changed(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(Refresh));
        }

        private void PageSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The timer is made once, on the first keystroke.
            if (_searchDebounce == null)
            {
                _searchDebounce = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(140)
                };
                // Stopping in Tick makes each burst of typing cause one Refresh.
                _searchDebounce.Tick += (_, _) => { _searchDebounce!.Stop(); Refresh(); };
            }
            // Restarting on every key keeps pushing the redraw back, so it runs 140 ms after the
            // last key; typing "ger" quickly gives one Refresh, not three.
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        /// <summary>Drill into a country's cities, or back out of it.</summary>
        private void OpenCities(ServerLocation? country)
        {
            // Only a country with cities is entered; null or a country without cities returns to
            // the country list.
            _country = country is { HasCities: true } ? country : null;
            // Clearing the text also fires TextChanged, which queues a second, debounced Refresh.
            PageSearch.Text = "";
            Refresh();
            PageSearch.Focus();
        }

        private void PageCityHeader_Click(object sender, RoutedEventArgs e) => OpenCities(null);

        private void PageChip_Click(object sender, RoutedEventArgs e)
        {
            _country = null;   // the chips belong to the country list; leave the city view
            // Any sender other than the two named chips counts as the All chip.
            _filter = sender == PageChipFav ? LocationsService.Filter.Favourites
                    : sender == PageChipFast ? LocationsService.Filter.Under50
                    : LocationsService.Filter.All;
            // All three chips are set every time, so exactly one stays checked even when the
            // checked chip is clicked again.
            PageChipAll.IsChecked = _filter == LocationsService.Filter.All;
            PageChipFav.IsChecked = _filter == LocationsService.Filter.Favourites;
            PageChipFast.IsChecked = _filter == LocationsService.Filter.Under50;
            Refresh();
        }

        /// <summary>
        /// Inside a country the country itself is picked; outside, a null fastest result makes Pick
        /// return without doing anything.
        /// </summary>
        private void PageFastest_Click(object sender, RoutedEventArgs e) => Pick(_country ?? LocationsService.Fastest());

        /// <summary>All rows are Buttons in one container, so this single handler
        /// catches the star, a row and a city row — wherever it is — and routes it.</summary>
        private void Row_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is not ButtonBase source) return;
            // Clicks from buttons that are not bound to a location are left to bubble on.
            if (source.DataContext is not ServerLocation row) return;

            // A button tagged "star" only toggles the favourite; a country with cities drills in
            // only from the main list, so the same row in the recents list is picked directly.
            if ("star".Equals(source.Tag as string))
                LocationsService.ToggleFavourite(row);
            else if (sender == PageList && row.HasCities)
                OpenCities(row);                     // a country drills in, any section of the list
            else
                Pick(row);
            // Marked handled so the click stops bubbling once one action has been taken.
            e.Handled = true;
        }

        private void Refresh()
        {
            var inCities = _country != null;
            // The search text filters cities inside a country and filters countries with the chip
            // filter outside one.
            var items = inCities ? LocationsService.CitiesOf(_country!, PageSearch.Text)
                                 : LocationsService.Query(PageSearch.Text, _filter);

            // Must run before Fastest(), which hides the dedicated row in city view and would
            // otherwise be overridden.
            RefreshDedicated();

            // Header row doubles as a back control while you're inside a country.
            PageCityHeader.DataContext = _country;
            PageCityHeader.Visibility = inCities ? Visibility.Visible : Visibility.Collapsed;
            PageChips.Visibility = inCities ? Visibility.Collapsed : Visibility.Visible;

            var total = LocationsService.All.Count;
            // Outside a country the headline counts every location rather than the filtered ones:
            // 0 gives "Loading locations…", 1 "1 country available", 12 "12 countries available".
            HeadlineText.Text = inCities ? $"Cities in {_country!.Name}"
                              : total == 0 ? "Loading locations…"
                              : $"{total} countr{(total == 1 ? "y" : "ies")} available";

            Fastest();
            // The recents row shows at most one entry and is cleared inside a country.
            PageRecentList.ItemsSource = inCities ? null : LocationsService.Recents(take: 1);
            PageList.ItemsSource = items;

            var typed = (PageSearch.Text ?? "").Trim();
            // The empty text names the trimmed search only when something was typed.
            if (items.Count == 0) { PageEmpty.Visibility = Visibility.Visible; PageEmpty.Text = typed.Length > 0 ? $"No locations match \"{typed}\"." : "No locations available yet."; }
            else PageEmpty.Visibility = Visibility.Collapsed;

            void Fastest()
            {
                if (inCities)
                {
                    PageDedicated.Visibility = Visibility.Collapsed;   // a dedicated server isn't a city
                    // The latency is appended only when positive, so a country with Ms 0 shows
                    // just "Any city in" and its name.
                    PageFastest.Tag = $"Any city in {_country!.Name}" + (_country.Ms > 0 ? $" · {_country.Ms} ms" : "");
                    PageFastest.IsEnabled = true;
                }
                else
                {
                    // With no fastest location yet the button is disabled and shows "Measuring…".
                    var fastest = LocationsService.Fastest();
                    PageFastest.Tag = fastest == null ? "Measuring…" : $"Currently {fastest.Name} · {fastest.Ms} ms";
                    PageFastest.IsEnabled = fastest != null;
                }
            }
        }

        private void Pick(ServerLocation? row)
        {
            // A null choice changes nothing.
            if (row == null) return;
            LocationsService.PushRecent(row.Name);
            // The choice is left on the service for the main page to pick up; with no main
            // container window and no back history, the page stays put and the choice stays
            // pending.
            LocationsService.PendingPick = row;
            if (Application.Current.MainWindow is MainContainerWindow main) main.NavigateToMainVPNPage();
            else if (NavigationService != null && NavigationService.CanGoBack) NavigationService.GoBack();
        }
    }
}
