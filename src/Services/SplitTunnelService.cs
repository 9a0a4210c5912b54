using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Media;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// An executable to route through the tunnel or keep off it.</summary>
    public class SplitApp : INotifyPropertyChanged
    {
        private bool _bypass;

        public string Name { get; set; }
        public string Path { get; set; }

        public bool Bypass
        {
            get => _bypass;
            // A null property name tells bindings that every property changed, so ModeText and
            // both brushes refresh along with Bypass.
            set { _bypass = value; Notify(); }
        }

        /// <summary>What the row shows: the executable's file name.</summary>
        public string Executable => string.IsNullOrEmpty(Path) ? "" : System.IO.Path.GetFileName(Path);

        /// <summary>Single glyph for the square mark beside a program's name.</summary>
        public string Initial
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Name))
                    return Name.Trim().Substring(0, 1).ToUpperInvariant();
                return "?";
            }
        }

        /// <summary>The word painted on the right end of the row, so the choice is read off the
        /// text rather than out of which side of the card a control sits on.</summary>
        public string ModeText => _bypass ? "Bypass VPN" : "Through VPN";

        public Brush ModeBackground => Res(_bypass ? "AmberWashBrush" : "ChipRestBrush");
        public Brush ModeForeground => Res(_bypass ? "AmberBrush" : "QuietInkBrush");

        private static Brush Res(string key)
            => System.Windows.Application.Current?.TryFindResource(key) as Brush ?? System.Windows.Media.Brushes.Transparent;

        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    /// <summary>
    /// The list lives in settings: name, path and bypass flag per application, one per line.</summary>
    public static class SplitTunnelService
    {
        public static List<SplitApp> Load()
        {
            var raw = Properties.Settings.Default.SplitTunnelApps;
            if (string.IsNullOrWhiteSpace(raw)) return new List<SplitApp>();

            var apps = new List<SplitApp>();
            foreach (var line in raw.Split('\n'))
            {
                var p = line.Split('|');
                // Lines with fewer than two fields or a blank name are skipped. A missing third
                // field means the app goes through the VPN. Name and path are kept untrimmed.
                if (p.Length < 2 || p[0].Trim().Length == 0) continue;
                apps.Add(new SplitApp { Name = p[0], Path = p[1], Bypass = p.Length > 2 && p[2] == "1" });
            }
            return apps;
        }

        public static void Save(IEnumerable<SplitApp> apps)
        {
            // One line per app, e.g. "Chrome|C:\Apps\chrome.exe|1". '|' and '\n' inside values
            // become spaces so they cannot split a record. Null entries and blank names are
            // dropped, matching what Load skips.
            var lines = apps.Where(a => a != null && !string.IsNullOrWhiteSpace(a.Name))
                            .Select(a => a.Name.Replace('|', ' ').Replace('\n', ' ') + "|"
                                       + (a.Path ?? "").Replace('|', ' ').Replace('\n', ' ') + "|"
                                       + (a.Bypass ? "1" : "0"));
            Properties.Settings.Default.SplitTunnelApps = string.Join("\n", lines);
            // A failed save is ignored, but the in-memory setting is already updated.
            try { Properties.Settings.Default.Save(); } catch (Exception) { }
        }
    }
}
