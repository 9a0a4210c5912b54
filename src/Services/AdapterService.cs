using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace Lanratra.VPN.Services
{
    /// <summary>
    /// The Atom SDK needs a Windows service ("AtomSDKService") plus a tunnel adapter; both come
    /// from the SDK installer.  This brings them up on demand, running the installer elevated
    /// when the service is missing and starting the service when it is stopped.
    /// </summary>
    public static class AdapterService
    {
        private const string ServiceName = "AtomSDKService";
        private const string InstallFolder = "LanratraVPN";
        private const string InstallerName = "AtomSDKInstaller.exe";

        /// <summary>
        /// Silent, no message boxes and no reboot. The service name passed here must match
        /// ServiceName, since later checks look it up by that name.
        /// </summary>
        private static readonly string InstallerArgs =
            "/verysilent /suppressmsgboxes /norestart " +
            $"/installDir=\"{InstallFolder}\" " +
            $"/serviceName=\"{ServiceName}\" " +
            "/doNotInstallTapAdapter=false";

        /// <summary>
        /// Set when the installer fails for any reason, including a non-zero exit code, not only a
        /// UAC cancel. Nothing here resets it to false.
        /// </summary>
        public static bool InstallDeclined { get; private set; }

        public static bool IsInstalled()
        {
            try
            {
                // Any failure while listing services is treated as not installed.
                return ServiceController.GetServices()
                    .Any(s => string.Equals(s.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool IsRunning()
        {
            try
            {
                // Status throws for a service that does not exist; the catch turns that into
                // false.
                using (var controller = new ServiceController(ServiceName))
                {
                    return controller.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string FindInstaller()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Searched in order, and the first existing installer wins.
            foreach (var dir in new[]
            {
                Path.Combine(baseDir, "Dependencies"),          // the packaged build ships here
                baseDir,
                Path.Combine(baseDir, @"..\..\..\packages\Atom.SDK.Net.5.1.0\src"), // dev tree
            })
            {
                try
                {
                    var candidate = Path.GetFullPath(Path.Combine(dir, InstallerName));
                    if (File.Exists(candidate)) return candidate;
                }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>
        /// Ensures the service and its adapter exist and the service runs.  Returns false when the
        /// adapter still cannot come up (installer missing, user declined UAC, install failed).
        /// </summary>
        public static async Task<bool> EnsureInstalledAsync()
        {
            // Returns true even if the service then fails to start, because StartIfStoppedAsync
            // swallows its errors.
            if (IsInstalled())
            {
                await StartIfStoppedAsync();
                return true;
            }

            var installer = FindInstaller();
            if (installer == null) return false;

            // RunElevated blocks until the installer exits, so it runs off the calling thread.
            var ok = await Task.Run(() => RunElevated(installer));
            if (!ok)
            {
                InstallDeclined = true;
                return false;
            }

            // The service can take a moment to appear in the SCM.
            for (var i = 0; i < 20 && !IsInstalled(); i++) await Task.Delay(500);
            if (!IsInstalled()) return false;

            await StartIfStoppedAsync();
            // Cleared only after a fresh install, not on the already-installed path.
            Helpers.AtomHelper.ClearSdkProblem();
            return true;
        }

        private static bool RunElevated(string path)
        {
            try
            {
                var info = new ProcessStartInfo
                {
                    FileName = path,
                    Arguments = InstallerArgs,
                    WorkingDirectory = Path.GetDirectoryName(path),
                    UseShellExecute = true,
                    Verb = "runas",      // UAC prompt — declined raises Win32Exception below
                };
                using (var process = Process.Start(info))
                {
                    if (process == null) return false;
                    // There is no timeout; this waits as long as the installer runs.
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false;        // user cancelled UAC
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static async Task StartIfStoppedAsync()
        {
            if (IsRunning()) return;
            await Task.Run(() =>
            {
                try
                {
                    using (var controller = new ServiceController(ServiceName))
                    {
                        // Checked again because the service may have started since IsRunning
                        // returned.
                        if (controller.Status != ServiceControllerStatus.Running)
                        {
                            controller.Start();
                            // Throws after 20 s without reaching Running; the catch hides that
                            // from the caller.
                            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                        }
                    }
                }
                catch (Exception) { /* best effort */ }
            });
        }
    }
}
