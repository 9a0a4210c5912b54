namespace Lanratra.VPN.Networking
{
    /// <summary>
    /// One probe's outcome. Among successes a lower Priority wins, then a lower Score.
    /// </summary>
    public sealed class ProbeResult
    {
        public bool Ok { get; set; }

        public VpnProtocol Protocol { get; set; }

        /// <summary>Why the probe failed, or what answered.</summary>
        public string Reason { get; set; }

        public int Score { get; set; }

        /// <summary>Round trip in milliseconds.</summary>
        public int RttMs { get; set; }

        public int Priority { get; set; }
    }
}
