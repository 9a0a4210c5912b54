// Stand-in for the Atom VPN SDK, which no package registry serves (see the README).
// It opens no tunnel: a session is state kept in this process and reported through the
// events the program hooks, over a small fixed server list. Exit addresses come from the
// documentation range 203.0.113.0/24, one for each country.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Atom.Core.Models;
using Atom.SDK.Core;
using Atom.SDK.Core.Enumerations;
using Atom.SDK.Core.Models;

namespace Atom.SDK.Net
{
    public class AtomConfiguration
    {
        public AtomConfiguration(string secretKey, string serviceName, string applicationName, string tunnelName)
        {
            SecretKey = secretKey;
            ServiceName = serviceName;
            ApplicationName = applicationName;
            TunnelName = tunnelName;
        }

        public string SecretKey { get; }
        public string ServiceName { get; }
        public string ApplicationName { get; }
        public string TunnelName { get; }
        public bool PersistVPNDetails { get; set; }
    }

    public class AtomManager
    {
        // Country name, slug, round trip in ms, cities.
        private static readonly (string Name, string Slug, int Latency, string[] Cities)[] Servers =
        {
            ("United States", "us", 95, new[] { "New York", "Los Angeles" }),
            ("United Kingdom", "gb", 30, new[] { "London", "Manchester" }),
            ("Germany", "de", 25, new[] { "Frankfurt", "Berlin" }),
            ("Netherlands", "nl", 20, new[] { "Amsterdam" }),
            ("Singapore", "sg", 170, new[] { "Singapore" }),
            ("Japan", "jp", 220, new[] { "Tokyo" })
        };

        private static readonly (string Slug, string Name)[] Protocols =
        {
            ("WIREGUARD", "WireGuard"),
            ("UDP", "OpenVPN UDP"),
            ("TCP", "OpenVPN TCP")
        };

        private readonly object _gate = new object();
        private bool _initialized;
        private int _dial;
        private VPNStatus _status = VPNStatus.DISCONNECTED;
        private VPNState _state = VPNState.DISCONNECTED;
        private Location _location;

        private AtomManager()
        {
        }

        public event EventHandler<AtomInitializedEventArgs> AtomInitialized;
        public event EventHandler<ConnectedEventArgs> Connected;
        public event EventHandler<DisconnectedEventArgs> Disconnected;
        public event EventHandler<DialErrorEventArgs> DialError;
        public event EventHandler<StateChangedEventArgs> StateChanged;
#pragma warning disable CS0067 // never raised here: one process, nothing to install, no redial of its own
        public event EventHandler<ErrorEventArgs> SDKAlreadyInitialized;
        public event EventHandler<ErrorEventArgs> AtomDependenciesMissing;
        public event EventHandler<ErrorEventArgs> Redialing;
#pragma warning restore CS0067

        public Credentials Credentials { get; set; }

        /// <summary>Folder for the SDK's log file.</summary>
        public string LogPath { get; set; }

        /// <summary>True while a dial is in progress.</summary>
        public bool IsBusy
        {
            get { lock (_gate) return _status == VPNStatus.CONNECTING; }
        }

        public VPNState VPNConnectionState
        {
            get { lock (_gate) return _state; }
        }

        /// <summary>Returns the manager at once; AtomInitialized follows on a worker, since
        /// callers hook it after this returns.</summary>
        public static AtomManager Initialize(AtomConfiguration configuration)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            var manager = new AtomManager();
            // In this stub, initialization always reports success after a fixed delay and never
            // reads the secret key. The Atom SDK uses that key to initialize and can report a
            // failed start through the event's Exception.
            Task.Run(async () =>
            {
                await Task.Delay(500).ConfigureAwait(false);
                lock (manager._gate) manager._initialized = true;
                manager.Log("Initialized for " + configuration.ApplicationName);
                manager.AtomInitialized?.Invoke(manager, new AtomInitializedEventArgs { IsInitializedSuccessfully = true });
            });
            return manager;
        }

        public VPNStatus GetCurrentVPNStatus()
        {
            lock (_gate) return _status;
        }

