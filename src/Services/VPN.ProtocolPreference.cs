/*
 * Stores and reads back the chosen tunnel protocol. Set writes it to a text file under roaming
 * application data, to the running Application's Properties and to Settings.Default, catching file
 * and settings failures separately so one failing doesn't stop the others. Current reads the file
 * first, then the application property, and returns Automatic when neither holds a non-blank
 * value.
 */
using System;
using System.IO;
using Lanratra.VPN.Properties;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// The selected tunnel protocol. It is kept in a file under the user's
    /// application data, in the application's session properties and in
    /// Settings.Default.SelectedProtocol.
    /// </summary>
    public static class ProtocolPreference
    {
        /// <summary>the default choice: let the server pick</summary>
        public const string Automatic = "Automatic";

        /// <summary>
        /// The path is rebuilt on each access, and this property's name hides System.IO.File, so
        /// the file calls below are fully qualified.
        /// </summary>
        private static string File
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    "LanratraVPN", "selected_protocol.txt");
            }
        }

        public static string Current
        {
            get
            {
                try
                {
                    string path = File;
                    if (System.IO.File.Exists(path))
                    {
                        string fromFile = System.IO.File.ReadAllText(path).Trim();
                        // Whitespace-only content is trimmed to empty and falls through, so a
                        // blank file behaves like no file.
                        if (fromFile.Length > 0) return fromFile;
                    }
                }
                catch (Exception) { }

                // no stored file: fall back to the session property
                var app = System.Windows.Application.Current;
                if (app != null)
                {
                    var current = app.Properties.Contains("SelectedProtocol")
                        ? app.Properties["SelectedProtocol"] as string : null;
                    if (!string.IsNullOrWhiteSpace(current)) return current;
                }
                return Automatic;
            }
        }

        public static void Set(string protocol)
        {
            // Null or blank input is stored as Automatic rather than as an empty value.
            if (string.IsNullOrWhiteSpace(protocol)) protocol = Automatic;

            try
            {
                string path = File;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, protocol);
            }
            catch (Exception) { }

            var app = System.Windows.Application.Current;
            // Skipped when no WPF Application exists; the file and settings writes still run.
            if (app != null) app.Properties["SelectedProtocol"] = protocol;

            try
            {
                Settings.Default.SelectedProtocol = protocol;
                Settings.Default.Save();
            }
            catch (Exception) { }
        }
    }
}
