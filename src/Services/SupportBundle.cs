/*
 * Builds a zip of the past week's logs plus a system summary on the desktop and returns its path.
 * Create passes three labelled log folders through AddFolder and one installation log through
 * AddSingleFile, and both copy file contents with CopyInto. Every folder count, skip and failure
 * is appended to one shared StringBuilder of notes. Describe turns those notes into system.txt
 * only after all files are in, so its contents section matches what was added. CreateAndReveal
 * wraps Create and then opens Explorer on the result.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// Collects the last week of the app's, the SDK service's and the installer's logs, the
    /// installation log and a small system summary into a zip on the desktop.</summary>
    public static class SupportBundle
    {
        /// <summary>
        /// Files last written before now minus seven days are left out; the cutoff uses local time,
        /// as FileInfo.LastWriteTime does.
        /// </summary>
        private static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

        // A log file in front of a support request, not an archive of everything Atom has ever written.
        private const long MaxFileBytes = 12L << 20;   // 12 MB

        public static string Create()
        {
            var appData  = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            // Each label becomes a top-level folder in the zip (app/, service/, install/); the
            // install folder also receives the single installation log added later.
            var sources = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("app",     Path.Combine(appData,    "LanratraVPN", "Logs")),
                new KeyValuePair<string, string>("service", Path.Combine(programFiles, "LanratraVPN", "AtomSDKService", "Logs")),
                new KeyValuePair<string, string>("install", Path.Combine(programData, "LanratraVPN", "logs")),
            };

            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The name carries the time to the second, so bundles made in different seconds get
            // different files; File.Create overwrites a bundle made in the same second.
            var zipPath = Path.Combine(desktop, "LanratraVPN-logs-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");

            var notes = new StringBuilder();
            var cutoff = DateTime.Now - MaxAge;

            // The archive owns the FileStream, and disposing it writes the zip directory, so the
            // file is a complete zip only once this block ends; if the file cannot be created, the
            // exception reaches the caller.
            using (var zip = new ZipArchive(File.Create(zipPath), ZipArchiveMode.Create))
            {
                foreach (var source in sources)
                    AddFolder(zip, source.Key, source.Value, cutoff, notes);

                AddSingleFile(zip, "install", Path.Combine(programFiles, "LanratraVPN", "AtomInstallationLog.txt"), notes);
                // Written last because the notes must already hold the outcome of every folder and
                // file.
                WriteEntry(zip, "system.txt", Describe(notes.ToString()));
            }
            return zipPath;
        }

        /// <summary>Create the bundle and point Explorer at it, so the next step (attaching it) is a drag.</summary>
        public static string CreateAndReveal()
        {
            var path = Create();
            try
            {
                // The /select, argument opens the desktop folder with the new zip highlighted; if
                // Explorer cannot start, the path is still returned.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            }
            catch (Exception) { }
            return path;
        }

        /// <summary>
        /// Entry names keep the subfolder layout, so folder\sub\a.log under label service becomes
        /// service/sub/a.log with the forward slashes zip paths use.
        /// </summary>
        private static void AddFolder(ZipArchive zip, string label, string folder, DateTime cutoff, StringBuilder notes)
        {
            if (!Directory.Exists(folder))
            {
                notes.AppendLine(label + ": not present (" + folder + ")");
                return;
            }
            var copied = 0;
            try
            {
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        var info = new FileInfo(file);
                        // Files dropped for age or size are neither counted nor noted.
                        if (info.LastWriteTime < cutoff || info.Length > MaxFileBytes) continue;
                        // Cutting by folder.Length works because GetFiles returns paths that begin
                        // with the same folder string passed in.
                        var relative = file.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar);
                        CopyInto(zip, label + "/" + relative.Replace(Path.DirectorySeparatorChar, '/'), file);
                        copied++;
                    }
                    catch (Exception ex)
                    {
                        // One unreadable file is noted and the loop goes on with the rest.
                        notes.AppendLine(label + ": skipped " + Path.GetFileName(file) + " (" + ex.Message + ")");
                    }
                }
                notes.AppendLine(label + ": " + copied + " file(s) from " + folder);
            }
            catch (Exception ex)
            {
                // Reached when listing the folder itself fails; nothing further from that folder
                // is added.
                notes.AppendLine(label + ": could not be read (" + ex.Message + ")");
            }
        }

        private static void AddSingleFile(ZipArchive zip, string label, string file, StringBuilder notes)
        {
            try
            {
                // A missing file adds no note, unlike a missing folder.
                if (File.Exists(file)) CopyInto(zip, label + "/" + Path.GetFileName(file), file);
            }
            catch (Exception ex)
            {
                notes.AppendLine(label + ": could not add " + Path.GetFileName(file) + " (" + ex.Message + ")");
            }
        }

        private static void CopyInto(ZipArchive zip, string entryName, string file)
        {
            var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            // FileShare.ReadWrite lets the copy open a log that another process still holds open
            // for writing.
            using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var target = entry.Open())
                source.CopyTo(target);
        }

        private static void WriteEntry(ZipArchive zip, string entryName, string content)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(entryName, CompressionLevel.Optimal).Open()))
                writer.Write(content);
        }

        private static string Describe(string notes)
        {
            var text = new StringBuilder();
            text.AppendLine("Lanratra VPN support bundle");
            text.AppendLine("created      : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
            // Every probe goes through Add, so one failing value leaves a marker line instead of
            // stopping the summary.
            Add(text, "app version", () => DeviceInfo.AppVersion);
            Add(text, "device id", () => DeviceInfo.DeviceId);
            Add(text, "machine", () => DeviceInfo.DeviceName);
            Add(text, "windows", () => Environment.OSVersion.VersionString);
            Add(text, "architecture", () => Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit");
            Add(text, "process", () => Environment.Is64BitProcess ? "64-bit" : "32-bit");
            // IsInstalled and IsRunning each report false on their own errors, so a failed query
            // shows as not installed or stopped.
            Add(text, "adapter service", () => AdapterService.IsInstalled()
                ? (AdapterService.IsRunning() ? "installed, running" : "installed, stopped")
                : "not installed");
            text.AppendLine();
            text.AppendLine("contents");
            text.Append(notes);
            return text.ToString();
        }

        private static void Add(StringBuilder text, string label, Func<string> read)
        {
            string value;
            try { value = read(); }
            catch (Exception ex) { value = "(unavailable: " + ex.Message + ")"; }
            // Labels are padded to 13 characters so the colons line up with the hand-spaced
            // created line; adapter service is 15 characters long, so its colon sits two columns
            // later.
            text.AppendLine(label.PadRight(13) + ": " + value);
        }
    }
}
