// Stand-in for the Atom VPN SDK, which no package registry serves (see the README).
// Plain data types with public setters and parameterless constructors where the program
// caches them as JSON; only the members the program uses.
using System.Collections.Generic;

namespace Atom.Core.Models
{
    public class Country
    {
        public string Name { get; set; }
        public string CountrySlug { get; set; }
        /// <summary>Round trip in milliseconds; 0 when not measured.</summary>
        public int Latency { get; set; }
    }

    public class City
    {
        public string Name { get; set; }
        public string CountrySlug { get; set; }
    }

    public class Protocol
    {
        public string Name { get; set; }
        public string ProtocolSlug { get; set; }
    }

    public class Channel
    {
    }
}

namespace Atom.SDK.Core.Models
{
    using Atom.Core.Models;

    public class VPNProperties
    {
        public VPNProperties(Country country, Protocol protocol)
        {
            Country = country;
            Protocol = protocol;
        }

        public VPNProperties(List<DedicatedDNS> dedicatedServers, Protocol protocol)
        {
            DedicatedServers = dedicatedServers;
            Protocol = protocol;
        }

        public Country Country { get; }
        public List<DedicatedDNS> DedicatedServers { get; }
        public Protocol Protocol { get; }
        public Protocol SecondaryProtocol { get; set; }
        public Protocol TertiaryProtocol { get; set; }
        public bool EnableProtocolSwitch { get; set; }
        public bool UseFailover { get; set; }
        public bool EnableDNSLeakProtection { get; set; }
        public bool EnableIPv6LeakProtection { get; set; }
        /// <summary>Internet kill switch.</summary>
        public bool EnableIKS { get; set; }
    }

    public class DedicatedDNS
    {
        public DedicatedDNS(string host, Protocol protocol, string ip)
        {
            Host = host;
            Protocol = protocol;
            Ip = ip;
        }

        public string Host { get; }
        public Protocol Protocol { get; }
        public string Ip { get; }
    }

    public class Credentials
    {
        public Credentials(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; }
        public string Password { get; }
    }

    public class Location
    {
        public string Ip { get; set; }
        public Country Country { get; set; }
    }
}

namespace Atom.SDK.Core.Enumerations
{
    /// <summary>Session status; each state has both spellings, with one value.</summary>
    public enum VPNStatus
    {
        DISCONNECTED = 0,
        Disconnected = DISCONNECTED,
        CONNECTING = 1,
        Connecting = CONNECTING,
        CONNECTED = 2,
        Connected = CONNECTED,
        RECONNECTING = 3,
        Reconnecting = RECONNECTING
    }

    /// <summary>Dial progress; DISCONNECTED and Idle both mean not dialling.</summary>
    public enum VPNState
    {
        DISCONNECTED = 0,
        Idle = DISCONNECTED,
        CONNECTING = 1,
        OpenVpnLaunch = 2,
        CONNECTED = 3
    }
}
