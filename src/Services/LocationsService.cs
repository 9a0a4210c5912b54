using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Atom.Core.Models;
using Lanratra.VPN.Helpers;
using Lanratra.VPN.Models;
using Newtonsoft.Json;

namespace Lanratra.VPN.Services
{
    public static class LocationsService
    {
        private class SnapshotRow
        {
            public string Name { get; set; }
            public string CountryCode { get; set; }
            public int Ms { get; set; }
        }

        private const int MaxRecents = 5;

        public static event EventHandler Changed;

        public static ObservableCollection<ServerLocation> All { get; private set; }
            = new ObservableCollection<ServerLocation>();

        public static ServerLocation PendingPick { get; set; }

        public static bool PendingDedicated { get; set; }

        private static bool _loading;
        private static bool _loaded;

        private static readonly string SnapshotFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LanratraVPN", "locations_snapshot.json");

        private static void Raise()
        {
            var h = Changed;
            if (h != null) h(null, EventArgs.Empty);
        }

        public static async Task LoadAsync(bool force = false)
        {
            // These flags are plain statics with no lock, so the re-entry guard only holds for
            // callers on one thread, such as the UI thread.
            if (_loading || (_loaded && !force)) return;
            _loading = true;
            try
            {
                // FAST PATH: paint the cached snapshot BEFORE the SDK is even
                // ready — the page is never blank, even on a cold start.
                var lastMs = RestoreSnapshot();

                List<VpnCountryData> countries;
                if (LocationService.AreCountriesCached())
                    countries = LocationService.GetCachedCountries();
                else
                    countries = await new LocationService().GetCountriesAsync();
                // An empty or null country list returns before _loaded is set, so a later
                // LoadAsync call retries while the snapshot rows stay visible.
                if (countries == null || countries.Count == 0) return; // keep snapshot

                var favourites = ReadSet(Properties.Settings.Default.FavouriteCountries);
                var built = countries
                    .Where(c => c != null && !string.IsNullOrWhiteSpace(c.CountryName))
                    .Select(c => new ServerLocation
                    {
                        Name = c.CountryName.Trim(),
                        CountryCode = (c.CountryCode ?? "").Trim().ToUpperInvariant(),
                        IsFavourite = favourites.Contains(c.CountryName.Trim())
                    })
                    .ToList();

                // Merge snapshot latency BEFORE the sort so the rows come out
                // fastest-first across the whole set.
                foreach (var b in built)
                {
                    int ms;
                    if (lastMs.TryGetValue(b.Name, out ms)) b.Ms = ms;
                }

                // Rows painted from the snapshot are replaced outright, so countries that the SDK
                // no longer lists disappear here.
                All.Clear();
                foreach (var b in built) All.Add(b);
                _loaded = true;
                Sort();
                Raise();

                // Saving here runs before live latency arrives, so the file records the merged
                // snapshot values for the next cold start.
                SaveSnapshot();

                await MergeLatencyAsync();
                // The watch starts only once per process; a forced reload does not start it again.
                StartLatencyWatch();
            }
            catch { }
            finally { _loading = false; }
        }

        // One shared watcher: waits for the SDK (bounded), then per-item latency fills in
        // as the SDK measures. Safe against re-entry: the second caller sees
        // _latencyWatchStarted and does nothing.
        private static bool _latencyWatchStarted;

        private static void StartLatencyWatch()
        {
            if (_latencyWatchStarted) return;
            _latencyWatchStarted = true;
            // Deliberately NOT awaited: LoadAsync returns without waiting for the watcher.
            WatchLatencyAsync();
        }

        private static async Task WatchLatencyAsync()
        {
            try
            {
                // Give it until the SDK is actually ready (cap ~30s), so the very
                // first measurement already has a live engine to read.
                await Task.WhenAny(AtomHelper.SdkReady, Task.Delay(30_000));

                // Up to ~30s at 2.5s cadence — exits after two consecutive rounds
                // without new measured servers.
                var last = MeasuredCount();
                int quiet = 0;
                // At most 12 rounds of 2.5 s each, about 30 s. For example, if the measured count
                // goes 3, 7, 7, 7, the loop stops after the second round with no gain.
                for (int i = 0; i < 12 && quiet < 2; i++)
                {
                    await Task.Delay(2_500);
                    // The merge touches the bound collection, so it goes through the dispatcher;
                    // after the previous await this code may be on a pool thread.
                    await OnUiAsync(MergeLatencyAsync);
                    var n = MeasuredCount();
                    quiet = n > last ? 0 : quiet + 1;
                    last = n;
                }
            }
            catch { }
        }

