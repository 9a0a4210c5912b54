/*
 * Supplies the client's identity values: a GUID device ID, an assembly version, a user-agent
 * string and the machine name. The device ID is built under a lock and cached in a static field.
 * It is read back from a file under the roaming AppData folder, so the same ID is reused across
 * launches. The user agent is built once from the OS version and the BIOS vendor and model, read
 * from the registry and stripped of unusual characters. Registry and file failures are swallowed,
 * and fallback values are returned instead of exceptions.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// Provides stable device identification for the Windows client.
    /// The device ID is generated once and persisted to
    /// %AppData%\LanratraVPN\device_id.
    /// </summary>
    public static class DeviceInfo
    {
        private const string TAG = "[DeviceInfo]";

        /// <summary>
        /// Resolves to the roaming AppData folder plus "LanratraVPN\device_id". The directory is
        /// created only when a new ID has to be written.
        /// </summary>
        private static readonly string DeviceIdFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LanratraVPN", "device_id");

        private static readonly object _sync = new object();
        private static string _deviceId;
        private static string _userAgent;

        /// <summary>Stable device identifier.</summary>
        public static string DeviceId
        {
            get
            {
                lock (_sync)
                {
                    // Once an ID has been loaded or generated, later calls return it without
                    // touching the disk. The value therefore stays stable for the whole process,
                    // even if the file later changes or cannot be written.
                    if (!string.IsNullOrEmpty(_deviceId))
                    {
                        return _deviceId;
                    }

                    try
                    {
                        if (File.Exists(DeviceIdFile))
                        {
                            var existing = File.ReadAllText(DeviceIdFile).Trim();
                            // Only text that parses as a GUID is accepted; empty or corrupt
                            // contents fall through, and a new ID overwrites the file.
                            // Re-formatting with ToString gives the lowercase hyphenated form, so
                            // a file holding braces or uppercase still yields the canonical
                            // string.
                            if (Guid.TryParse(existing, out var parsed))
                            {
                                _deviceId = parsed.ToString();
                                return _deviceId;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Reached when the file is missing or unreadable, or does not hold a GUID.
                    _deviceId = Guid.NewGuid().ToString();
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(DeviceIdFile));
                        File.WriteAllText(DeviceIdFile, _deviceId);
                    }
                    catch (Exception)
                    {
                        // Storage unavailable — keep the in-memory ID for this session.
                    }

                    return _deviceId;
                }
            }
        }

        /// <summary>Application version from the assembly.</summary>
        public static string AppVersion
        {
            get
            {
                try
                {
                    return Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
                catch
                {
                    return "1.0";
                }
            }
        }

        /// <summary>Standard LanratraVPN user agent string.</summary>
        public static string UserAgent
        {
            get
            {
                if (_userAgent != null)
                {
                    return _userAgent;
                }

                var osVersion = Environment.OSVersion.Version.ToString();
                var vendor = Sanitize(ReadBios("SystemManufacturer"));
                var model = Sanitize(ReadBios("SystemProductName"));
                // If sanitizing leaves both parts empty, the trimmed join is "" and becomes "PC".
                // For example, vendor "Foo, Inc." and model "X1 (Gen 2)" give "Foo Inc. X1 Gen 2".
                var hardware = (vendor + " " + model).Trim();
                if (string.IsNullOrEmpty(hardware))
                {
                    hardware = "PC";
                }

                // Produces the form "LanratraVPN/<version> (Windows <OS version>; <hardware>)".
                // The result is cached, so later BIOS or version changes are not seen until
                // restart.
                _userAgent = "LanratraVPN/" + AppVersion + " (Windows " + osVersion + "; " + hardware + ")";
                return _userAgent;
            }
        }

        /// <summary>Human-readable device name (machine name).</summary>
        public static string DeviceName
        {
            get
            {
                try
                {
                    return Environment.MachineName;
                }
                catch
                {
                    return "Windows PC";
                }
            }
        }

        private static string ReadBios(string valueName)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                {
                    // A missing key yields a null key, and a value that is not a string fails the
                    // "as" cast; both cases return an empty string.
                    return key?.GetValue(valueName) as string ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string Sanitize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            // Keeps only ASCII letters, digits, space, dot, underscore and hyphen. As a result,
            // parentheses and semicolons from BIOS text cannot appear inside the bracketed
            // user-agent section. The result is then capped at 40 characters.
            var cleaned = Regex.Replace(value, @"[^A-Za-z0-9 ._\-]", string.Empty).Trim();
            return cleaned.Length > 40 ? cleaned.Substring(0, 40) : cleaned;
        }
    }
}
