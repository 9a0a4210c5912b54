/*
 * Exercises the location data path against FakeBackend: LocationService fetches and caches
 * countries and cities, LocationsService turns them into searchable rows with favourites, recents
 * and latency, and DedicatedIpService, DataUsageTracker and UsageService read and report account
 * data. These services keep static state such as caches, the current token and Settings.Default,
 * so each test resets what it relies on before acting. The Backend collection makes these tests
 * run one after another with the other tests in that collection, which share the same state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Lanratra.VPN.Helpers;
using Lanratra.VPN.Properties;
using Lanratra.VPN.Services;
using Xunit;

namespace Lanratra.VPN.Tests
{
    [Collection("Backend")]
    public class LocationsTests
    {
        /// <summary>
        /// Four countries in unsorted order, one of them disabled; the tests expect only the three
        /// enabled ones, sorted by name.
        /// </summary>
        private const string Countries = "{\"countries\":[" +
            "{\"countryName\":\"Germany\",\"countryCode\":\"de\",\"isEnabled\":true}," +
            "{\"countryName\":\"Spain\",\"countryCode\":\"es\",\"isEnabled\":false}," +
            "{\"countryName\":\"Austria\",\"countryCode\":\"at\",\"isEnabled\":true}," +
            "{\"countryName\":\"Denmark\",\"countryCode\":\"dk\",\"isEnabled\":true}]}";

        [Fact]
        public async Task Backend_ListsEnabledCountriesAndCitiesByName_AndCachesThem()
        {
            // The country cache is static and outlives a test, so it is emptied first; otherwise
            // the request counts asserted below could be zero.
            LocationService.ClearCache();
            AuthTokenManager.CurrentToken = "tok";
            // FR answers 500, which checks that a failed city request gives an empty list rather
            // than an exception.
            using var api = new FakeBackend()
                .On("GET /locations/countries/windows", 200, Countries)
                .On("GET /locations/cities/windows/DE", 200,
                    "{\"cities\":[{\"cityName\":\"Munich\",\"isEnabled\":true},{\"cityName\":\"Berlin\",\"isEnabled\":true},{\"cityName\":\"Bonn\"}]}")
                .On("GET /locations/cities/windows/FR", 500, "{}");
            var service = new LocationService();

            var countries = await service.GetCountriesAsync();
            Assert.Equal(new[] { "Austria", "Denmark", "Germany" }, countries.Select(c => c.CountryName));
            // The token set above is sent with the Bearer scheme, and Single also proves the
            // countries took exactly one request.
            Assert.Equal("Bearer tok", api.Calls.Single().Authorization);
            await service.GetCountriesAsync();
            Assert.Single(api.Calls);   // served from the 24 h cache
            Assert.True(LocationService.AreCountriesCached());

            // Bonn has no isEnabled field and is dropped, so a missing flag counts as disabled;
            // the remaining cities come back sorted, Berlin before Munich.
            Assert.Equal(new[] { "Berlin", "Munich" }, (await service.GetCitiesAsync("DE")).Select(c => c.CityName));
            Assert.Empty(await service.GetCitiesAsync("FR"));

            LocationService.ClearCache();
            AuthTokenManager.CurrentToken = null;
            Assert.Empty(await service.GetCountriesAsync());   // signed out: nothing asked
            // The count of 3 is the countries fetch plus the DE and FR city fetches, so the
            // signed-out call added no request even though the cache had been cleared.
            Assert.Equal(3, api.Calls.Count);
        }

        [Fact]
        public async Task LocationList_SearchesFiltersFavouritesAndRecents()
        {
            LocationService.ClearCache();
            // Favourites are stored by name and matched ignoring case, so this lowercase entry
            // marks Germany.
            Settings.Default.FavouriteCountries = "germany";
            Settings.Default.RecentCountries = "";
            AuthTokenManager.CurrentToken = "tok";
            // The backend only lives for the load; everything asserted after it comes from what
            // LocationsService kept.
            using (new FakeBackend().On("GET /locations/countries/windows", 200, Countries))
                await LocationsService.LoadAsync(true);

            Assert.Equal(new[] { "Austria", "Denmark", "Germany" }, LocationsService.All.Select(l => l.Name));
            // Find trims and ignores case, and the country code is upper-cased from the backend's
            // lowercase value.
            var germany = LocationsService.Find(" GERMANY ");
            Assert.True(germany.IsFavourite);
            Assert.Equal("DE", germany.CountryCode);

            // "dk" matches Denmark through its code, not its name.
            Assert.Equal(new[] { "Denmark" }, LocationsService.Query("dk", LocationsService.Filter.All).Select(l => l.Name));
            // After trimming, "ma" is a substring of Denmark and Germany but not of Austria, so
            // names are matched by substring.
            Assert.Equal(new[] { "Denmark", "Germany" }, LocationsService.Query("  ma ", LocationsService.Filter.All).Select(l => l.Name));

            // Toggling adds Austria and removes Germany, and the setting is rewritten with display
            // names, leaving only Austria.
            LocationsService.ToggleFavourite(LocationsService.Find("Austria"));
            LocationsService.ToggleFavourite(germany);
            Assert.Equal("Austria", Settings.Default.FavouriteCountries);
            Assert.Equal(new[] { "Austria" }, LocationsService.Query("", LocationsService.Filter.Favourites).Select(l => l.Name));

            // Austria at 51 is excluded and Germany at exactly 50 is included; Denmark, never
            // measured, is left out of both Under50 and Fastest.
            LocationsService.Find("Austria").Ms = 51;
            germany.Ms = 50;
            Assert.Equal(new[] { "Germany" }, LocationsService.Query(null, LocationsService.Filter.Under50).Select(l => l.Name));
            Assert.Same(germany, LocationsService.Fastest());

            // Trace of the recents list, newest first and capped at five: a repeat ignoring case
            // moves to the front with its latest spelling, so "austria" replaces "Austria", and
            // pushing Y drops Germany off the end.
            foreach (var name in new[] { "Austria", "Germany", "austria", "Denmark", "Gone", "X", "Y" })
                LocationsService.PushRecent(name);
            Assert.Equal("Y|X|Gone|Denmark|austria", Settings.Default.RecentCountries);
            // Recents resolves stored names to locations and skips the ones that match none (Y, X,
            // Gone), so five entries yield two rows, and "austria" resolves to Austria.
            Assert.Equal(new[] { "Denmark", "Austria" }, LocationsService.Recents(5).Select(l => l.Name));
        }

        [Fact]
        public async Task CitiesSavedByTheLastRun_AreReadBackAndShownUnderTheirCountry()
        {
            // The cities file lives in the roaming application data folder, and each city is tied
            // to a country by its lowercase slug.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanratraVPN");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "cities_cache.json"),
                "[{\"Name\":\"Vienna\",\"CountrySlug\":\"at\"},{\"Name\":\"Graz\",\"CountrySlug\":\"at\"}]");
            AtomHelper.SetAtomManagerInstance(null);   // the start's file load
            // Waits up to 250 × 20 ms, about five seconds, for the background load to publish its
            // cities before the locations are built.
            for (int i = 0; i < 250 && AtomHelper.PeekCities() == null; i++) await Task.Delay(20);

            LocationService.ClearCache();
            AuthTokenManager.CurrentToken = "tok";
            using (new FakeBackend().On("GET /locations/countries/windows", 200, Countries))
                await LocationsService.LoadAsync(true);
            // Both cities attach to Austria through slug "at" and come back sorted; Germany gets
            // none because the file names no German city.
            Assert.Equal(new[] { "Graz", "Vienna" }, LocationsService.Find("Austria").Cities.Select(c => c.Name));
            Assert.False(LocationsService.Find("Germany").HasCities);
        }

        [Fact]
        public async Task DedicatedIp_RowReadsTheOfferAndTheOwnedAddress()
        {
            AuthTokenManager.CurrentToken = "tok";
            string body = "{\"data\":{\"offer\":{\"canBuy\":true,\"currency\":\"eur\",\"billingPeriod\":\"monthly\",\"price\":4.5}}}";
            // The handler reads body at call time, so each reassignment below changes the next
            // response without registering the route again.
            using var api = new FakeBackend().On("GET /dedicated-ip", _ => (200, body));

            Assert.True(await DedicatedIpService.RefreshAsync());
            Assert.Equal("Bearer tok", api.Calls.Single().Authorization);
            Assert.True(DedicatedIpService.ShowRow && DedicatedIpService.Available && !DedicatedIpService.HasIp);
            Assert.Equal("Get a Dedicated IP", DedicatedIpService.Title);
            // The offer's currency code, price and billing period become a symbol, a two-decimal
            // amount and a per-month suffix: eur, 4.5 and monthly give the expected line.
            Assert.Equal("€4.50/month", DedicatedIpService.Subline);

            body = "{\"data\":{\"offer\":{\"canBuy\":false,\"reason\":\"PAID_PLAN_REQUIRED\"}," +
                   "\"dedicatedIP\":{\"enabled\":true,\"ipAddress\":\"10.1.2.3\",\"country\":\"DE\",\"countryName\":\"Germany\",\"autoRenew\":true}}}";
            // An owned address wins over the offer: although canBuy is false, the row shows the
            // address and Available stays true.
            Assert.True(await DedicatedIpService.RefreshAsync());
            Assert.True(DedicatedIpService.HasIp && DedicatedIpService.Available);
            Assert.Equal("Dedicated IP (Germany) – 10.1.2.3", DedicatedIpService.Title);
            Assert.Equal("Only you use this IP", DedicatedIpService.Subline);

            body = "{\"data\":{\"offer\":{\"canBuy\":false,\"reason\":\"PAID_PLAN_REQUIRED\"},\"dedicatedIP\":null}}";
            Assert.True(await DedicatedIpService.RefreshAsync());
            // With neither an address nor a purchasable offer, Available is false and the title
            // comes from the offer's reason.
            Assert.False(DedicatedIpService.HasIp || DedicatedIpService.Available);
            Assert.Equal("Dedicated IP needs a paid plan", DedicatedIpService.Title);

            body = "not json";
            // Unparseable JSON makes RefreshAsync return false rather than throw.
            Assert.False(await DedicatedIpService.RefreshAsync());
            Assert.Equal("Dedicated IP needs a paid plan", DedicatedIpService.Title);   // last state kept
        }

        [Fact]
        public async Task DataUsage_KeepsTheLargerOfLocalAndBackend_AndReportsAgainstTheTrialCap()
        {
            AuthTokenManager.CurrentToken = "tok";
            decimal used = 1.2m;
            // used is concatenated into the JSON on every request, so changing it changes the next
            // reading.
            using var api = new FakeBackend()
                .On("GET /users/usage", _ => (200, "{\"success\":true,\"data\":{\"used\":" + used + ",\"limit\":5}}"))
                .On("PUT /users/usage", 200, "{\"success\":true}");
            var tracker = new DataUsageTracker();
            Settings.Default.CumulativeUsageGB = 2.5m;

            await tracker.RefreshUsageFromBackendAsync("tok");
            // The local 2.5 GB beats the backend's 1.2 GB; once used becomes 3.75 the backend
            // value wins, and the 500 below leaves 3.75 untouched.
            Assert.Equal(2.5m, tracker.CurrentUsageGB);
            used = 3.75m;
            await tracker.RefreshUsageFromBackendAsync("tok");
            Assert.Equal(3.75m, tracker.CurrentUsageGB);
            // Registering the same route again replaces its response.
            api.On("GET /users/usage", 500, "{}");
            await tracker.RefreshUsageFromBackendAsync("tok");
            Assert.Equal(3.75m, tracker.CurrentUsageGB);

            Assert.True(await new UsageService().UpdateUsageAsync("u1", 1.5m));
            var put = api.Calls.Last();
            // The expected PUT body fixes the field order and writes the limit as 5.0.
            Assert.Equal("{\"userId\":\"u1\",\"usage\":{\"used\":1.5,\"limit\":5.0}}", put.Body);
            Assert.Equal("Bearer tok", put.Authorization);
        }

        [Fact]
        public void DataUsage_CountsTunnelBytesFromABaseline_SavesEveryFifthReading_AndStopsATrialAtItsCap()
        {
            const long GB = 1024L * 1024 * 1024;
            var tracker = new DataUsageTracker();
            Settings.Default.CumulativeUsageGB = 4m;
            int raised = 0;
            tracker.DataLimitReached += (s, e) => raised++;

            tracker.UpdateStats(10 * GB, 0, isTrial: true);   // not tracking: ignored
            tracker.StartTracking();
            tracker.UpdateStats(7 * GB, 7 * GB, isTrial: true);   // baseline
            // Adds 0.25 GB to each total, 0.5 GB in all, which takes usage to 4.5 GB, still under
            // the cap, so nothing is raised.
            tracker.UpdateStats(7 * GB + GB / 4, 7 * GB + GB / 4, isTrial: true);
            Assert.Equal(0, raised);
            tracker.UpdateStats(GB / 2, 0, isTrial: true);   // totals fell: a new baseline
            // From the new baseline of 0.5 GB and 0 this adds 0.5 + 0.5 GB and reaches 5.5 GB,
            // past the trial cap, so the event fires; CurrentUsageGB still reads the saved 4
            // because only every fifth reading saves.
            tracker.UpdateStats(GB, GB / 2, isTrial: true);
            Assert.Equal(4m, tracker.CurrentUsageGB);
            Assert.Equal(1, raised);
            // The fifth tracked reading adds nothing but saves, so CurrentUsageGB jumps to 5.5,
            // and the event is not raised a second time.
            tracker.UpdateStats(GB, GB / 2, isTrial: true);
            Assert.Equal(5.5m, tracker.CurrentUsageGB);
            Assert.Equal(1, raised);
        }
    }
}
