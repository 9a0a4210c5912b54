using System.Collections.Generic;

namespace Lanratra.VPN.Models
{
    /// <summary>
    /// Reply of GET /locations/countries/{device}. LocationService keeps only the enabled
    /// countries.
    /// </summary>
    public class VpnCountriesApiResponse
    {
        public List<VpnCountryData> Countries { get; set; }
    }

    public class VpnCountryData
    {
        public string CountryName { get; set; }
        public string CountryCode { get; set; }
        public bool IsEnabled { get; set; }
    }

    /// <summary>
    /// Reply of GET /locations/cities/{device}/{countryCode}.
    /// </summary>
    public class VpnCitiesApiResponse
    {
        public List<VpnCityData> Cities { get; set; }
    }

    public class VpnCityData
    {
        public string CityName { get; set; }
        public bool IsEnabled { get; set; }
    }
}
