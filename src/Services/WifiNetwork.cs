namespace Lanratra.VPN.Services
{
    /// <summary>How the Wi-Fi is locked, from netsh's authentication and cipher lines.</summary>
    public enum WifiSecurity
    {
        Unknown,
        Open,
        Wep,
        Personal,
        Enterprise,
    }

    /// <summary>The Wi-Fi the PC is on, as read by WifiAutoConnect.Parse.</summary>
    public class WifiNetwork
    {
        public bool OnWifi { get; set; }

        /// <summary>Null when Windows withholds the name.</summary>
        public string Ssid { get; set; }

        /// <summary>On Wi-Fi, but the name is withheld (usually the location permission).</summary>
        public bool NameHidden { get; set; }

        public WifiSecurity Security { get; set; }

        public string Authentication { get; set; }

        public string Cipher { get; set; }

        /// <summary>netsh pointed at the location privacy setting.</summary>
        public bool LocationBlocked { get; set; }

        /// <summary>Open or WEP: people nearby can read traffic that isn't encrypted.</summary>
        public bool IsRisky => Security == WifiSecurity.Open || Security == WifiSecurity.Wep;

        /// <summary>
        /// The security as a label that opens a sentence, Pilot's own wording, e.g.
        /// "Password protected (WPA2)".
        /// </summary>
        public string SecurityText => Lanratra.VPN.Safety.PilotService.SecurityLabel(this);

        /// <summary>
        /// The same label as it reads after "“name”: ", e.g. "password protected (WPA2)"; WEP keeps
        /// its capitals.
        /// </summary>
        public string SecurityPhrase
        {
            get
            {
                string text = SecurityText;
                return Security == WifiSecurity.Wep ? text : char.ToLowerInvariant(text[0]) + text.Substring(1);
            }
        }
    }
}
