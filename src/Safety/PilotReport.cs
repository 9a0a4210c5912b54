using System;
using System.Collections.Generic;
using Lanratra.VPN.Models;

namespace Lanratra.VPN.Safety
{
    /// <summary>A check's row state. None and Pending are one value: the row has not started.</summary>
    public enum PilotCheckState { None, Pending = None, Running, Good, Warning, Bad, Skipped }

    /// <summary>What a Pilot report offers to turn on (PilotService.Perform).</summary>
    public enum PilotAction { None, Connect, WifiGuard, KillSwitch }

    /// <summary>One row of the Pilot check.</summary>
    public sealed class PilotCheck
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public PilotCheckState State { get; set; }
        public string Detail { get; set; }

        /// <summary>A snapshot for the progress handler; the check itself keeps changing.</summary>
        public PilotCheck Copy() => (PilotCheck)MemberwiseClone();
    }

    /// <summary>
    /// What one Pilot check measured and decided. PilotService's runner fills it in step by step.
    /// </summary>
    public sealed class PilotReport
    {
        public DateTime DateUtc { get; set; }
        public bool Quick { get; set; }
        public List<PilotCheck> Checks { get; set; } = new List<PilotCheck>();
        public List<PilotAction> Actions { get; set; } = new List<PilotAction>();

        public bool Online { get; set; }
        public string NetworkType { get; set; }
        public bool OnWifi { get; set; }
        public string WifiName { get; set; }
        public string WifiSecurity { get; set; }
        public bool WifiRisky { get; set; }
        public bool WifiWep { get; set; }
        public bool WifiUnreadable { get; set; }
        public bool WifiTrusted { get; set; }
        public bool CaptivePortal { get; set; }

        // 0 means not measured.
        public double WebMs { get; set; }
        public double DnsMs { get; set; }
        public bool StabilityMeasured { get; set; }
        public double PingMs { get; set; }
        public double JitterMs { get; set; }
        public double LossPercent { get; set; }
        public double DownloadMbps { get; set; }

        public ServerLocation BestLocation { get; set; }
        public string BestLocationName { get; set; }
        public int BestLatency { get; set; }

        public bool VpnConnected { get; set; }
        public bool WebsitesUnreachable { get; set; }
        public int Score { get; set; }
        public string Headline { get; set; }
        public string Summary { get; set; }
        public string Recommendation { get; set; }
        public string ProtocolName { get; set; }
        public string ProtocolReason { get; set; }

        /// <summary>
        /// The facts SafetyStore keeps from this check, under the keys PilotService reads back
        /// for Ask Pilot. Values that were not measured are left out rather than sent as 0.
        /// </summary>
        public Dictionary<string, object> Facts()
        {
            var facts = new Dictionary<string, object>
            {
                ["score"] = Score,
                ["headline"] = Headline,
                ["network"] = NetworkType,
                ["online"] = Online,
                ["captivePortal"] = CaptivePortal,
                ["vpnConnected"] = VpnConnected,
                ["recommendedProtocol"] = ProtocolName,
                ["protocolReason"] = ProtocolReason
            };
            if (OnWifi)
            {
                facts["wifiSecurity"] = WifiSecurity;
                facts["wifiTrusted"] = WifiTrusted;
            }
            if (DnsMs > 0) facts["dnsMs"] = Math.Round(DnsMs);
            if (WebMs > 0) facts["webResponseMs"] = Math.Round(WebMs);
            if (DownloadMbps > 0) facts["downloadMbps"] = Math.Round(DownloadMbps, 1);
            if (StabilityMeasured)
            {
                facts["pingMs"] = Math.Round(PingMs);
                facts["jitterMs"] = Math.Round(JitterMs);
                facts["packetLossPercent"] = Math.Round(LossPercent, 1);
            }
            if (!string.IsNullOrEmpty(BestLocationName) && BestLatency > 0)
            {
                facts["fastestLocationName"] = BestLocationName;
                facts["fastestLocationMs"] = BestLatency;
            }
            return facts;
        }
    }
}
