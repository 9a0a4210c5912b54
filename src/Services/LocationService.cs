/*
 * Fetches the enabled VPN countries, and the enabled cities of one country, from the backend API
 * with a bearer token, and keeps them in static caches shared by every instance for 24 hours. Each
 * lookup first returns a fresh cached list if there is one; otherwise it sends an authenticated
 * GET, keeps only enabled entries sorted by name, and stores them with a timestamp. On a
 * non-success status or any exception it falls back to whatever is cached, however old, and
 * otherwise to an empty list, so callers get a list rather than an exception. The static helpers
 * read or reset the country cache without a request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Lanratra.VPN.Models;

namespace Lanratra.VPN.Services
{
    public class LocationService
    {
        private readonly HttpClient _httpClient;
        private readonly AuthService _authService;

        // Cache for countries and cities
        private static List<VpnCountryData> _cachedCountries = null;
        /// <summary>
        /// Starting at DateTime.MinValue makes the first freshness check fail, since Now minus
        /// MinValue is far longer than 24 hours.
        /// </summary>
        private static DateTime _countriesCacheTimestamp = DateTime.MinValue;
        private static readonly TimeSpan CacheValidTime = TimeSpan.FromHours(24);

        // Separate cache by countryCode for cities
        private static Dictionary<string, List<VpnCityData>> _cachedCities = new();
        /// <summary>
        /// Keyed by the same country code as _cachedCities and written together with it. The
        /// default string comparer is case-sensitive, so "de" and "DE" are cached as separate
        /// entries.
        /// </summary>
        private static Dictionary<string, DateTime> _citiesCacheTimestamps = new();

        private string BASE_URL => ApiConfig.ApiBaseUrl;
        private const string DEVICE_TYPE = "windows"; // Specific for VPN service
        private const string TAG = "[LocationService]";
        
        public LocationService()
        {
            _httpClient = ApiClient.Http;
            _authService = new AuthService();
        }

        public LocationService(AuthService authService)
        {
            _httpClient = ApiClient.Http;
            _authService = authService;
        }

        // GetCountriesAsync - Returns enabled countries sorted by name, with caching
        public async Task<List<VpnCountryData>> GetCountriesAsync()
        {
            try
            {
                // Return cached data if available and fresh
                if (_cachedCountries != null && (DateTime.Now - _countriesCacheTimestamp) < CacheValidTime)
                {
                    return _cachedCountries;
                }

                var token = AuthTokenManager.CurrentToken;
                // Without a token this returns an empty list even when a stale cache exists,
                // because a stale cache is used only after a failed request.
                if (string.IsNullOrEmpty(token))
                {
                    return new List<VpnCountryData>();
                }

                var request = new HttpRequestMessage(HttpMethod.Get, $"{BASE_URL}/locations/countries/{DEVICE_TYPE}");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var response = await _httpClient.SendAsync(request);
                // Runs on every response, successful or not, before the status code is inspected.
                SessionGuard.HandleIfUnauthorized(response, "LocationService");

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var countriesResponse = JsonConvert.DeserializeObject<VpnCountriesApiResponse>(responseContent);

                    // A successful body with no country array returns empty but leaves the old
                    // cache and timestamp untouched, unlike GetCitiesAsync, which caches the empty
                    // result.
                    if (countriesResponse?.Countries != null)
                    {
                        // Filter enabled countries and sort by name
                        var enabledCountries = countriesResponse.Countries
                            .Where(c => c.IsEnabled)
                            .OrderBy(c => c.CountryName)
                            .ToList();

                        // Cache the result
                        _cachedCountries = enabledCountries;
                        _countriesCacheTimestamp = DateTime.Now;

                        return enabledCountries;
                    }

                    return new List<VpnCountryData>();
                }
                else
                {
                    await response.Content.ReadAsStringAsync();

                    // Return cached or empty list
                    if (_cachedCountries != null)
                    {
                        return _cachedCountries;
                    }

                    return new List<VpnCountryData>();
                }
            }
            catch (Exception)
            {
                // Return cached if available
                if (_cachedCountries != null)
                {
                    return _cachedCountries;
                }
                return new List<VpnCountryData>();
            }
        }

        // GetCitiesAsync - Returns enabled cities for a specific country, sorted by name, with caching by countryCode
        public async Task<List<VpnCityData>> GetCitiesAsync(string countryCode)
        {
            try
            {
                // This early return also keeps a null key away from the dictionaries, whose
                // lookups throw on null, including the lookup in the catch block.
                if (string.IsNullOrEmpty(countryCode))
                {
                    return new List<VpnCityData>();
                }

                // Return cached data for this country if available and fresh
                if (_cachedCities.ContainsKey(countryCode) && 
                    _citiesCacheTimestamps.ContainsKey(countryCode) &&
                    (DateTime.Now - _citiesCacheTimestamps[countryCode]) < CacheValidTime)
                {
                    return _cachedCities[countryCode];
                }

                var token = AuthTokenManager.CurrentToken;
                if (string.IsNullOrEmpty(token))
                {
                    return new List<VpnCityData>();
                }

                var request = new HttpRequestMessage(HttpMethod.Get, $"{BASE_URL}/locations/cities/{DEVICE_TYPE}/{countryCode}");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var response = await _httpClient.SendAsync(request);
                SessionGuard.HandleIfUnauthorized(response, "LocationService");

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var citiesResponse = JsonConvert.DeserializeObject<VpnCitiesApiResponse>(responseContent);

                    if (citiesResponse?.Cities != null)
                    {
                        // Filter enabled cities and sort by name
                        var enabledCities = citiesResponse.Cities
                            .Where(c => c.IsEnabled)
                            .OrderBy(c => c.CityName)
                            .ToList();

                        // Cache the result for this country
                        _cachedCities[countryCode] = enabledCities;
                        _citiesCacheTimestamps[countryCode] = DateTime.Now;

                        return enabledCities;
                    }

                    // A missing city array is cached as an empty list for 24 hours, so later calls
                    // for that country return empty without a request until it expires or
                    // ClearCache runs.
                    var emptyList = new List<VpnCityData>();
                    _cachedCities[countryCode] = emptyList;
                    _citiesCacheTimestamps[countryCode] = DateTime.Now;
                    return emptyList;
                }
                else
                {
                    await response.Content.ReadAsStringAsync();

                    // Return cached for this country or empty list
                    if (_cachedCities.ContainsKey(countryCode))
                    {
                        return _cachedCities[countryCode];
                    }

                    return new List<VpnCityData>();
                }
            }
            catch (Exception)
            {
                // Return cached if available
                if (_cachedCities.ContainsKey(countryCode))
                {
                    return _cachedCities[countryCode];
                }
                return new List<VpnCityData>();
            }
        }

        // Static methods for cache management
        public static void ClearCache()
        {
            // Because the fields are static, this resets the cache for every instance; the next
            // call to each getter then goes to the server.
            _cachedCountries = null;
            _countriesCacheTimestamp = DateTime.MinValue;
            _cachedCities.Clear();
            _citiesCacheTimestamps.Clear();
        }

        public static bool AreCountriesCached()
        {
            // The same 24-hour test that GetCountriesAsync uses, answered without a request.
            return _cachedCountries != null && 
                   (DateTime.Now - _countriesCacheTimestamp) < CacheValidTime;
        }

        public static List<VpnCountryData> GetCachedCountries()
        {
            // Returns the cached list even when it is stale, and a new empty list when nothing has
            // been cached.
            return _cachedCountries ?? new List<VpnCountryData>();
        }
    }
}