        // Enumeration of and writes to the ObservableCollection happen ONLY on the UI
        // thread, since the collection is bound to the UI.
        private static Task OnUiAsync(Func<Task> work)
        {
            var d = Application.Current != null ? Application.Current.Dispatcher : null;
            // Without an Application, or when already on the UI thread, the work runs inline.
            // Invoke returns the inner Task, so the caller waits for the merge to finish, not only
            // for it to start.
            return (d == null || d.CheckAccess()) ? work() : d.Invoke(work);
        }

        private static int MeasuredCount()
        {
            int n = 0;
            foreach (var l in All) if (l.Ms > 0) n++;
            return n;
        }

        public static async Task MergeLatencyAsync()
        {
            Dictionary<string, int> ping = null;
            try
            {
                // The SDK read runs off the UI thread, and only the plain dictionary crosses back.
                // Names match ignoring case under ordinal rules, and zero or unparsable latencies
                // are dropped.
                ping = await Task.Run(() =>
                {
                    var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    var live = AtomHelper.GetOptimizedCountriesCached();
                    if (live != null)
                    {
                        foreach (var c in live)
                        {
                            if (c == null || string.IsNullOrWhiteSpace(c.Name)) continue;
                            int ms;
                            if (int.TryParse(Convert.ToString(c.Latency, CultureInfo.InvariantCulture),
                                             out ms) && ms > 0)
                                d[c.Name.Trim()] = ms;
                        }
                    }
                    return d;
                });
            }
            catch { return; }

            // No measured value for a name -> it keeps its snapshot latency.
            // Nothing measured at all (e.g. SDK not ready) -> no re-sort.
            if (ping == null || ping.Count == 0) return;

            foreach (var l in All)
            {
                int ms;
                // A row keeps its last latency when this round has no value for it, so values
                // never reset to unmeasured here.
                if (ping.TryGetValue(l.Name, out ms)) l.Ms = ms;
            }
            Sort();
            Raise();

            SaveSnapshot();
        }

        private static Dictionary<string, int> RestoreSnapshot()
        {
            // Only positive latencies are kept, so a row saved with Ms 0 restores as unmeasured.
            var ms = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            try
            {
                if (!File.Exists(SnapshotFile)) return ms;
                var rows = (JsonConvert.DeserializeObject<List<SnapshotRow>>(File.ReadAllText(SnapshotFile))
                            ?? new List<SnapshotRow>())
                           .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name))
                           .ToList();
                foreach (var r in rows)
                    if (r.Ms > 0) ms[r.Name] = r.Ms;

