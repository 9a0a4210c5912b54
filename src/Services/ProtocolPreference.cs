using System;
using System.IO;
using System.Windows;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// The protocol the user explicitly picked. "Automatic" means no choice has been made.
    /// </summary>
    public static class ProtocolPreference
    {
        public const string Automatic = "Automatic";

        /// <summary>Stored in a file under the roaming application data folder.</summary>
        private static string File => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LanratraVPN", "selected_protocol.txt");

        /// <summary>
        /// Reads the file first, then the in-memory copy, then falls back to Automatic. An empty or
        /// whitespace-only file counts as no value, and read errors are ignored.
        /// </summary>
        public static string Current
        {
            get
            {
                try
                {
                    var path = File;
                    if (System.IO.File.Exists(path))
                    {
                        var value = System.IO.File.ReadAllText(path).Trim();
                        if (value.Length > 0) return value;
                    }
                }
                catch (Exception) { }

                // Still in memory if the file could not be written.
                var app = Application.Current;
                if (app != null && app.Properties.Contains("SelectedProtocol"))
                {
                    if (app.Properties["SelectedProtocol"] is string fromMemory && !string.IsNullOrWhiteSpace(fromMemory))
                        return fromMemory;
                }
                return Automatic;
            }
        }

        public static void Set(string protocol)
        {
            // Null or blank input is stored as Automatic, so Current never returns a blank string.
            if (string.IsNullOrWhiteSpace(protocol)) protocol = Automatic;

            try
            {
                var path = File;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, protocol);
            }
            catch (Exception) { }

            // Set even when the file write failed, so Current still returns the choice for the
            // rest of this run.
            var app = Application.Current;
            if (app != null) app.Properties["SelectedProtocol"] = protocol;

            // Also mirror it into the settings store.
            try
            {
                // Current never reads this copy back; only the file and the in-memory value are
                // consulted.
                Properties.Settings.Default.SelectedProtocol = protocol;
                Properties.Settings.Default.Save();
            }
            catch (Exception) { }
        }
    }
}
