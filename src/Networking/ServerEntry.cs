namespace Lanratra.VPN.Networking
{
    /// <summary>The server a protocol probe aims at.</summary>
    public sealed class ServerEntry
    {
        /// <summary>Host name or address.</summary>
        public string Host { get; set; }

        public int WireGuardPort { get; set; } = 51820;

        public int OpenVpnUdpPort { get; set; } = 1194;
    }
}