                // Paint the rows right away from the snapshot — no waiting on the SDK.
                if (All.Count == 0 && rows.Count > 0)
                {
                    var fav = ReadSet(Properties.Settings.Default.FavouriteCountries);
                    foreach (var r in rows)
                        All.Add(new ServerLocation
                        {
                            Name = r.Name,
                            CountryCode = r.CountryCode ?? "",
                            Ms = r.Ms,
                            IsFavourite = fav.Contains(r.Name)
                        });
                    Sort();
                    Raise();
                }
            }
            catch { }
            return ms;
        }

        /// <summary>Rows the connect page should be painted with — in memory once loaded,
        /// else the on-disk snapshot (synchronous read of a tiny file).</summary>
        public static int SnapshotCount()
        {
            try
            {
                if (All.Count > 0) return All.Count;
                if (!File.Exists(SnapshotFile)) return 0;
                var rows = JsonConvert.DeserializeObject<List<SnapshotRow>>(File.ReadAllText(SnapshotFile));
                return rows == null ? 0 : rows.Count(r => r != null && !string.IsNullOrWhiteSpace(r.Name));
            }
            catch { return 0; }
        }

        private static void SaveSnapshot()
        {
            try
            {
                var rows = All.Select(l => new SnapshotRow
                {
                    Name = l.Name,
                    CountryCode = l.CountryCode,
                    Ms = l.Ms
                }).ToList();
                // A failed write is swallowed, so the next start simply uses the older snapshot or
                // none.
                Directory.CreateDirectory(Path.GetDirectoryName(SnapshotFile));
                File.WriteAllText(SnapshotFile, JsonConvert.SerializeObject(rows));
            }
            catch { }
        }

        private static void Sort()
        {
            // Measured rows come first, fastest first, then unmeasured rows by name. For example,
            // 40, 12, 0 and 0 order as 12, 40, then the two unmeasured rows alphabetically.
            var sorted = All.OrderBy(l => l.Ms <= 0 ? 1 : 0)
                            .ThenBy(l => l.Ms > 0 ? l.Ms : int.MaxValue)
                            .ThenBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase)
                            .ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                int cur = All.IndexOf(sorted[i]);
                // Moving rows in place, rather than clearing and re-adding, keeps item identity
                // and selection in bound views. Earlier positions are already final, so each
                // IndexOf finds the item at i or later.
                if (cur != i) All.Move(cur, i);
            }
        }

        public enum Filter { All, Favourites, Under50 }

        /// <summary>Search + filter, input order already sorted by latency (Sort()). The search matches
        /// Name or CountryCode case-insensitively.</summary>
        public static List<ServerLocation> Query(string search, Filter filter)
        {
            IEnumerable<ServerLocation> q = All;
            var s = (search ?? "").Trim();
            if (s.Length > 0)
                q = q.Where(l => l.Name.IndexOf(s, StringComparison.CurrentCultureIgnoreCase) >= 0
                              || (l.CountryCode ?? "").IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
            if (filter == Filter.Favourites) q = q.Where(l => l.IsFavourite);
            else if (filter == Filter.Under50) q = q.Where(l => l.Ms > 0 && l.Ms <= 50);
            return q.ToList();
        }

        /// <summary>Fastest overall: minimum Ms where Ms > 0.</summary>
        public static ServerLocation Fastest() =>
            All.Where(l => l.Ms > 0).OrderBy(l => l.Ms).FirstOrDefault();

        /// <summary>Resolve a persisted/current country name to its row.
        /// Returns null when not found; callers decide the fallback.</summary>
        public static ServerLocation Find(string countryName)
        {
            if (string.IsNullOrWhiteSpace(countryName)) return null;
            var name = countryName.Trim();
            return All.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>Resolves the MRU list to rows; names that cannot be resolved
        /// are skipped.</summary>
        public static List<ServerLocation> Recents(int take) =>
            ReadList(Properties.Settings.Default.RecentCountries)
                .Select(Find).Where(l => l != null).Take(take).ToList();

        public static void ToggleFavourite(ServerLocation row)
        {
            if (row == null) return;
            row.IsFavourite = !row.IsFavourite;
            // The whole favourite set is rebuilt from rows in All, so a saved favourite whose
            // country is not currently listed is dropped on the next toggle.
            var packed = string.Join("|", All.Where(l => l.IsFavourite).Select(l => l.Name));
            Properties.Settings.Default.FavouriteCountries = packed;
            Save();
            Raise();
        }

        /// <summary>The 5-cap lives ONLY here.
        /// Raises Changed so the page's MRU row repaints.</summary>
        public static void PushRecent(string countryName)
        {
            if (string.IsNullOrWhiteSpace(countryName)) return;
            var name = countryName.Trim();
            var list = ReadList(Properties.Settings.Default.RecentCountries);
            // Case-insensitive removal prevents duplicates. For example, pushing "spain" onto
            // "Spain|France" gives "spain|France", capped at 5 names.
            list.RemoveAll(n => string.Equals(n, name, StringComparison.CurrentCultureIgnoreCase));
            list.Insert(0, name);
            Properties.Settings.Default.RecentCountries = string.Join("|", list.Take(MaxRecents));
            Save();
            Raise();
        }

        public static void SetCurrent(string countryName, ConnectPhase phase)
        {
            var name = (countryName ?? "").Trim();
            var state = phase == ConnectPhase.On ? "Connected"
                      : phase == ConnectPhase.Err ? "Unreachable"
                      : phase == ConnectPhase.Mid ? "Connecting…"
                      : "Selected";
            foreach (var l in All)
            {
                // An empty name clears the current marker on every row.
                bool cur = name.Length > 0
                    && string.Equals(l.Name, name, StringComparison.CurrentCultureIgnoreCase);
                l.StateText = cur ? state : "";
                l.IsCurrent = cur;
            }
        }

        private static void Save()
        {
            try { Properties.Settings.Default.Save(); } catch (Exception) { }
        }

        private static List<string> ReadList(string packed)
        {
            if (!string.IsNullOrWhiteSpace(packed))
                return packed.Split('|').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            return new List<string>();
        }

        private static HashSet<string> ReadSet(string packed) =>
            new HashSet<string>(ReadList(packed), StringComparer.CurrentCultureIgnoreCase);
    }
}
