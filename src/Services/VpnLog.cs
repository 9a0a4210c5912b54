/*
 * Appends lines with a timestamp and a level tag to one log file per run of the app, under the
 * user's roaming application data folder. The path is made once, when the static LogFile field is
 * initialised, and a header line with the assembly version, OS and runtime is written then. If
 * that fails the path is null and Write drops every message.
 */
using System;
using System.IO;
using System.Reflection;
using Lanratra.VPN.Utils;

namespace Lanratra.VPN.Services
{
    internal static class VpnLog
    {
        internal static void Write(string message, string level = "Info")
        {
            if (LogFile == null)
                return;

            SafeFileLogger.AppendLine(
                LogFile,
                "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] [" + level + "] " + message);
        }

        /// <summary>
        /// Set once, when the class is initialised. Null means setup failed, and every later Write
        /// then returns at once.
        /// </summary>
        private static readonly string LogFile = CreateLogFile();

        private static string CreateLogFile()
        {
            try
            {
                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "LanratraVPN",
                    "Logs");
                Directory.CreateDirectory(directory);

                // The file name carries the start time to the second, so each run of the app
                // writes to a new file.
                var path = Path.Combine(
                    directory,
                    "VPN_Log_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");

                SafeFileLogger.AppendLine(path,
                    Line("Info", "Lanratra VPN " + typeof(VpnLog).Assembly.GetName().Version +
                        " on " + Environment.OSVersion + ", .NET " + Environment.Version));
                return path;
            }
            catch (Exception)
            {
                // A failure here only turns logging off. It does not stop the app.
                return null;
            }
        }

        private static string Line(string level, string message)
        {
            return "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] [" + level + "] " + message;
        }
    }
}
