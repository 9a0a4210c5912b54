using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Lanratra.VPN.Models;
using Lanratra.VPN.Services;

namespace Lanratra.VPN
{
    // Full server-location picker shown inside the main window. Top: search
    // box. Secondary: dedicated IP row, recents and "Fastest Server". Primary:
    // every known location, filtered by the search box and the
    // All / Favourites / Under 50 ms chips.
    public partial class ServerLocationPage : Page
    {
        private LocationsService.Filter _filter = LocationsService.Filter.All;
        private DispatcherTimer _searchDebounce;

        public ServerLocationPage()
        {
            InitializeComponent();

            // One handler on each list catches the Click that bubbles up from any button built by
            // the row template, whether it is the row or the star.
            RoutedEventHandler rowClick = Row_Click;
            PageList.AddHandler(ButtonBase.ClickEvent, rowClick);
            PageRecentList.AddHandler(ButtonBase.ClickEvent, rowClick);

            LocationsService.Changed += LocationsService_Changed;
            DedicatedIpService.Changed += DedicatedIpService_Changed;

            // Unsubscribe on unload: an event on the service class holds the handler and so the
            // page, and would keep refreshing a page no longer shown.
            Unloaded += (s, e) =>
            {
                LocationsService.Changed -= LocationsService_Changed;
                DedicatedIpService.Changed -= DedicatedIpService_Changed;
            };

            // Refresh first shows whatever is already known, or "Loading locations…" when the list
            // is empty. Later updates arrive through the Changed events.
            Loaded += async (s, e) =>
            {
                Refresh();
                PageSearch.Focus();
                DedicatedIpService.RefreshAsync();  // keep the row current
                await LocationsService.LoadAsync();
            };
        }

        private void DedicatedIpService_Changed()
        {
            // Queued on the page's dispatcher, so the event may be raised from any thread.
            Dispatcher.BeginInvoke(new Action(RefreshDedicated));
        }

        private void RefreshDedicated()
        {
            PageDedicated.Visibility = DedicatedIpService.ShowRow
                ? Visibility.Visible : Visibility.Collapsed;
            PageDedicated.Content = DedicatedIpService.Title;
            PageDedicated.Tag = DedicatedIpService.Subline;
            PageDedicated.IsEnabled = DedicatedIpService.Available;
        }

        private void PageDedicated_Click(object sender, RoutedEventArgs e)
        {
            if (!DedicatedIpService.HasIp)
            {
                DedicatedIpService.OpenBuyPage();
                return;
            }

            // Set before navigating, so the flag is already in place when the dashboard takes
            // over.
            LocationsService.PendingDedicated = true;

            if (Application.Current.MainWindow is MainContainerWindow main)
            {
                main.NavigateToMainVPNPage();
                return;
            }
            if (NavigationService?.CanGoBack == true)
            {
                NavigationService.GoBack();
            }
        }

        private void LocationsService_Changed(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(Refresh));
        }

        private void PageSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text-change spam during typing is debounced so the filter applies
            // once the user pauses (~140 ms), not on every keystroke.
            if (_searchDebounce == null)
            {
                _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
                // Stopping inside Tick makes the timer fire once per pause.
                _searchDebounce.Tick += (s, args) =>
                {
                    _searchDebounce.Stop();
                    Refresh();
                };
            }
            // Restarting resets the interval. Keys at 0, 100 and 200 ms give a single Refresh at
            // about 340 ms.
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        private void PageChip_Click(object sender, RoutedEventArgs e)
        {
            // Clicking an already checked chip unchecks it by itself. Resetting all three below
            // keeps exactly one chip checked.
            _filter = sender == PageChipFav ? LocationsService.Filter.Favourites
                : sender == PageChipFast ? LocationsService.Filter.Under50
                : LocationsService.Filter.All;
            PageChipAll.IsChecked = _filter == LocationsService.Filter.All;
            PageChipFav.IsChecked = _filter == LocationsService.Filter.Favourites;
            PageChipFast.IsChecked = _filter == LocationsService.Filter.Under50;
            Refresh();
        }

        // The "Fastest" row shows the current best location (or measuring
        // state) as a subtitle; clicking the row itself picks it.
        private void PageFastest_Click(object sender, RoutedEventArgs e)
        {
            Pick(LocationsService.Fastest());
        }

        private void Row_Click(object sender, RoutedEventArgs e)
        {
            // Only clicks from template buttons bound to a ServerLocation are handled. Anything
            // else passes through.
            if (!(e.OriginalSource is ButtonBase src) || !(src.DataContext is ServerLocation row)) return;

            if ("star".Equals(src.Tag as string))   // star button: toggle favourite only
            {
                LocationsService.ToggleFavourite(row);
            }
            else                                     // row click: choose the location
            {
                Pick(row);
            }
            // Marked handled so the click stops bubbling past this list.
            e.Handled = true;
        }

        private void Refresh()
        {
            var rows = LocationsService.Query(PageSearch.Text, _filter);

            // The dedicated IP state may have changed since the picker
            // opened - keep its row current.
            RefreshDedicated();

            var all = LocationsService.All.Count;
            // For example, 0 gives "Loading locations…", 1 gives "1 country available" and 7 gives
            // "7 countries available".
            HeadlineText.Text = all == 0 ? "Loading locations…"
                : $"{all} " + (all == 1 ? "country available" : "countries available");

            var fastest = LocationsService.Fastest();
            PageFastest.Tag = fastest == null ? "Measuring…" : $"Currently {fastest.Name} · {fastest.Ms} ms";
            // Disabled while no fastest location exists yet.
            PageFastest.IsEnabled = fastest != null;

            PageRecentList.ItemsSource = LocationsService.Recents();
            PageList.ItemsSource = rows;

            // Null text counts as empty, so a whitespace-only search shows the generic message.
            var term = (PageSearch.Text ?? "").Trim();
            if (rows.Count > 0)
            {
                PageEmpty.Visibility = Visibility.Collapsed;
            }
            else
            {
                PageEmpty.Visibility = Visibility.Visible;
                PageEmpty.Text = term.Length > 0 ? $"No locations match \"{term}\"." : "No locations available yet.";
            }
        }

        // Shared by a row click and the Fastest row: record as recent, close
        // the picker and set what the Dashboard shows as "Current"
        private void Pick(ServerLocation row)
        {
            // Nothing to pick, for example when no fastest location exists yet.
            if (row == null) return;

            LocationsService.PushRecent(row.Name);
            LocationsService.PendingPick = row;

            // The picker lives in the main window's content area, so back just returns to the Dashboard rather than closing a separate window
            if (Application.Current.MainWindow is MainContainerWindow main)
            {
                main.NavigateToMainVPNPage();
                return;
            }
            if (NavigationService?.CanGoBack == true)
            {
                NavigationService.GoBack();
            }
        }
    }
}
