/*
 * Wraps one static AtomManager from the SDK behind helpers for start-up, location lists,
 * credentials, connect and disconnect, and diagnostic text. The location lists live in static
 * fields guarded by _cacheLock. SetAtomManagerInstance fills them from JSON files in the user's
 * application-data folder on a worker. PreloadLocationDataAsync refreshes them from the SDK and
 * writes them back to disk. The Cached getters answer from memory and fall back to a live SDK call
 * while their field is null. Disconnect paths set ExpectingDisconnect before stopping the tunnel
 * and bound their waits with timeouts, and the Describe methods gather SDK, service, registry and
 * adapter state for logging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Atom.Core.Models;
using Atom.SDK.Core;
using Atom.SDK.Core.Enumerations;
using Atom.SDK.Core.Models;
using Atom.SDK.Net;
using Lanratra.VPN.Models;

namespace Lanratra.VPN.Helpers
{
    internal static class AtomHelper
    {
        /// <summary>
        /// Becomes true once countries and protocols are in memory, from disk or from the SDK;
        /// nothing here resets it, and once it is true PreloadLocationDataAsync returns without
        /// fetching. It is read and written under _cacheLock.
        /// </summary>
        private static bool _isLocationDataPreloaded = false;

        /// <summary>
        /// The SDK instance these helpers work through, replaced by SetAtomManagerInstance or
        /// either Initialize overload; methods that can run on workers copy it into a local before
        /// use.
        /// </summary>
        internal static AtomManager AtomManagerInstance { get; set; }

        /// <summary>
        /// Used for the SDK configuration, the ServiceController status query and the registry key
        /// under Services, so all three refer to the same service.
        /// </summary>
        internal const string AtomServiceName = "AtomSDKService";

        // Set by any path that deliberately drops the tunnel (disconnect *or* cancel) so the
        // Disconnected event can tell an intentional teardown apart from an unexpected drop.
        internal static bool ExpectingDisconnect;

        // The SDK instance whose initialization events are already hooked.
        private static AtomManager _watchedManager;

        // Cached location data to avoid slow lazy fetches during connection.
        private static readonly object _cacheLock = new object();
        /// <summary>
        /// A null list means not loaded yet, and the Cached getters then ask the SDK. An empty list
        /// loaded from disk is returned as it is, except for cities, where GetCitiesCached treats
        /// empty as missing.
        /// </summary>
        private static List<Protocol> _cachedProtocols;
        private static List<Country> _cachedCountries;
        private static List<Country> _cachedSmartCountries;
        private static List<Country> _cachedOptimizedCountries;
        /// <summary>
        /// Time in UTC of the last non-empty optimized fetch; it is only compared when
        /// _cachedOptimizedCountries is non-null.
        /// </summary>
        private static DateTime _optimizedCountriesAt;
        private static List<City> _cachedCities;
        /// <summary>
        /// Newest first and capped at ten by UpdateRecentLocationCache; persisted to its own file
        /// as indented JSON, apart from the other lists.
        /// </summary>
        private static List<RecentLocation> _cachedRecentLocations;
        /// <summary>
        /// Every cache file sits in one folder under the roaming application-data path, and these
        /// paths are computed once, when the class is first used.
        /// </summary>
        private static readonly string AppDataFolder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanratraVPN");
        private static readonly string RecentLocationsFile = System.IO.Path.Combine(
            AppDataFolder, "recent_locations.json");
        private static readonly string CountriesCacheFile = System.IO.Path.Combine(
            AppDataFolder, "countries_cache.json");
        private static readonly string SmartCountriesCacheFile = System.IO.Path.Combine(
            AppDataFolder, "smart_countries_cache.json");
        private static readonly string ProtocolsCacheFile = System.IO.Path.Combine(
            AppDataFolder, "protocols_cache.json");
        private static readonly string CitiesCacheFile = System.IO.Path.Combine(
            AppDataFolder, "cities_cache.json");

        internal static Task SdkInitialization { get; set; }

        // Set from the SDK's own events (SDKAlreadyInitialized, AtomDependenciesMissing, and
        // AtomInitialized failing). Surfaced to the user by DescribeSdkProblemForUser.
        internal static string SdkProblem { get; private set; }

        // Completes once the SDK reports that it has initialized successfully.
        internal static Task SdkReady => _sdkReady.Task;
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiters of SdkReady from running inline inside the
        /// SDK's event callback. TrySetResult makes repeated completions harmless, and the source
        /// is never replaced, so once ready it stays ready.
        /// </summary>
        private static readonly TaskCompletionSource<bool> _sdkReady =
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Handlers are attached only when a different instance arrives, so passing the same
        /// manager again does not stack duplicate handlers. Passing null clears AtomManagerInstance
        /// but leaves _watchedManager as it was.
        /// </summary>
        internal static void SetAtomManagerInstance(AtomManager atomManager)
        {
            // The SDK's initialization events are hooked once per SDK instance.
            if (atomManager != null && !ReferenceEquals(atomManager, _watchedManager))
            {
                _watchedManager = atomManager;
                try
                {
                    // The event's Message is preferred, then the exception's ErrorMessage; if both
                    // are null the text simply ends after the colon, because concatenating null
                    // adds nothing.
                    atomManager.SDKAlreadyInitialized += (_, e) =>
                        SdkProblem = "SDK already running in another process: " + (e?.Message ?? e?.Exception?.ErrorMessage);
                    atomManager.AtomDependenciesMissing += (_, e) =>
                        SdkProblem = "SDK dependencies missing: " + e?.Exception?.ErrorCode + " " + e?.Exception?.ErrorMessage;
                    atomManager.AtomInitialized += (_, e) =>
                    {
                        // A failed initialization only records text and leaves _sdkReady pending,
                        // so SdkReady completes on success or through ClearSdkProblem, never on
                        // failure.
                        if (e == null) return;
                        if (e.IsInitializedSuccessfully)
                        {
                            // Success wipes any problem text set earlier by the other two
                            // handlers.
                            SdkProblem = null;
                            _sdkReady.TrySetResult(true);
                        }
                        else
                            SdkProblem = "SDK failed to initialize: " + e.Exception?.ErrorCode + " " + e.Exception?.ErrorMessage;
                    };
                }
                catch (Exception) { }

                // Point the SDK's logs at a folder under the user's application data.
                try
                {
                    var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanratraVPN", "Logs", "AtomSDK");
                    // CreateDirectory does nothing when the folder already exists; any failure
                    // here only means LogPath is not set.
                    Directory.CreateDirectory(logFolder);
                    atomManager.LogPath = logFolder;
                }
                catch (Exception) { }
            }

            // Assigned even for null or an already-watched instance. The disk load is queued on
            // the thread pool on every call and not awaited, so the caches may still be null when
            // this returns.
            AtomManagerInstance = atomManager;
            Task.Run(() => LoadCachedDataFromFiles());
        }

        /// <summary>
        /// Holds _cacheLock for the whole load, so the getters block until disk reading ends. Files
        /// are read in order, and each field changes only if its file exists and is non-blank.
        /// </summary>
        private static void LoadCachedDataFromFiles()
        {
            lock (_cacheLock)
            {
                try
                {
                    // Created up front so the folder exists before anything writes a cache file
                    // into it.
                    Directory.CreateDirectory(AppDataFolder);

                    ReadCacheFile(CountriesCacheFile, ref _cachedCountries);
                    ReadCacheFile(SmartCountriesCacheFile, ref _cachedSmartCountries);
                    ReadCacheFile(ProtocolsCacheFile, ref _cachedProtocols);
                    ReadCacheFile(CitiesCacheFile, ref _cachedCities);

                    // Runs after the list files and catches its own errors, so when reached it
                    // leaves the recent list non-null even if its file is bad.
                    LoadRecentLocationsFromFile();

                    // Preloaded is set only when both countries and protocols came from disk, so
                    // PreloadLocationDataAsync then skips the SDK fetch entirely. Smart countries
                    // and cities may still be null at that point.
                    if (_cachedCountries != null && _cachedProtocols != null)
                    {
                        _isLocationDataPreloaded = true;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Its one caller, PreloadLocationDataAsync, holds _cacheLock, so the lists are not swapped
        /// by this class while they are written. Each non-null list overwrites its file as compact
        /// JSON, a null list leaves the old file in place, and the first failing write skips the
        /// rest. Optimized countries and recent locations are not written here.
        /// </summary>
        private static void SaveLocationDataToCache()
        {
            try
            {
                Directory.CreateDirectory(AppDataFolder);

                if (_cachedCountries != null)
                {
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(_cachedCountries, Newtonsoft.Json.Formatting.None);
                    File.WriteAllText(CountriesCacheFile, json);
                }

                if (_cachedSmartCountries != null)
                {
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(_cachedSmartCountries, Newtonsoft.Json.Formatting.None);
                    File.WriteAllText(SmartCountriesCacheFile, json);
                }

                if (_cachedProtocols != null)
                {
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(_cachedProtocols, Newtonsoft.Json.Formatting.None);
                    File.WriteAllText(ProtocolsCacheFile, json);
                }

                if (_cachedCities != null)
                {
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(_cachedCities, Newtonsoft.Json.Formatting.None);
                    File.WriteAllText(CitiesCacheFile, json);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates the SDK instance directly, with no event hooks and no cache load; SdkProblem and
        /// SdkReady react only to instances passed through SetAtomManagerInstance.
        /// </summary>
        internal static void Initialize(AtomConfiguration atomConfiguration)
        {
            AtomManagerInstance = AtomManager.Initialize(atomConfiguration);
        }

        internal static void Initialize(string secretKey)
        {
            // Builds the configuration from the secret key, the service name and two fixed
            // app-name strings.
            AtomManagerInstance = AtomManager.Initialize(new AtomConfiguration(secretKey, AtomServiceName, "LanratraVPN", "LanratraVPN"));
        }

        /// <summary>
        /// Fetches the four lists from the SDK on a worker, outside the lock, then stores them,
        /// reloads recent locations and writes the lists to disk in one locked step. An exception
        /// in any fetch abandons the whole refresh: earlier caches stay, the flag stays unset, and
        /// the error is swallowed, so the returned task does not fault.
        /// </summary>
        internal static async Task PreloadLocationDataAsync()
        {
            await Task.Run(() =>
            {
                try
                {
                    lock (_cacheLock)
                    {
                        // Returns when the data already counts as preloaded or there is no SDK
                        // instance yet. The lock is released before the slow SDK calls, so the
                        // getters stay responsive during the fetch.
                        if (_isLocationDataPreloaded || AtomManagerInstance == null)
                            return;
                    }

                    // Captured once so all four fetches use the same instance even if
                    // AtomManagerInstance is replaced meanwhile.
                    var manager = AtomManagerInstance;

                    var protocols = manager.GetProtocols();

                    var countries = manager.GetCountries();

                    var smartCountries = manager.GetCountriesForSmartDialing();

                    var cities = manager.GetCities();

                    lock (_cacheLock)
                    {
                        _cachedProtocols = protocols;
                        _cachedCountries = countries;
                        _cachedSmartCountries = smartCountries;
                        _cachedCities = cities;

                        // Replaces the in-memory recent list with the file's contents, then writes
                        // the freshly fetched lists to disk.
                        LoadRecentLocationsFromFile();
                        SaveLocationDataToCache();

                        // Set even if a file write failed, because SaveLocationDataToCache
                        // swallows its own errors.
                        _isLocationDataPreloaded = true;
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Reads one cache file into target; a missing or blank file leaves target as it is.
        /// </summary>
        private static void ReadCacheFile<T>(string path, ref List<T> target)
        {
            if (!File.Exists(path)) return;
            try
            {
                var json = File.ReadAllText(path);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    // Valid JSON replaces target outright; a file holding the literal null leaves
                    // target null.
                    target = Newtonsoft.Json.JsonConvert.DeserializeObject<List<T>>(json);
                }
            }
            catch (Newtonsoft.Json.JsonException)
            {
                // A file that cannot be parsed is deleted, so the next save rewrites
                // it instead of failing on every start. Read or IO errors are not
                // caught here; they fall through to the caller's catch, which abandons
                // the rest of the load.
                try { File.Delete(path); } catch { }
            }
        }

        /// <summary>
        /// Leaves _cachedRecentLocations non-null on every path: a missing, blank, unparsable or
        /// unreadable file yields an empty list, and unparsable content also deletes the file. Both
        /// callers hold _cacheLock.
        /// </summary>
        private static void LoadRecentLocationsFromFile()
        {
            try
            {
                if (File.Exists(RecentLocationsFile))
                {
                    var json = File.ReadAllText(RecentLocationsFile);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        try
                        {
                            // The ?? covers a file whose JSON is the literal null.
                            _cachedRecentLocations = Newtonsoft.Json.JsonConvert.DeserializeObject<List<RecentLocation>>(json) ?? new List<RecentLocation>();
                        }
                        catch (Newtonsoft.Json.JsonException)
                        {
                            try { File.Delete(RecentLocationsFile); } catch { }
                            _cachedRecentLocations = new List<RecentLocation>();
                        }
                    }
                    else
                    {
                        _cachedRecentLocations = new List<RecentLocation>();
                    }
                }
                else
                {
                    _cachedRecentLocations = new List<RecentLocation>();
                }
            }
            catch (Exception)
            {
                _cachedRecentLocations = new List<RecentLocation>();
            }
        }

        /// <summary>
        /// Returns the cached list itself, so callers share it with the cache. Before anything is
        /// cached it calls the SDK outside the lock and does not store the result, so each such
        /// call fetches again; with no manager the result is null.
        /// </summary>
        internal static List<Protocol> GetProtocolsCached()
        {
            lock (_cacheLock)
            {
                if (_cachedProtocols != null)
                    return _cachedProtocols;
            }

            var manager = AtomManagerInstance;
            return manager?.GetProtocols();
        }

        /// <summary>
        /// Same pattern as GetProtocolsCached: the shared list when cached, otherwise an uncached
        /// SDK call or null.
        /// </summary>
        internal static List<Country> GetCountriesCached()
        {
            lock (_cacheLock)
            {
                if (_cachedCountries != null)
                    return _cachedCountries;
            }

            var manager = AtomManagerInstance;
            return manager?.GetCountries();
        }

        /// <summary>
        /// Same pattern again, for the SDK's smart-dialing country list.
        /// </summary>
        internal static List<Country> GetSmartCountriesCached()
        {
            lock (_cacheLock)
            {
                if (_cachedSmartCountries != null)
                    return _cachedSmartCountries;
            }

            var manager = AtomManagerInstance;
            return manager?.GetCountriesForSmartDialing();
        }

        internal static List<Country> GetOptimizedCountriesCached()
        {
            // Fetched lazily and kept for a minute; an empty or failed fetch keeps the last list.
            lock (_cacheLock)
            {
                // Example: a list stored 40 s ago is returned as it is; at 65 s the age exceeds
                // the minute and the SDK is asked again.
                if (_cachedOptimizedCountries != null
                    && (DateTime.UtcNow - _optimizedCountriesAt) < TimeSpan.FromMinutes(1))
                    return _cachedOptimizedCountries;
            }

            // Runs outside the lock, with exceptions swallowed; a missing manager also leaves
            // fetched null.
            List<Country> fetched = null;
            try { fetched = AtomManagerInstance?.GetOptimizedCountries(); } catch (Exception) { }

            lock (_cacheLock)
            {
                // Only a non-empty result replaces the list and restarts the minute. Otherwise the
                // stale list, or null if none was ever fetched, is returned, and the next call
                // fetches again.
                if (fetched != null && fetched.Count > 0)
                {
                    _cachedOptimizedCountries = fetched;
                    _optimizedCountriesAt = DateTime.UtcNow;
                }
                return _cachedOptimizedCountries;
            }
        }

        /// <summary>Country pre-selected on the home screen.</summary>
        internal static Country GetRecommendedCountry()
        {
            try
            {
                // Neither SDK answer is cached here; a recommended country with an empty name
                // counts as none.
                var recommended = AtomManagerInstance?.GetRecommendedCountry();
                if (recommended != null && !string.IsNullOrEmpty(recommended.Name))
                    return recommended;
                // Fall back to the first of the optimized list.
                var optimized = AtomManagerInstance?.GetOptimizedCountries();
                if (optimized != null && optimized.Count > 0)
                    return optimized.First();
                return null;
            }
            catch (Exception)
            {
                // An exception from either SDK call gives the same null as finding no country.
                return null;
            }
        }

        internal static List<RecentLocation> GetRecentLocationsCached()
        {
            lock (_cacheLock)
            {
                // Returns the live list once one exists; only before the first load does a caller
                // get a new empty list.
                return _cachedRecentLocations ?? new List<RecentLocation>();
            }
        }

        internal static RecentLocation GetMostRecentLocationCached()
        {
            lock (_cacheLock)
            {
                // Null before the first load or when the list is empty; otherwise the newest
                // entry, since updates insert at index 0.
                return _cachedRecentLocations?.FirstOrDefault();
            }
        }

        internal static bool IsLocationDataPreloaded()
        {
            lock (_cacheLock)
            {
                return _isLocationDataPreloaded;
            }
        }

        /// <summary>
        /// Moves the country to the front: entries with the same name, compared case-insensitively,
        /// are removed first, so reconnecting to a country moves it instead of adding a duplicate.
        /// Then the list is trimmed and saved, all under _cacheLock.
        /// </summary>
        internal static void UpdateRecentLocationCache(string countryName, string countryCode, string serverLocation = null)
        {
            lock (_cacheLock)
            {
                if (_cachedRecentLocations == null)
                {
                    _cachedRecentLocations = new List<RecentLocation>();
                }

                _cachedRecentLocations.RemoveAll(r => r.CountryName.Equals(countryName, StringComparison.OrdinalIgnoreCase));

                // ServerLocation falls back to the country name; FlagData receives the country
                // code, and ConnectedAt uses local time.
                var newRecent = new RecentLocation
                {
                    CountryName = countryName,
                    CountryCode = countryCode,
                    ServerLocation = serverLocation ?? countryName,
                    ConnectedAt = DateTime.Now,
                    FlagData = countryCode
                };

                _cachedRecentLocations.Insert(0, newRecent);

                // Example: with ten entries, inserting a new country gives eleven, and Take(10)
                // drops the oldest at the end. ToList makes a new list, so one returned earlier by
                // GetRecentLocationsCached no longer sees later updates.
                if (_cachedRecentLocations.Count > 10)
                {
                    _cachedRecentLocations = _cachedRecentLocations.Take(10).ToList();
                }

                SaveRecentLocationsToFile();
            }
        }

        /// <summary>
        /// Overwrites the file with indented JSON of the current list. Failures are swallowed, so
        /// memory and disk can differ until the next save; its one caller holds _cacheLock.
        /// </summary>
        private static void SaveRecentLocationsToFile()
        {
            try
            {
                var directory = Path.GetDirectoryName(RecentLocationsFile);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var json = Newtonsoft.Json.JsonConvert.SerializeObject(_cachedRecentLocations, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(RecentLocationsFile, json);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Inputs for ValidateConnection: IsAutoCredMode chooses whether only UUID is checked or
        /// the username and password pair.
        /// </summary>
        internal static string UUID { get; set; }
        internal static string Username { get; set; }
        internal static string Password { get; set; }
        internal static bool IsAutoCredMode { get; set; }

        /// <summary>
        /// In auto-credential mode it only checks UUID and does not touch the SDK. In the other
        /// mode, when both fields are present, it also assigns built credentials to
        /// AtomManagerInstance, which must then be set. No message is set when the result is valid.
        /// </summary>
        internal static ResponseValidation ValidateConnection()
        {
            ResponseValidation responseValidation = new ResponseValidation();
            bool missingCredentials;
            if (IsAutoCredMode)
            {
                missingCredentials = string.IsNullOrEmpty(UUID);
                if (missingCredentials)
                    responseValidation.Message = "UUID is required for generating vpn credentials to connect VPN.";
            }
            else
            {
                missingCredentials = string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password);
                if (!missingCredentials)
                {
                    // Reseller credentials: lower-case the username but pass the password through verbatim.
                    AtomManagerInstance.Credentials = AtomHelper.BuildVpnCredentials(Username, Password);
                }
                else
                {
                    responseValidation.Message = "Username & Password is required for connecting VPN.";
                }
            }
            responseValidation.IsValid = !missingCredentials;

            return responseValidation;
        }

        /// <summary>
        /// Needs AtomManagerInstance to be set, since it is used without a null check; the
        /// properties go to the SDK unchanged.
        /// </summary>
        internal static void Connect(VPNProperties properties)
        {
            AtomManagerInstance.Connect(properties);
        }

        internal static void Disconnect()
        {
            // The flag is raised before the SDK call, so a Disconnected event raised during the
            // call already sees the teardown as intended.
            ExpectingDisconnect = true;
            AtomManagerInstance.Disconnect();
        }

        // Current SDK-side status without throwing; null if the SDK is unavailable. Use this
        // rather than reading AtomManagerInstance.GetCurrentVPNStatus() directly so an SDK that
        // hasn't finished initializing can never crash the status poll.
        internal static VPNStatus? TryGetStatus()
        {
            try { return AtomManagerInstance?.GetCurrentVPNStatus(); }
            catch { return null; }
        }

        // The user-facing explanation when the SDK could not initialize. Null when it
        // initialized fine, so the connect button can switch itself back on.
        internal static string DescribeSdkProblemForUser()
        {
            // Matches the prefix written by the SDKAlreadyInitialized handler; every other
            // problem, including missing dependencies and failed initialization, gets the generic
            // message.
            if (SdkProblem == null) return null;
            if (SdkProblem.StartsWith("SDK already running", StringComparison.Ordinal))
                return "Lanratra VPN is already running for another Windows user on this PC. Close it there and try again.";
            return "Lanratra could not start its VPN engine on this PC. Restart the PC, or reinstall Lanratra if it keeps happening.";
        }

        // SDK and network state for the log. Both parts are read on workers and capped at
        // 3 seconds, so a stuck service query can never hang the caller.
        internal static string DescribeSdkHealth()
        {
            // LongRunning gives each probe a dedicated thread rather than a thread-pool worker, so
            // a probe that hangs does not tie up the pool.
            var nowTask = Task.Factory.StartNew(DescribeSdkHealthNow,
                TaskCreationOptions.LongRunning);
            var networkTask = Task.Factory.StartNew(DescribeNetworkState,
                TaskCreationOptions.LongRunning);
            // WaitAny on the single combined task is a bounded wait that, unlike Wait, does not
            // throw when a probe faults; it returns after both finish or after 3000 ms. Probes
            // still running carry on, and their results are dropped.
            Task.WaitAny(new Task[] { Task.WhenAll(nowTask, networkTask) }, 3000);
            // Status is checked rather than Result, so an unfinished or faulted probe yields
            // fallback text instead of blocking or throwing; the SDK fallback still reports
            // SdkProblem, which needs no SDK call.
            var sdkPart = nowTask.Status == TaskStatus.RanToCompletion
                ? nowTask.Result
                : "the SDK did not answer within 3 s (service or its local link may be hung), problem=" + (SdkProblem ?? "none");
            var networkPart = networkTask.Status == TaskStatus.RanToCompletion
                ? networkTask.Result : "network state not read within 3 s";
            return sdkPart + ", " + networkPart;
        }

        // The part of DescribeSdkHealth that can hang: the SDK's own state and busy flag,
        // the service status and the registry read of its registration.
        private static string DescribeSdkHealthNow()
        {
            // Each read below is wrapped on its own, so one failure becomes a "? message" field
            // while the others are still reported.
            var manager = AtomManagerInstance;
            if (manager == null) return "no SDK instance";
            string state, busy, serviceState, binary;
            try { state = manager.VPNConnectionState.ToString(); }
            catch (Exception ex) { state = "? " + ex.Message; }
            try { busy = manager.IsBusy.ToString(); }
            catch (Exception ex) { busy = "? " + ex.Message; }
            try
            {
                // The controller is disposed after reading; a service that is not installed throws
                // and is reported as "?" with its message.
                using (var sc = new ServiceController(AtomServiceName))
                    serviceState = sc.Status.ToString();
            }
            catch (Exception ex) { serviceState = "? " + ex.Message; }
            binary = DescribeServiceBinary();
            // TryGetStatus adds one more SDK call here and swallows its own errors.
            return "status=" + (TryGetStatus()?.ToString() ?? "unknown") + ", state=" + state +
                   ", busy=" + busy + ", service=" + serviceState + ", binary=" + binary +
                   ", problem=" + (SdkProblem ?? "none");
        }

        // Adapter and service state the SDK cannot see: whether the TAP adapter is actually up,
        // whether WireGuard/Wintun adapters exist, whether another tunnel is up, and which
        // tunnel services are running.
        internal static string DescribeNetworkState()
        {
            string netPart;
            try
            {
                // The TAP and WireGuard/Wintun counts are reported as up/total; for example, two
                // TAP adapters with one up give "tap=1/2".
                int tapUp = 0, tapCount = 0, wgUp = 0, wgCount = 0;
                var otherVpnUp = new System.Collections.Generic.List<string>();
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    string description = nic.Description ?? string.Empty;
                    bool isUp = nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up;
                    // Branch order matters: a TAP or WireGuard/Wintun adapter is never listed as
                    // another VPN even if its description also contains VPN or Tunnel, and other
                    // adapters are listed only while up.
                    if (description.IndexOf("TAP-Windows", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        tapCount++;
                        if (isUp) tapUp++;
                    }
                    else if (description.IndexOf("WireGuard", StringComparison.OrdinalIgnoreCase) >= 0
                             || description.IndexOf("Wintun", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        wgCount++;
                        if (isUp) wgUp++;
                    }
                    else if (isUp && (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ppp
                        || description.IndexOf("VPN", StringComparison.OrdinalIgnoreCase) >= 0
                        || description.IndexOf("Tunnel", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        // Someone else's tunnel up, e.g. a second VPN client.
                        otherVpnUp.Add(description);
                    }
                }
                netPart = "tap=" + tapUp + "/" + tapCount + ", wgAdapters=" + wgUp + "/" + wgCount
                    + ", otherVpnUp=" + (otherVpnUp.Count == 0 ? "none" : string.Join("; ", otherVpnUp));
            }
            catch (Exception ex)
            {
                netPart = "adapters=? " + ex.Message;
            }
            // The service scan runs outside the adapter try and catches its own errors, so it is
            // still reported when the adapter scan fails.
            var tunSessions = RunningTunnelServices();
            string svcPart = "tunnelServices=" + (tunSessions.Count == 0 ? "none" : string.Join(",", tunSessions));
            return netPart + ", " + svcPart;
        }

        // Which executable the service is registered to run, reduced to whose it is.
        internal static string DescribeServiceBinary()
        {
            try
            {
                // Reads the service's entry under the local machine hive; a missing key gives
                // null, which the ?. turns into "not registered".
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\" + AtomServiceName))
                {
                    var imagePath = key?.GetValue("ImagePath") as string;
                    if (string.IsNullOrWhiteSpace(imagePath)) return "not registered";
                    // An ImagePath containing this folder segment is reported as Lanratra. Any
                    // other path is reported with its surrounding quotes trimmed.
                    return imagePath.IndexOf(@"\LanratraVPN\", StringComparison.OrdinalIgnoreCase) >= 0
                        ? "Lanratra"
                        : "another app: " + imagePath.Trim('"');
                }
            }
            catch (Exception ex)
            {
                // Registry errors, such as denied access, are reported as text rather than thrown.
                return "? " + ex.Message;
            }
        }

        // Disconnects and waits, within a deadline, for the SDK to report it is down. A stuck
        // service call or a missed completion event can no longer hang the caller: whatever
        // happens, the deadline caps the wait. Returns true when the SDK was already down or
        // the disconnect completed in time.
        internal static async Task<bool> DisconnectAndWaitAsync(int timeoutMs, Func<bool> resendAllowed = null, bool force = false)
        {
            // The core counts timeoutMs only for its event waits. The outer race adds 2000 ms of
            // slack for the status read and the stop call, which run before those waits and are
            // otherwise unbounded.
            var work = DisconnectAndWaitCoreAsync(timeoutMs, resendAllowed, force);
            var finished = await Task.WhenAny(work, Task.Delay(timeoutMs + 2000)).ConfigureAwait(false);
            // On timeout the core keeps running in the background and false is returned; Result is
            // read only after IsFaulted is ruled out, so a failed core also gives false.
            return finished == work && !work.IsFaulted && work.Result;
        }

        /// <summary>
        /// Flow: read the status, subscribe before sending the stop, wait, check, re-send once,
        /// wait again, then fall back to a last status read. Example: timeoutMs 20000 gives a first
        /// wait of 5000 and a second of 15000; timeoutMs 6000 gives 3000 and 3000.
        /// </summary>
        private static async Task<bool> DisconnectAndWaitCoreAsync(int timeoutMs, Func<bool> resendAllowed, bool force)
        {
            var manager = AtomManagerInstance;
            // No SDK instance counts as already disconnected.
            if (manager == null) return true;

            var status = await Task.Run(() => TryGetStatus()).ConfigureAwait(false);
            // With force, a stop is sent even when the SDK reports DISCONNECTED, and SendStop then
            // calls Cancel, since that status is routed there.
            if (status == VPNStatus.DISCONNECTED && !force) return true;

            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<DisconnectedEventArgs> onDisconnected = (s, e) => done.TrySetResult(true);
            manager.Disconnected += onDisconnected;
            try
            {
                ExpectingDisconnect = true;
                if (!await Task.Run(() => SendStop(manager, status)).ConfigureAwait(false))
                {
                    // When both Disconnect and Cancel threw, the flag is lowered so a later drop
                    // is not taken as intentional, and the status alone decides the result.
                    ExpectingDisconnect = false;
                    return TryGetStatus() == VPNStatus.DISCONNECTED;
                }

                int firstWait = Math.Min(timeoutMs / 2, 5000);
                // Returning from inside try still runs the finally, which removes the handler.
                if (await Task.WhenAny(done.Task, Task.Delay(firstWait)).ConfigureAwait(false) == done.Task)
                    return true;

                var current = TryGetStatus();
                if (current == VPNStatus.DISCONNECTED) return true;

                // One re-send partway through, when the tunnel still looks up or its state is unknown.
                if (!current.HasValue || current == VPNStatus.CONNECTED
                    || current == VPNStatus.CONNECTING || current == VPNStatus.RECONNECTING)
                {
                    // A null status means it could not be read; any other status gets no second
                    // stop. A null resendAllowed permits the re-send, and this one runs on the
                    // current thread rather than through Task.Run.
                    if (resendAllowed == null || resendAllowed())
                        SendStop(manager, current);
                }

                if (await Task.WhenAny(done.Task, Task.Delay(timeoutMs - firstWait)).ConfigureAwait(false) == done.Task)
                    return true;
                return TryGetStatus() == VPNStatus.DISCONNECTED;
            }
            finally
            {
                // Removed on every exit path, so later disconnects never touch this call's
                // completion source.
                manager.Disconnected -= onDisconnected;
            }
        }

        // Sends a stop without waiting for it to complete; the status read and the stop are
        // each capped so this can be called where blocking is not allowed.
        internal static bool SendStopNow()
        {
            // Returns false when there is no instance, when the SDK already reports DISCONNECTED,
            // or when the stop fails. If the status read takes over 1000 ms, the stop is sent
            // blindly with a null status, which routes to Disconnect, and is given 2000 ms.
            var manager = AtomManagerInstance;
            if (manager == null) return false;

            var statusTask = Task.Run(() => TryGetStatus());
            if (!statusTask.Wait(1000))
            {
                ExpectingDisconnect = true;
                var stopTask = Task.Run(() => SendStop(manager, null));
                // Result is read only after Wait returns true, so it cannot block here.
                return stopTask.Wait(2000) && stopTask.Result;
            }

            var status = statusTask.Result;
            // Already down: nothing is sent and ExpectingDisconnect is left unchanged.
            if (status == VPNStatus.DISCONNECTED) return false;
            ExpectingDisconnect = true;
            return SendStop(manager, status);
        }

        /// <summary>
        /// Completes SdkReady even without a successful initialization event, which releases
        /// anything awaiting it.
        /// </summary>
        internal static void ClearSdkProblem()
        {
            SdkProblem = null;
            _sdkReady.TrySetResult(true);
        }

        /// <summary>
        /// Any adapter whose description contains TAP-Windows counts, up or not. If the adapter
        /// list cannot be read the answer is true, so a failed check never reports the adapter as
        /// missing.
        /// </summary>
        internal static bool HasTapAdapter()
        {
            try
            {
                return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Any(nic => (nic.Description ?? string.Empty).IndexOf("TAP-Windows", StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Case-insensitive match against exactly two slugs; null or anything else gives false.
        /// </summary>
        internal static bool IsOpenVpnSlug(string slug)
        {
            return string.Equals(slug, "UDP", StringComparison.OrdinalIgnoreCase)
                || string.Equals(slug, "TCP", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Busy needs both the connection state and the status to show something other than
        /// disconnected; no instance, an unreadable state or an unknown status counts as not busy.
        /// </summary>
        internal static bool IsSdkStillBusy()
        {
            var manager = AtomManagerInstance;
            if (manager == null) return false;

            VPNState state;
            try { state = manager.VPNConnectionState; }
            catch { return false; }

            var status = TryGetStatus();
            return state != VPNState.DISCONNECTED && status.HasValue && status != VPNStatus.DISCONNECTED;
        }

        /// <summary>
        /// Never throws: an error while listing services returns whatever matches were collected
        /// before it.
        /// </summary>
        internal static List<string> RunningTunnelServices()
        {
            var running = new List<string>();
            try
            {
                foreach (var service in ServiceController.GetServices())
                {
                    using (service)
                    {
                        // Only services named LanratraVPN_ followed by digits only are counted.
                        // Each ServiceController is disposed whether it matched or not.
                        if (Regex.IsMatch(service.ServiceName, @"^LanratraVPN_\d+$")
                            && service.Status == ServiceControllerStatus.Running)
                            running.Add(service.ServiceName);
                    }
                }
            }
            catch
            {
            }
            return running;
        }

        internal static Credentials BuildVpnCredentials(string username, string password)
        {
            // The username is trimmed and lower-cased with the invariant culture, and null becomes
            // empty; the password passes unchanged, null included. Example: " User01 " becomes
            // "user01".
            return new Credentials((username ?? string.Empty).Trim().ToLowerInvariant(), password);
        }

        // Cancels a dial in progress, disconnects an established tunnel; falls back to Cancel
        // if Disconnect throws.
        private static bool SendStop(AtomManager manager, VPNStatus? status)
        {
            // DISCONNECTED is routed to Cancel as well as CONNECTING; a null status or any other
            // status, such as CONNECTED or RECONNECTING, goes to Disconnect.
            try
            {
                if (status == VPNStatus.CONNECTING || status == VPNStatus.DISCONNECTED)
                    manager.Cancel();
                else
                    manager.Disconnect();
                return true;
            }
            catch
            {
                // Returns false only when Cancel also throws; true means the call was accepted,
                // not that the tunnel is already down.
                try
                {
                    manager.Cancel();
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Raises the intentional-teardown flag first, as Disconnect does, then cancels through the
        /// SDK.
        /// </summary>
        internal static void Cancel()
        {
            ExpectingDisconnect = true;
            AtomManagerInstance.Cancel();
        }

        /// <summary>
        /// Each Register method attaches to the instance current at the time; a handler stays on
        /// the old instance if it is later replaced, and registering twice adds the handler twice.
        /// </summary>
        internal static void RegisterConnectedEvent(EventHandler<ConnectedEventArgs> onConnected)
        {
            AtomManagerInstance.Connected += onConnected;
        }

        internal static void RegisterDisconnectedEvent(EventHandler<DisconnectedEventArgs> onDisconnected)
        {
            AtomManagerInstance.Disconnected += onDisconnected;
        }

        internal static void RegisterDialErrorEvent(EventHandler<DialErrorEventArgs> onDialError)
        {
            AtomManagerInstance.DialError += onDialError;
        }

        internal static void RegisterStateChangedEvent(EventHandler<StateChangedEventArgs> onStateChanged)
        {
            AtomManagerInstance.StateChanged += onStateChanged;
        }

        internal static void RegisterRedialingEvent(EventHandler<Atom.SDK.Core.ErrorEventArgs> onRedial)
        {
            AtomManagerInstance.Redialing += onRedial;
        }

        /// <summary>
        /// GetProtocols, GetCountries and GetSmartCountries are aliases for the Cached getters, so
        /// they return the shared cached list when there is one.
        /// </summary>
        internal static List<Protocol> GetProtocols()
        {
            return GetProtocolsCached();
        }

        internal static List<Country> GetCountries()
        {
            return GetCountriesCached();
        }

        internal static List<Country> GetSmartCountries()
        {
            return GetSmartCountriesCached();
        }

        /// <summary>
        /// Always asks the SDK and never reads or fills the cache; any failure, including a missing
        /// instance, shows a warning through Notify and returns null.
        /// </summary>
        internal static List<City> GetCities()
        {
            try
            {
                return AtomManagerInstance.GetCities();
            }
            catch (Exception ex)
            {
                Notify.Warn("VPN", "Could not reach the server list", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Treats an empty cached list as missing. The SDK fallback runs while _cacheLock is held,
        /// so other cache readers wait for it, and its result is not stored; a failure yields an
        /// empty list after the warning.
        /// </summary>
        internal static List<City> GetCitiesCached()
        {
            lock (_cacheLock)
            {
                if (_cachedCities != null && _cachedCities.Count > 0)
                    return _cachedCities;
                return GetCities() ?? new List<City>();
            }
        }

        /// <summary>The cached countries, or null before they are loaded; never asks the SDK.</summary>
        internal static List<Country> PeekCountries()
        {
            lock (_cacheLock)
            {
                return _cachedCountries;
            }
        }

        /// <summary>The cached cities, or null before they are loaded; never asks the SDK.</summary>
        internal static List<City> PeekCities()
        {
            lock (_cacheLock)
            {
                return _cachedCities;
            }
        }

        /// <summary>
        /// Always a live SDK call, since channels have no cache here; errors show a warning and
        /// return null.
        /// </summary>
        internal static List<Channel> GetChannels()
        {
            try
            {
                return AtomManagerInstance.GetChannels();
            }
            catch (Exception ex)
            {
                Notify.Warn("VPN", "Could not reach the server list", ex.Message);
                return null;
            }
        }
    }
}