        /// <summary>Starts a dial and returns; StateChanged, then Connected or DialError follow
        /// on a worker.</summary>
        public void Connect(VPNProperties properties)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            int dial;
            lock (_gate)
            {
                if (_status != VPNStatus.DISCONNECTED)
                    throw new InvalidOperationException("5104 An earlier connection attempt is still active.");
                dial = ++_dial;
                _status = VPNStatus.CONNECTING;
                _state = VPNState.CONNECTING;
                _location = null;
            }
            Log("Dial " + dial + ": " + (properties.Country?.Name ?? "dedicated server") + " over " + properties.Protocol?.ProtocolSlug);
            Task.Run(() => DialAsync(dial, properties));
        }

        public void Disconnect() => Stop(false);

        public void Cancel() => Stop(true);

        /// <summary>Lifts kill switch rules; this stand-in sets none.</summary>
        public Task DisableIKS()
        {
            Log("Kill switch rules cleared");
            return Task.CompletedTask;
        }

        public Location GetConnectedLocation()
        {
            lock (_gate) return _location;
        }

        public List<Protocol> GetProtocols() =>
            Protocols.Select(p => new Protocol { Name = p.Name, ProtocolSlug = p.Slug }).ToList();

        public List<Country> GetCountries() => Enumerable.Range(0, Servers.Length).Select(CountryAt).ToList();

        public List<Country> GetCountriesForSmartDialing() => GetCountries();

        /// <summary>Countries, nearest first.</summary>
        public List<Country> GetOptimizedCountries() => GetCountries().OrderBy(c => c.Latency).ToList();

        public Country GetRecommendedCountry() => GetOptimizedCountries().First();

        public List<City> GetCities() =>
            Servers.SelectMany(s => s.Cities.Select(c => new City { Name = c, CountrySlug = s.Slug })).ToList();

        public List<Channel> GetChannels() => new List<Channel>();

        private async Task DialAsync(int dial, VPNProperties properties)
        {
            await Task.Delay(200).ConfigureAwait(false);
            if (!Advance(dial, VPNState.CONNECTING)) return;
            StateChanged?.Invoke(this, new StateChangedEventArgs { State = VPNState.CONNECTING });

            AtomException failure = Check(properties, out Location location);
            if (failure != null)
            {
                if (!Finish(dial, null)) return;
                Log("Dial " + dial + " failed: " + failure.ErrorCode + " " + failure.ErrorMessage);
                DialError?.Invoke(this, new DialErrorEventArgs(failure));
                return;
            }

            string slug = properties.Protocol.ProtocolSlug;
            if (string.Equals(slug, "UDP", StringComparison.OrdinalIgnoreCase) || string.Equals(slug, "TCP", StringComparison.OrdinalIgnoreCase))
            {
                if (!Advance(dial, VPNState.OpenVpnLaunch)) return;
                StateChanged?.Invoke(this, new StateChangedEventArgs { State = VPNState.OpenVpnLaunch });
            }

            await Task.Delay(800).ConfigureAwait(false);
            if (!Finish(dial, location)) return;
            Log("Dial " + dial + " connected, exit address " + location.Ip);
            Connected?.Invoke(this, new ConnectedEventArgs());
        }

        // What the service would refuse; otherwise the location the session exits at.
        private AtomException Check(VPNProperties properties, out Location location)
        {
            location = null;
            lock (_gate)
            {
                if (!_initialized) return new AtomException(5120, "The SDK is still initializing.");
            }

            // Here credentials are only checked for being present, so any non-empty username and
            // password pass. With the Atom SDK, the VPN service refuses a dial whose credentials
            // are wrong.
            Credentials credentials = Credentials;
            if (credentials == null || string.IsNullOrEmpty(credentials.Username) || string.IsNullOrEmpty(credentials.Password))
                return new AtomException(5109, "Authentication failed: no VPN credentials were set.");

            string slug = properties.Protocol?.ProtocolSlug;
            if (!Protocols.Any(p => string.Equals(p.Slug, slug, StringComparison.OrdinalIgnoreCase)))
                return new AtomException(5030, "Protocol not found: " + slug);

            if (properties.DedicatedServers != null)
            {
                DedicatedDNS server = properties.DedicatedServers.FirstOrDefault(d => d != null && !string.IsNullOrWhiteSpace(d.Host));
                if (server == null) return new AtomException(5030, "No dedicated server was given.");
                location = new Location { Ip = server.Ip };
                return null;
            }

            Country wanted = properties.Country;
            int index = wanted == null ? -1 : Array.FindIndex(Servers, s =>
                string.Equals(s.Slug, wanted.CountrySlug, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s.Name, wanted.Name, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return new AtomException(5030, "Country not found: " + wanted?.Name);
            location = new Location { Ip = "203.0.113." + (10 + index), Country = CountryAt(index) };
            return null;
        }

        // Moves a dial that is still current to the given state.
        private bool Advance(int dial, VPNState state)
        {
            lock (_gate)
            {
                if (dial != _dial || _status != VPNStatus.CONNECTING) return false;
                _state = state;
                return true;
            }
        }

        // Ends a dial that is still current: connected at the location, or back to idle.
        private bool Finish(int dial, Location location)
        {
            lock (_gate)
            {
                if (dial != _dial || _status != VPNStatus.CONNECTING) return false;
                _status = location == null ? VPNStatus.DISCONNECTED : VPNStatus.CONNECTED;
                _state = location == null ? VPNState.DISCONNECTED : VPNState.CONNECTED;
                _location = location;
                return true;
            }
        }

        // Ends the session or the dial in progress; Disconnected follows on a worker.
        private void Stop(bool cancelled)
        {
            lock (_gate)
            {
                _dial++;
                _status = VPNStatus.DISCONNECTED;
                _state = VPNState.DISCONNECTED;
                _location = null;
            }
            Log(cancelled ? "Cancelled" : "Disconnected");
            Task.Run(() => Disconnected?.Invoke(this, new DisconnectedEventArgs { Cancelled = cancelled }));
        }

        private static Country CountryAt(int index) =>
            new Country { Name = Servers[index].Name, CountrySlug = Servers[index].Slug, Latency = Servers[index].Latency };

        private void Log(string line)
        {
            string folder = LogPath;
            if (string.IsNullOrEmpty(folder)) return;
            try
            {
                lock (_gate) System.IO.File.AppendAllText(System.IO.Path.Combine(folder, "AtomSDK.log"), DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
