using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanratra.VPN.Services;
using Newtonsoft.Json;

namespace Lanratra.VPN.Safety
{
    /// <summary>The Safety section's saved state.</summary>
    public sealed class SafetyData
    {
        /// <summary>The member agreed to let Pilot (the cloud assistant) see their questions and links.</summary>
        [JsonProperty("smarterPilot")]
        public bool SmarterPilot { get; set; }

        /// <summary>The consent question was answered, either way.</summary>
        [JsonProperty("smarterPilotAsked")]
        public bool SmarterPilotAsked { get; set; }

        [JsonProperty("lastCheckUtc")]
        public DateTime? LastCheckUtc { get; set; }

        /// <summary>The last Pilot check's facts (PilotReport.Facts).</summary>
        [JsonProperty("lastFacts")]
        public Dictionary<string, object> LastFacts { get; set; }

        /// <summary>Wi-Fi names Wi-Fi Guard leaves alone.</summary>
        [JsonProperty("trustedNetworks")]
        public List<string> TrustedNetworks { get; set; } = new List<string>();

        /// <summary>Protected sessions that end within the last 7 days, oldest first.</summary>
        [JsonProperty("sessions")]
        public List<ProtectedSession> Sessions { get; set; } = new List<ProtectedSession>();
    }

    public sealed class ProtectedSession
    {
        [JsonProperty("startUtc")]
        public DateTime StartUtc { get; set; }

        [JsonProperty("endUtc")]
        public DateTime EndUtc { get; set; }
    }

    /// <summary>
    /// Keeps SafetyData in the app's data folder and records the time spent connected, from the
    /// state ConnectionStateService publishes, for the Safety page's week figures. Pages change
    /// Data and call Save; Changed tells the others.
    /// </summary>
    public static class SafetyStore
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LanratraVPN", "safety.json");

        private static readonly TimeSpan Week = TimeSpan.FromDays(7);
        private static readonly object Gate = new object();
        private static ProtectedSession _open;
        private static DateTime _writtenUtc;

        public static SafetyData Data { get; private set; } = Load();

        public static event EventHandler Changed;

        /// <summary>
        /// Loading the store starts the recorder. A session already running is counted from its
        /// real start, so time is not lost when the store is first used mid-session.
        /// </summary>
        static SafetyStore()
        {
            try
            {
                ConnectionStateService.Changed += (s, e) => Record(
                    ConnectionStateService.State == ConnectPhase.On, ConnectionStateService.SecondsConnected, DateTime.UtcNow);
                Record(ConnectionStateService.State == ConnectPhase.On, ConnectionStateService.SecondsConnected, DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                VpnLog.Write("Safety couldn't watch the connection: " + ex.Message, "Warning");
            }
        }

        private static SafetyData Load()
        {
            SafetyData data = null;
            try
            {
                if (File.Exists(FilePath)) data = JsonConvert.DeserializeObject<SafetyData>(File.ReadAllText(FilePath));
            }
            catch (Exception ex)
            {
                VpnLog.Write("Safety settings couldn't be read, starting fresh: " + ex.Message, "Warning");
            }
            data = data ?? new SafetyData();
            data.TrustedNetworks = data.TrustedNetworks ?? new List<string>();
            data.Sessions = data.Sessions ?? new List<ProtectedSession>();
            return data;
        }

        public static void Save()
        {
            Write();
            Changed?.Invoke(null, EventArgs.Empty);
        }

        private static void Write()
        {
            try
            {
                string json;
                lock (Gate)
                {
                    // Sessions that ended more than a week ago no longer count anywhere.
                    DateTime from = DateTime.UtcNow - Week;
                    Data.Sessions.RemoveAll(s => s.EndUtc < from && s != _open);
                    json = JsonConvert.SerializeObject(Data, Formatting.Indented);
                    _writtenUtc = DateTime.UtcNow;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, json);
            }
            catch (Exception ex)
            {
                VpnLog.Write("Safety settings couldn't be saved: " + ex.Message, "Warning");
            }
        }

        /// <summary>Keeps a finished Pilot check's facts as the last check.</summary>
        public static void SaveCheck(Dictionary<string, object> facts)
        {
            Data.LastFacts = facts;
            Data.LastCheckUtc = DateTime.UtcNow;
            Save();
        }

        /// <summary>Wi-Fi names are matched ignoring case, as the Wi-Fi Guard page marks them.</summary>
        public static bool IsTrusted(string ssid)
        {
            if (string.IsNullOrEmpty(ssid)) return false;
            lock (Gate) return Data.TrustedNetworks.Contains(ssid, StringComparer.OrdinalIgnoreCase);
        }

        public static void SetTrusted(string ssid, bool trusted)
        {
            if (string.IsNullOrEmpty(ssid) || IsTrusted(ssid) == trusted) return;
            lock (Gate)
            {
                if (trusted) Data.TrustedNetworks.Add(ssid);
                else Data.TrustedNetworks.RemoveAll(n => string.Equals(n, ssid, StringComparison.OrdinalIgnoreCase));
            }
            Save();
        }

        /// <summary>
        /// Follows the connection: a session opens when it turns On (backdated by the seconds it
        /// has been connected) and closes when it leaves On. While it runs, its end moves with
        /// every update and is written at most once a minute, so a crash loses a minute at most.
        /// </summary>
        internal static void Record(bool on, int secondsConnected, DateTime nowUtc)
        {
            bool opened = false, closed = false, due;
            lock (Gate)
            {
                if (on && _open == null)
                {
                    _open = new ProtectedSession { StartUtc = nowUtc.AddSeconds(-Math.Max(0, secondsConnected)), EndUtc = nowUtc };
                    Data.Sessions.Add(_open);
                    opened = true;
                }
                else if (_open != null)
                {
                    _open.EndUtc = nowUtc;
                    if (!on) { _open = null; closed = true; }
                }
                due = _open != null && nowUtc - _writtenUtc >= TimeSpan.FromMinutes(1);
            }
            if (opened || closed) Save();
            else if (due) Write();
        }

        /// <summary>Connected time within the last 7 days; a session that began earlier counts from the window's start.</summary>
        public static TimeSpan ProtectedLast7Days()
        {
            DateTime now = DateTime.UtcNow, from = now - Week;
            long ticks = 0;
            lock (Gate)
            {
                foreach (var s in Data.Sessions)
                {
                    DateTime start = s.StartUtc > from ? s.StartUtc : from;
                    DateTime end = s.EndUtc < now ? s.EndUtc : now;
                    if (end > start) ticks += (end - start).Ticks;
                }
            }
            return TimeSpan.FromTicks(ticks);
        }

        public static int SessionsLast7Days()
        {
            DateTime from = DateTime.UtcNow - Week;
            lock (Gate) return Data.Sessions.Count(s => s.EndUtc > from);
        }

        /// <summary>"0 min", "45 min", "3 h", "27 h 5 min": hours are not folded into days.</summary>
        public static string FormatDuration(TimeSpan t)
        {
            int hours = (int)t.TotalHours, minutes = t.Minutes;
            if (t <= TimeSpan.Zero || hours == 0) return Math.Max(0, minutes) + " min";
            return minutes == 0 ? hours + " h" : hours + " h " + minutes + " min";
        }
    }
}
