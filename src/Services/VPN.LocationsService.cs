using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Atom.Core;
using Atom.Core.Models;
using Lanratra.VPN.Helpers;
using Lanratra.VPN.Models;
using Lanratra.VPN.Properties;
using Newtonsoft.Json;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// Single source of truth for the Locations data set (countries with their
    /// cities nested underneath). The Locations dialog, the tile label and the
    /// favourites/recents all read from here so nothing else has to know the
    /// source is Atom.
    /// </summary>
    public static class LocationsService
    {
        /// <summary>
        /// On-disk shape of one snapshot entry. Only country rows are written, never cities.
        /// </summary>
        private class SnapshotRow
        {
            public string Name { get; set; }
            public string CountryCode { get; set; }
            public int Ms { get; set; }
        }

        public enum Filter
        {
            All,
            Favourites,
            Under50
        }

        /// <summary>
        /// PushRecent keeps at most this many names, so a sixth pick drops the oldest.
        /// </summary>
        private const int MaxRecents = 5;

        /// <summary>
        /// _loading makes a call during an in-flight load return at once instead of waiting.
        /// _loaded makes later calls no-ops unless forced.
        /// </summary>
        private static bool _loading;
        private static bool _loaded;
        /// <summary>
        /// Keeps WatchLatencyAsync to a single run per process, however often LoadAsync succeeds.
        /// </summary>
        private static bool _latencyWatchStarted;

        private static readonly string SnapshotFile;

        static LocationsService()
        {
            SnapshotFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LanratraVPN", "locations_snapshot.json");
            All = new ObservableCollection<ServerLocation>();
        }

        #region backing data

        /// <summary>every country, cities nested under their country row</summary>
        public static ObservableCollection<ServerLocation> All { get; private set; }

        /// <summary>raised whenever All changes</summary>
        public static event EventHandler Changed;

        public static ServerLocation PendingPick { get; set; }

        public static bool PendingDedicated { get; set; }

        private static void Raise()
        {
            // The local copy means an unsubscribe between the null test and the call cannot throw.
            // The sender is null because the class is static.
            var handler = Changed;
            if (handler != null) handler(null, EventArgs.Empty);
        }
        #endregion

        #region loading

        /// <summary>
        /// Fills <see cref="All"/>. Safe to call repeatedly -- the real work
        /// only runs once per session unless forced.
        /// </summary>
        public static async System.Threading.Tasks.Task LoadAsync(bool force = false)
        {
            // Even a forced call returns immediately while another load is still awaiting.
            if (_loading || (_loaded && !force)) return;
            _loading = true;
            try
            {
                Dictionary<string, int> lastMs;
                List<VpnCountryData> countries;
                try
                {
                    // Runs before the fetch so a cold start shows last session's rows while the
                    // country list is awaited. It also returns the latency map used below.
                    lastMs = RestoreSnapshot();
                    countries = LocationService.AreCountriesCached()
                        ? LocationService.GetCachedCountries()
                        : await new LocationService().GetCountriesAsync();
                    // Returning here leaves _loaded false, so the next call tries again. Any
                    // snapshot-seeded rows stay visible.
                    if (countries == null || countries.Count == 0) return;   // offline and cold

                    HashSet<string> favourites = ReadSet(Settings.Default.FavouriteCountries);
                    // Names are trimmed before the favourites lookup, which ignores case. Codes
                    // are upper-cased so they meet the upper-cased city slugs in AttachCities.
                    List<ServerLocation> loaded = countries
                        .Where(c => c != null && !string.IsNullOrWhiteSpace(c.CountryName))
                        .Select(c => new ServerLocation
                        {
                            Name = c.CountryName.Trim(),
                            CountryCode = (c.CountryCode ?? "").Trim().ToUpperInvariant(),
                            IsFavourite = favourites.Contains(c.CountryName.Trim())
                        })
                        .ToList();

                    // Last session's latency lets the first sort order rows by speed before any
                    // fresh measurement arrives.
                    foreach (ServerLocation row in loaded)
                        if (lastMs.TryGetValue(row.Name, out int ms)) row.Ms = ms;

                    // show the catalogue straight away, latency or not
                    All.Clear();
                    // Replaces snapshot-seeded rows and their cities. AttachCities rebuilds the
                    // city level.
                    foreach (ServerLocation row in loaded) All.Add(row);
                    AttachCities();
                    // Set before the latency merge, so a failure there still counts as loaded and
                    // is not retried without force.
                    _loaded = true;
                    Sort();
                    Raise();
                    SaveSnapshot();

                    // The watch starts only after a successful first load and merge.
                    await MergeLatencyAsync();
                    StartLatencyWatch();
                }
                catch (Exception)
                {
                    // non fatal: the dialog stays empty until the next attempt
                }
            }
            finally
            {
                // In finally so an early return or exception never leaves loading stuck on.
                _loading = false;
            }
        }

        private static void StartLatencyWatch()
        {
            if (_latencyWatchStarted) return;
            _latencyWatchStarted = true;
            // Fire and forget. WatchLatencyAsync catches everything, so the discarded task never
            // faults.
            _ = WatchLatencyAsync();
        }

        /// <summary>
        /// Waits for the SDK and polls the latency cache until countries stop
        /// gaining latency, so the rows fill in live.
        /// </summary>
        private static async System.Threading.Tasks.Task WatchLatencyAsync()
        {
            try
            {
                // Waits for the SDK at most 30 s, then polls anyway.
                await System.Threading.Tasks.Task.WhenAny(
                    AtomHelper.SdkReady,
                    System.Threading.Tasks.Task.Delay(30000));

                int lastMeasured = MeasuredCount();
                int quiet = 0;
                // Polls every 2.5 s. It stops after two quiet polls in a row, or after 12 polls
                // (30 s).
                for (int i = 0; i < 12 && quiet < 2; i++)
                {
                    await System.Threading.Tasks.Task.Delay(2500);
                    // The merge mutates All, which the UI binds to, so it runs on the dispatcher
                    // thread.
                    await OnUiAsync(() => MergeLatencyAsync());

                    int measured = MeasuredCount();
                    // Only countries gaining a first measurement reset the count. A changed value
                    // on an already measured row counts as quiet.
                    quiet = measured > lastMeasured ? 0 : quiet + 1;
                    lastMeasured = measured;
                }
            }
            catch (Exception) { }
        }

        /// <summary>runs the delegate on the UI thread, inline when already there</summary>
        private static System.Threading.Tasks.Task OnUiAsync(Func<System.Threading.Tasks.Task> work)
        {
            var dispatcher = Application.Current == null ? null : Application.Current.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) return work();
            // Invoke returns the Task once work has started. The caller awaits it, and the work's
            // continuations resume on the UI thread where it began.
            return dispatcher.Invoke<System.Threading.Tasks.Task>(work);
        }

        /// <summary>countries that already carry a first measurement</summary>
        private static int MeasuredCount()
        {
            int count = 0;
            foreach (var row in All) if (row.Ms > 0) count++;
            return count;
        }

        /// <summary>
        /// Puts the measured latency on the rows. The cache read runs on the
        /// thread pool so the UI never waits on it.
        /// </summary>
        public static async System.Threading.Tasks.Task MergeLatencyAsync()
        {
            Dictionary<string, int> measured = null;
            try
            {
                // The SDK cache is read off the UI thread. Only the finished dictionary comes
                // back.
                measured = await System.Threading.Tasks.Task.Run(() =>
                {
                    var byCountry = new Dictionary<string, int>(
                        StringComparer.OrdinalIgnoreCase);

                    var all = AtomHelper.GetOptimizedCountriesCached();
                    if (all != null)
                    {
                        foreach (var country in all)
                        {
                            if (country == null || string.IsNullOrWhiteSpace(country.Name)) continue;
                            // Latency goes through invariant text whatever its type. Non-integers
                            // such as "12.5" fail TryParse and are skipped, as are zero and
                            // negatives.
                            if (!int.TryParse(Convert.ToString(
                                    country.Latency, System.Globalization.CultureInfo.InvariantCulture),
                                    out int ms) || ms <= 0) continue;
                            // Duplicate names: the last one wins.
                            byCountry[country.Name.Trim()] = ms;
                        }
                    }
                    return byCountry;
                });
            }
            catch (Exception)
            {
                // A failed read leaves rows and cities untouched.
                return;
            }

            // Runs even without measurements, so cities appear as soon as the SDK cache holds
            // them.
            bool changed = AttachCities();

            // With no measurements there is no sort and no snapshot write.
            if (measured == null || measured.Count == 0)
            {
                if (changed) Raise();      // the city level shows the moment it lands
                return;
            }
            // Rows missing from the map keep their earlier Ms. A value is never reset to
            // unmeasured here.
            foreach (var row in All)
                if (measured.TryGetValue(row.Name, out int ms)) row.Ms = ms;

            Sort();
            Raise();
            // Persisted after every merge that had measurements, so the next start sorts the same
            // way.
            SaveSnapshot();
        }
        #endregion

        /// <summary>
        /// Previous session's measurements from the snapshot file, keyed by
        /// country name.
        /// </summary>
        private static Dictionary<string, int> RestoreSnapshot()
        {
            // Case-insensitive, so a fetched name that differs only in case still gets its old
            // latency.
            var result = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            try
            {
                if (!File.Exists(SnapshotFile)) return result;
                List<SnapshotRow> rows = JsonConvert.DeserializeObject<List<SnapshotRow>>(
                        File.ReadAllText(SnapshotFile)) ?? new List<SnapshotRow>();
                rows = rows.Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name)).ToList();
                foreach (var row in rows)
                    if (row.Ms > 0) result[row.Name] = row.Ms;

                // Cold start: seed the rows from the snapshot so the dialog
                // shows them immediately, before the first fetch even begins.
                if (All.Count == 0 && rows.Count > 0)
                {
                    // Favourites are marked exactly as LoadAsync does.
                    HashSet<string> favourites = ReadSet(Settings.Default.FavouriteCountries);
                    foreach (var row in rows)
                        All.Add(new ServerLocation
                        {
                            Name = row.Name,
                            CountryCode = row.CountryCode ?? "",
                            Ms = row.Ms,
                            IsFavourite = favourites.Contains(row.Name)
                        });
                    // Cities attach only if the SDK cache already holds them.
                    AttachCities();
                    Sort();
                    Raise();
                }
            }
            catch (Exception)
            {
            }
            // Empty on a missing file or any read or parse error.
            return result;
        }

        /// <summary>
        /// Country count, from the loaded list or else the snapshot file alone;
        /// 0 when there was none.
        /// </summary>
        public static int SnapshotCount()
        {
            try
            {
                // The file is only counted, never used to seed All.
                if (All.Count > 0) return All.Count;
                if (!File.Exists(SnapshotFile)) return 0;
                List<SnapshotRow> rows = JsonConvert.DeserializeObject<List<SnapshotRow>>(
                        File.ReadAllText(SnapshotFile));
                return rows == null ? 0
                     : rows.Count(r => r != null && !string.IsNullOrWhiteSpace(r.Name));
            }
            catch (Exception) { return 0; }
        }

        private static void SaveSnapshot()
        {
            try
            {
                // Only name, code and Ms are written. Favourites live in settings, and cities are
                // rebuilt from the SDK cache.
                var rows = All.Select(l => new SnapshotRow
                    {
                        Name = l.Name,
                        CountryCode = l.CountryCode,
                        Ms = l.Ms
                    }).ToList();
                // Needed for the first save. It does nothing if the folder exists.
                Directory.CreateDirectory(Path.GetDirectoryName(SnapshotFile));
                File.WriteAllText(SnapshotFile, JsonConvert.SerializeObject(rows));
            }
            catch (Exception)
            {
                // snapshot is only an offline convenience
            }
        }

        /// <summary>
        /// Builds the city rows under each country from Atom's cached city
        /// list. Countries without cities simply get no children.
        /// </summary>
        private static bool AttachCities()
        {
            // peek the cache only
            List<City> all;
            List<Country> countries = null;
            try
            {
                all = AtomHelper.PeekCities();
                countries = AtomHelper.PeekCountries();
            }
            catch (Exception) { return false; }
            // Without city data nothing changes; existing city rows stay.
            if (all == null || all.Count == 0) return false;

            // Keyed by trimmed, upper-cased slug to meet the upper-cased CountryCode. Each
            // country's cities are sorted by name.
            Dictionary<string, List<City>> byCountry = all
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Name)
                            && !string.IsNullOrWhiteSpace(c.CountrySlug))
                .GroupBy(c => c.CountrySlug.Trim().ToUpperInvariant())
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList());

            bool anyChanged = false;
            foreach (var row in All)
            {
                List<City> forThis;
                // The name fallback runs only when the code misses, e.g. a row with an empty code.
                // Blank slugs were filtered, so the "" key never hits.
                if (!byCountry.TryGetValue((row.CountryCode ?? ""), out forThis) && countries != null)
                {
                    // fall back to the slug of the Atom country with the same name
                    Country match = countries.FirstOrDefault(c => c != null &&
                        string.Equals(c.Name, row.Name, StringComparison.CurrentCultureIgnoreCase));
                    if (match != null && !string.IsNullOrWhiteSpace(match.CountrySlug))
                        byCountry.TryGetValue(match.CountrySlug.Trim().ToUpperInvariant(), out forThis);
                }

                if (forThis == null) continue;
                // Count is the only change test. Equal counts keep the existing child rows, so
                // repeated merges do not rebuild them.
                if (forThis.Count == row.Cities.Count) continue;

                // HasCities is read before the rebuild. The result is true only for a row whose
                // HasCities goes from false to true.
                bool wasLeaf = row.HasCities;
                row.Cities.Clear();
                foreach (City city in forThis)
                    row.Cities.Add(new ServerLocation
                    {
                        Name = city.Name.Trim(),
                        CountryCode = row.CountryCode,
                        Parent = row,
                        City = city
                    });
                row.Changed();
                anyChanged |= row.HasCities && !wasLeaf;
            }
            return anyChanged;
        }
        #region queries

        /// <summary>
        /// Orders the list: measured countries first by latency, then the
        /// unmeasured ones, each alphabetically on ties.
        /// </summary>
        private static void Sort()
        {
            // Ms of 0 or less is unmeasured, and int.MaxValue puts it after every measured row.
            // E.g. {B 80, A 40, C 0, D 40} sorts to A, D, B, C.
            List<ServerLocation> ordered = All
                .OrderBy(l => l.Ms > 0 ? 0 : 1)                  // measured before "Ping…"
                .ThenBy(l => l.Ms > 0 ? l.Ms : int.MaxValue)
                .ThenBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Move-based reorder (not Clear/re-add) so a list bound directly
            // to All reorders in place and keeps its scroll position.
            for (int i = 0; i < ordered.Count; i++)
            {
                // Positions before i are already final, so current is never below i.
                int current = All.IndexOf(ordered[i]);
                if (current != i) All.Move(current, i);
            }
        }

        /// <summary>
        /// Flat rows for the dialog list. A search matches countries and their
        /// cities; the filter is applied afterwards.
        /// </summary>
        public static List<ServerLocation> Query(string search, Filter filter)
        {
            // Without a search only country rows are returned; cities are not flattened in.
            IEnumerable<ServerLocation> results = All;

            string q = (search ?? "").Trim();
            if (q.Length > 0)
            {
                // a matching country is followed by its matching cities
                results = results.SelectMany(l =>
                {
                    // The code match is ordinal and ignores case, so "de" finds code "DE".
                    bool countryHit =
                        l.Name.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                        ((l.CountryCode ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);

                    IEnumerable<ServerLocation> cityHits = l.HasCities
                        ? l.Cities.Where(c => c.Name.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0)
                        : Enumerable.Empty<ServerLocation>();

                    // City hits still appear when their country's name does not match, just
                    // without the country row.
                    if (!countryHit) return cityHits;
                    return new[] { l }.Concat(cityHits);
                });
            }

            // The filter runs after flattening, so it also tests city rows. Those get no Ms or
            // IsFavourite from this class.
            if (filter == Filter.Favourites)
            {
                results = results.Where(l => l.IsFavourite);
            }
            else if (filter == Filter.Under50)
            {
                // 50 is included. Unmeasured rows never pass.
                results = results.Where(l => l.Ms > 0 && l.Ms <= 50);
            }

            return results.ToList();
        }

        /// <summary>Fastest country, or null before a first measurement.</summary>
        public static ServerLocation Fastest()
        {
            // OrderBy is stable, so equal latencies resolve to the earlier row in All, which after
            // Sort means by name.
            return All.Where(l => l.Ms > 0).OrderBy(l => l.Ms).FirstOrDefault();
        }

        /// <summary>The country row with this name, including inside its cities.</summary>
        public static ServerLocation Find(string countryName)
        {
            if (string.IsNullOrWhiteSpace(countryName)) return null;
            string name = countryName.Trim();
            // Country names win. A city is returned only when no country has that name.
            ServerLocation hit = All.FirstOrDefault(
                l => string.Equals(l.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (hit == null)
                hit = All.Where(l => l.HasCities).SelectMany(l => l.Cities)
                    .FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.CurrentCultureIgnoreCase));
            return hit;
        }

        /// <returns>the city rows of one country, optionally filtered by a search</returns>
        public static List<ServerLocation> CitiesOf(ServerLocation country, string search)
        {
            if (country == null) return new List<ServerLocation>();
            string q = (search ?? "").Trim();
            return country.Cities.Where(c => q.Length == 0
                || c.Name.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
        }

        /// <summary>Most recently used countries, newest first.</summary>
        public static List<ServerLocation> Recents(int take)
        {
            // Names that Find cannot resolve are dropped before Take. Find may return a city row.
            return ReadList(Settings.Default.RecentCountries)
                .Select(Find)
                .Where(l => l != null)
                .Take(take)
                .ToList();
        }
        #endregion

        #region mutations

        /// <summary>flips and persists the favourite flag of one row</summary>
        public static void ToggleFavourite(ServerLocation row)
        {
            if (row == null) return;
            row.IsFavourite = !row.IsFavourite;

            // Rebuilt from All's country rows, so stored names absent from All are dropped and
            // city flags are not saved.
            IEnumerable<string> favourites = All.Where(l => l.IsFavourite).Select(l => l.Name);
            // The '|' separator must match ReadList.
            Settings.Default.FavouriteCountries = string.Join("|", favourites);
            Save();
            Raise();
        }

        /// <summary>Pushes a country to the front of the recents list.</summary>
        public static void PushRecent(string countryName)
        {
            if (string.IsNullOrWhiteSpace(countryName)) return;
            string name = countryName.Trim();

            List<string> recents = ReadList(Settings.Default.RecentCountries);
            // Duplicates are removed ignoring case, so re-picking a country moves it to the front.
            recents.RemoveAll(n => string.Equals(n, name, StringComparison.CurrentCultureIgnoreCase));
            recents.Insert(0, name);
            // With five stored, a new pick goes first and the oldest is dropped.
            Settings.Default.RecentCountries = string.Join("|", recents.Take(MaxRecents));
            Save();
            Raise();
        }

        /// <summary>
        /// Puts the connection state text on whichever row is the tunnel and
        /// clears it from every other row.
        /// </summary>
        public static void SetCurrent(string countryName, ConnectPhase phase, string cityName = null)
        {
            string country = (countryName ?? "").Trim();
            string city = (cityName ?? "").Trim();
            // Any other phase shows "Selected".
            string label = phase == ConnectPhase.On ? "Connected"
                        : phase == ConnectPhase.Err ? "Unreachable"
                        : phase == ConnectPhase.Mid ? "Connecting…"
                        : "Selected";

            foreach (ServerLocation row in All)
            {
                // An empty country name clears every row.
                bool rowMatch = country.Length > 0
                    && string.Equals(row.Name, country, StringComparison.CurrentCultureIgnoreCase);
                row.StateText = rowMatch ? label : "";
                row.IsCurrent = rowMatch;

                // a city is marked only when it was named and its country matches
                foreach (ServerLocation child in row.Cities)
                {
                    bool cityMatch = rowMatch && city.Length > 0
                        && string.Equals(child.Name, city, StringComparison.CurrentCultureIgnoreCase);
                    child.StateText = cityMatch ? label : "";
                    child.IsCurrent = cityMatch;
                }
            }
        }
        #endregion

        #region helpers

        private static void Save()
        {
            // A failed save is ignored; the in-memory settings keep the new values.
            try { Settings.Default.Save(); }
            catch (Exception) { }
        }

        private static List<string> ReadList(string packed)
        {
            // Blank entries are skipped: " A || B " gives [A, B].
            return string.IsNullOrWhiteSpace(packed)
                ? new List<string>()
                : packed.Split('|').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        private static HashSet<string> ReadSet(string packed)
        {
            return new HashSet<string>(ReadList(packed), StringComparer.CurrentCultureIgnoreCase);
        }
        #endregion
    }
}
