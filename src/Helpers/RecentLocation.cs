/*
 * Plain property bag for one previously used location, with its connection time and flag data.
 */
using System;
using Newtonsoft.Json;

namespace Lanratra.VPN.Helpers
{
    public class RecentLocation
    {
        public string CountryName { get; set; }
        public string CountryCode { get; set; }
        public string ServerLocation { get; set; }
        public DateTime ConnectedAt { get; set; }
        public string FlagData { get; set; }
    }
}
