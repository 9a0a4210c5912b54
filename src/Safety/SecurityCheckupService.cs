/*
 * Runs a security checkup of this Windows PC and the VPN client, turning each check into a
 * CheckupItem with a state, detail text, optional how-to-fix text and a fix action, and scores the
 * set. RunAsync starts two groups at once and joins their lists, device items first. The device
 * group reads the registry, WMI, services and shell COM. The quick group reads connection state,
 * Wi-Fi and saved settings. Every check goes through Guard, which shares one in-flight task per
 * key across callers, caps the wait and falls back to an Unknown item. Device results are cached
 * under CacheGate for ten minutes, and FixLabel and PerformFix back the fix buttons by changing
 * settings or opening Windows pages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Lanratra.VPN.Services;
using Microsoft.Win32;

namespace Lanratra.VPN.Safety
{
    internal static class SecurityCheckupService
    {
        /// <summary>
        /// Limits only how long Guard waits. A check that runs past 20 seconds keeps running and
        /// stays in Running until it completes, so a later call for the same key waits on that task
        /// instead of starting a second query.
        /// </summary>
        private const int CheckTimeoutMs = 20000;          // cap any single check
        /// <summary>
        /// Updates treats the newest dated hotfix as recent when it is at most this many days old.
        /// At 60 days it is Good; at 61 it is Warning, unless some hotfix had no readable date.
        /// </summary>
        private const int RecentUpdateDays = 60;

        // Device facts barely change between visits. Keep them briefly so the
        // Security Health page can paint straight away without re-asking Windows.
        private static readonly TimeSpan DeviceCacheFor = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Every read and write of _device, _deviceUtc and Running happens while holding this lock,
        /// so overlapping checkups see a consistent cache and task table.
        /// </summary>
        private static readonly object CacheGate = new object();
        /// <summary>
        /// Maps a check key to its latest task. Guard replaces an entry only after the old task has
        /// completed, so concurrent checkups share one query per key.
        /// </summary>
        private static readonly Dictionary<string, Task<CheckupItem>> Running = new Dictionary<string, Task<CheckupItem>>();
        /// <summary>
        /// The last device list. Callers always get a new list built with ToList, so they can't add
        /// or remove items in the cache, though the CheckupItem objects themselves are shared.
        /// </summary>
        private static List<CheckupItem> _device;
        /// <summary>
        /// MinValue makes the age test fail before the first device run, on top of the null check
        /// on _device.
        /// </summary>
        private static DateTime _deviceUtc = DateTime.MinValue;
        internal static bool HasFreshDeviceResults
        {
            // Uses the same null-and-age test as DeviceAsync, so a caller can tell whether
            // RunAsync(false) is likely to return cached device items instead of querying Windows
            // again.
            get
            {
                lock (CacheGate)
                    return _device != null && DateTime.UtcNow - _deviceUtc < DeviceCacheFor;
            }
        }

        // Most checks need no network, so the page paints straight away.
        internal static async Task<List<CheckupItem>> RunAsync(bool refreshDevice)
        {
            // They touch separate Windows data and all have timeouts, so run them
            // together.
            Task<List<CheckupItem>> device = DeviceAsync(refreshDevice);
            // Both groups are started before either is awaited, so a slow WMI answer doesn't delay
            // the connection and settings checks.
            Task<List<CheckupItem>> quick = QuickAsync();
            // Guard turns timeouts and exceptions into Unknown items, so these tasks complete
            // normally. Once WhenAll returns, .Result doesn't block.
            await Task.WhenAll(device, quick).ConfigureAwait(false);
            return device.Result.Concat(quick.Result).ToList();
        }

        // Connection state and the user's own settings should refresh instantly.
        // Windows updates, sign-in, firewall and antivirus live in WMI COM services
        // that can be slow the first time they answer.
        internal static async Task<List<CheckupItem>> QuickAsync()
        {
            // All four checks pass onDevice false, so Guard runs them on the thread pool. WhenAll
            // keeps argument order, so the items always come back as Wi-Fi, VPN, kill switch,
            // Wi-Fi Guard. Their weights are 2, 1, 1 and 1.
            return (await Task.WhenAll(
                Guard("wifi", "This Wi-Fi", 2, false, Wifi),
                Guard("vpn", "VPN", 1, false, Vpn),
                Guard("killswitch", "Kill switch", 1, false, KillSwitch),
                Guard("wifiguard", "Wi-Fi Guard", 1, false, WifiGuard)).ConfigureAwait(false)).ToList();
        }

        private static async Task<List<CheckupItem>> DeviceAsync(bool refresh)
        {
            lock (CacheGate)
            {
                // A fresh cache wins unless refresh is true. Even on refresh, Guard still reuses
                // any check of the same key that is still running.
                if (!refresh && _device != null && DateTime.UtcNow - _deviceUtc < DeviceCacheFor)
                    return _device.ToList();
            }

            // Each of these checks runs as a LongRunning task. A timed-out or failed check is
            // cached as Unknown like any other result, and stays until the cache expires or a
            // refresh is asked for.
            List<CheckupItem> results = (await Task.WhenAll(
                Guard("signin", "Windows sign-in", 2, true, SignIn),
                Guard("update", "Windows updates", 2, true, Updates),
                Guard("antivirus", "Antivirus", 2, true, Antivirus),
                Guard("firewall", "Firewall", 1, true, Firewall),
                Guard("encryption", "Drive encryption", 1, true, Encryption)).ConfigureAwait(false)).ToList();
            // When two runs overlap, each stores its own list and the later write wins. _device
            // and _deviceUtc are set together under the lock so the age always matches the list.
            lock (CacheGate)
            {
                _device = results;
                _deviceUtc = DateTime.UtcNow;
            }
            // Returns a copy so changes the caller makes to the list never reach the cache.
            return results.ToList();
        }

        internal static int Score(IEnumerable<CheckupItem> items)
        {
            // Weighted percentage. Unknown items are left out of both sums, Good earns full
            // weight, Warning earns 40% and Problem earns nothing. For example, Good weight 2,
            // Warning weight 1, Problem weight 1 and Unknown weight 2 give scored 4 and passed
            // 2.4, which is 60.
            double scoredWeight = 0;
            double passedWeight = 0;
            foreach (CheckupItem item in items ?? Enumerable.Empty<CheckupItem>())
            {
                if (item.State == CheckupState.Unknown)
                    continue; // couldn't check — the checkup stays honest about it
                scoredWeight += item.Weight;
                if (item.State == CheckupState.Good)
                    passedWeight += item.Weight;
                else if (item.State == CheckupState.Warning)
                    passedWeight += item.Weight * 0.4; // on, but could be better
            }
            // An empty or null list, or one with only Unknown items, scores 0 instead of dividing
            // by zero.
            if (scoredWeight <= 0)
                return 0;
            // Halves round up, so a weighted result of 82.5 becomes 83.
            return (int)Math.Round(passedWeight * 100.0 / scoredWeight, MidpointRounding.AwayFromZero);
        }

        // Button labels for the checkup's fix links.
        internal static string FixLabel(CheckupFix fix)
        {
            // None and any unlisted value fall to default and get an empty label.
            switch (fix)
            {
                case CheckupFix.Connect: return "Connect now";
                case CheckupFix.KillSwitch: return "Turn on the kill switch";
                case CheckupFix.WifiGuard: return "Turn on Wi-Fi Guard";
                case CheckupFix.Antivirus:
                case CheckupFix.Firewall:
                case CheckupFix.WindowsUpdate:
                case CheckupFix.SignIn:
                // The five Windows-settings fixes share one case, and a nested conditional picks
                // the label. Encryption reaches the last branch.
                case CheckupFix.Encryption: return fix == CheckupFix.Antivirus ? "Open Windows Security" :
                    fix == CheckupFix.Firewall ? "Open firewall settings" :
                    fix == CheckupFix.WindowsUpdate ? "Open Windows Update" :
                    fix == CheckupFix.SignIn ? "Open sign-in options" : "Open encryption settings";
                default: return "";
            }
        }

        // ------------------------------------------------------------------
        // Fix buttons
        // ------------------------------------------------------------------

        // Handles the fixes Lanratra can do itself. Returns false when the item only
        // deep-links into Windows settings.
        internal static bool PerformFix(CheckupFix fix)
        {
            // True means the app handled the fix itself. False means it only opened Windows, or
            // the value is unknown.
            Properties.Settings settings = Properties.Settings.Default;
            switch (fix)
            {
                // Toggles only when the phase is neither On nor Mid, so pressing Connect while
                // connected or connecting never disconnects. It returns true either way.
                case CheckupFix.Connect:
                    var phase = ConnectionStateService.State;
                    if (phase != ConnectPhase.On && phase != ConnectPhase.Mid)
                        ConnectionStateService.RequestToggle();
                    return true;
                // The setting is saved before the phase is read. The toast appears only while a
                // connection is up or in progress, because that session started without the kill
                // switch.
                case CheckupFix.KillSwitch:
                    settings.KillSwitch = true;
                    settings.Save();
                    var state = ConnectionStateService.State;
                    if (state == ConnectPhase.On || state == ConnectPhase.Mid)
                        ToastService.Show("Kill switch on. It starts with your next connection.", false);
                    return true;
                case CheckupFix.WifiGuard:
                    // Saves the setting only. No connection is started here even if the current
                    // Wi-Fi is untrusted.
                    settings.AutoConnectUntrustedWifi = true;
                    settings.Save();
                    return true;
                case CheckupFix.Antivirus:
                    // Each Windows fix passes its targets to Open in order of preference. For
                    // example, the firewall fix falls back from the security app URI to the
                    // settings page and then to the Control Panel applet.
                    Open("windowsdefender:", "ms-settings:windowsdefender");
                    return false;
                case CheckupFix.Firewall:
                    Open("windowsdefender://network/", "ms-settings:windowsdefender", "firewall.cpl");
                    return false;
                case CheckupFix.WindowsUpdate:
                    Open("ms-settings:windowsupdate");
                    return false;
                case CheckupFix.SignIn:
                    Open("ms-settings:signinoptions");
                    return false;
                case CheckupFix.Encryption:
                    Open("ms-settings:deviceencryption", "ms-settings:about");
                    return false;
                default:
                    return false;
            }
        }

        // Opens the first target Windows accepts — some Windows 10 builds lack a URI.
        internal static void Open(params string[] targets)
        {
            // Tries the targets in order. The first Process.Start that doesn't throw ends the
            // method, and exceptions are logged before the next target is tried.
            foreach (string target in targets)
            {
                try
                {
                    // UseShellExecute hands ms-settings: URIs and .cpl files to the shell instead
                    // of starting them as executables. The returned Process, which can be null for
                    // shell launches, is disposed at once, and nothing waits on it.
                    using (Process ignored = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }))
                        return;
                }
                catch (Exception ex)
                {
                    VpnLog.Write("Couldn't open " + target + ": " + ex.Message, "Warning");
                }
            }
            // Reached only when every target threw, or when no targets were passed.
            ToastService.Show("Couldn't open Windows settings. Open them from the Start menu.", false);
        }

        // ------------------------------------------------------------------
        // Guarding and timeouts
        // ------------------------------------------------------------------

        // Runs a check with a timeout and a safety net: a hung or failing query
        // yields UNKNOWN ("couldn't check") instead of a false alarm.
        private static async Task<CheckupItem> Guard(string key, string title, int weight, bool onDevice, Action<CheckupItem> check)
        {
            // Either an already-running task for this key or a new one started below.
            Task<CheckupItem> work;
            lock (CacheGate)
            {
                // Starts a new task only when none was recorded or the last one has finished.
                // Otherwise this call joins the in-flight check, and that check's title, weight
                // and onDevice apply instead of this call's.
                if (!Running.TryGetValue(key, out work) || work.IsCompleted)
                {
                    Func<CheckupItem> start = () => Check(key, title, weight, onDevice, check);
                    // Device checks get LongRunning, which normally means a dedicated thread. Slow
                    // WMI and COM calls then don't tie up pool threads that the quick checks use.
                    work = onDevice
                        ? Task.Factory.StartNew(start, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)
                        : Task.Run(start);
                    Running[key] = work;
                }
            }
            // Whichever finishes first decides. The delay task is not cancelled when the check
            // wins; it simply completes later.
            Task finished = await Task.WhenAny(work, Task.Delay(CheckTimeoutMs)).ConfigureAwait(false);
            if (!ReferenceEquals(finished, work))
            {
                VpnLog.Write("Security Checkup: " + key + " check timed out", "Warning");
                // The item returned on timeout is a fresh Unknown one. The check itself runs on,
                // and its eventual result is not used by this call.
                return NewItem(key, title, weight, onDevice);
            }
            // Check catches exceptions, so this await returns an item and doesn't throw.
            return await work.ConfigureAwait(false);
        }

        private static CheckupItem Check(string key, string title, int weight, bool onDevice, Action<CheckupItem> check)
        {
            // The check fills in a pre-built Unknown item. A check that returns without setting
            // State leaves it Unknown with the generic detail.
            CheckupItem item = NewItem(key, title, weight, onDevice);
            try
            {
                check(item);
            }
            catch (Exception ex)
            {
                VpnLog.Write("Security Checkup: " + key + " check failed: " + ex.Message, "Warning");
                // On failure the partly filled item is dropped for a fresh one, so fields the
                // check had already set, such as Fix or HowToFix, never reach the page.
                item = NewItem(key, title, weight, onDevice);
            }
            return item;
        }

        private static CheckupItem NewItem(string key, string title, int weight, bool onDevice)
        {
            // Every item starts Unknown with Fix None, so Score skips it and no fix button shows
            // until a check decides otherwise.
            return new CheckupItem
            {
                Key = key, Title = title, Weight = weight, OnDevice = onDevice,
                State = CheckupState.Unknown, Detail = CouldNotCheck, Fix = CheckupFix.None,
            };
        }

        private const string CouldNotCheck = "Couldn't check this right now.";

        // ------------------------------------------------------------------
        // On-device checks (Windows queries — no network)
        // ------------------------------------------------------------------

        // Auto logon (AutoAdminLogon = 1) means Windows signs in without asking
        // for anything, which defeats sign-in protection entirely.
        private static void SignIn(CheckupItem i)
        {
            // Registry64 makes a 32-bit process read the 64-bit LocalMachine view instead of the
            // redirected one. Both the key and the identity are disposed when this block ends.
            using (RegistryKey lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (WindowsIdentity user = WindowsIdentity.GetCurrent())
            {
                // Auto logon wins over everything else. Only the string "1" counts, because
                // ReadString returns null for non-string values.
                if (ReadString(lm, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "AutoAdminLogon") == "1")
                {
                    i.State = CheckupState.Problem;
                    i.Detail = "Windows signs in by itself, so anyone at your PC can open it.";
                    i.HowToFix = "Open Settings › Accounts › Sign-in options and set up a PIN or password. If Windows still signs in by itself, press Windows + R, type netplwiz, press Enter and tick “Users must enter a user name and password to use this computer”.";
                    i.Fix = CheckupFix.SignIn;
                    return;
                }

                // Normalised to trimmed upper case, with null becoming empty, so it can match the
                // upper-case braced strings in HelloProviders. Contains uses ordinal equality.
                string provider = (ReadString(lm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI", "LastLoggedOnProvider") ?? "").Trim().ToUpperInvariant();
                string lastSid = ReadString(lm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI", "LastLoggedOnUserSID");
                string currentSid = user.User != null ? user.User.Value : null;
                // The recorded provider only describes this user when the last sign-in was theirs,
                // or when no SID is recorded.
                bool recommended = string.IsNullOrEmpty(lastSid)
                                   || string.Equals(lastSid, currentSid, StringComparison.OrdinalIgnoreCase);
                if (recommended && HelloProviders.Contains(provider))
                {
                    i.State = CheckupState.Good;
                    i.Detail = "Windows Hello protects sign-in with a PIN, face or fingerprint.";
                    return;
                }

                // The identity name is DOMAIN\user. Anything that isn't this machine's
                // own name or NT AUTHORITY is a work or school account.
                string name = user.Name ?? "";
                int slash = name.IndexOf('\\');
                // slash > 0 leaves the domain empty when there is no backslash or one at index 0,
                // so those names fall through to Unknown.
                string domain = slash > 0 ? name.Substring(0, slash) : "";
                // Example: "OFFICE\ann" on a PC named DESK1 is Good, while "DESK1\ann" and "NT
                // AUTHORITY\SYSTEM" fall through to Unknown.
                if (domain.Length > 0
                    && !string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(domain, "NT AUTHORITY", StringComparison.OrdinalIgnoreCase))
                {
                    i.State = CheckupState.Good;
                    i.Detail = "You sign in with a work or school account.";
                    return;
                }
            }

            // Lanratra can't tell for sure whether your account has a password. Say
            // so for your PC — don't blame Home edition.
            i.State = CheckupState.Unknown;
            // Reached after the using block has disposed both resources. Unknown keeps this item
            // out of the score.
            i.Detail = "Lanratra can't see if your account has a password. Make sure Windows asks for a password or PIN, or set up Windows Hello in Settings › Accounts › Sign-in options.";
        }

        private static void Updates(CheckupItem i)
        {
            // latest holds the newest usable date. undated counts hotfixes whose InstalledOn was
            // blank, unparseable or rejected by Sane.
            DateTime? latest = null;
            int undated = 0;
            using (var searcher = new ManagementObjectSearcher("SELECT HotFixID, InstalledOn FROM Win32_QuickFixEngineering"))
            using (ManagementObjectCollection hotfixes = searcher.Get())
                foreach (ManagementObject hotfix in hotfixes)
                    using (hotfix)
                    {
                        // Convert.ToString turns a null property into an empty string, which
                        // ParseInstalledOn treats as undated.
                        DateTime? installed = ParseInstalledOn(Convert.ToString(hotfix["InstalledOn"], CultureInfo.InvariantCulture));
                        if (installed == null) { undated++; continue; }
                        if (latest == null || installed.Value > latest.Value) latest = installed;
                    }

            // Counts local calendar days. Max(0) turns dates up to two days ahead, which Sane
            // allows, into 0 ("today"). The value is -1 when nothing was dated.
            int daysAgo = latest != null ? Math.Max(0, (int)(DateTime.Now.Date - latest.Value.Date).TotalDays) : -1;
            // Example: a newest hotfix 10 days old gives Good with "Last update installed 10 days
            // ago."
            if (latest != null && daysAgo <= RecentUpdateDays)
            {
                i.State = CheckupState.Good;
                i.Detail = "Last update installed " + DaysAgo(daysAgo) + ".";
                return;
            }
            // No update found or dated — but only call it old if nothing's dated
            // more recently, since a hotfix with a blank date can be the latest.
            if (latest == null || undated > 0)
            {
                i.State = CheckupState.Unknown;
                i.Detail = "Couldn't see when Windows last installed an update.";
                return;
            }
            // Reached only when every hotfix had a usable date and the newest is over 60 days old.
            i.State = CheckupState.Warning;
            i.Fix = CheckupFix.WindowsUpdate;
            // An unsupported Windows changes the wording and advice but not the state, which stays
            // Warning.
            if (IsUnsupportedWindows())
            {
                i.Detail = "This version of Windows no longer gets security updates. The last one here was " + DaysAgo(daysAgo) + ".";
                i.HowToFix = "Upgrade to Windows 11 in Settings › Update & Security › Windows Update if this PC can run it. Updates fix security holes that attackers use.";
                return;
            }
            i.Detail = "No Windows update in " + daysAgo + " days. Updates fix security holes.";
            i.HowToFix = "Open Settings › Windows Update, click Check for updates and install what's waiting. Restart when Windows asks.";
        }

        private static string DaysAgo(int days)
        {
            // Example: 0 gives "today", 1 gives "yesterday" and 5 gives "5 days ago".
            if (days == 0) return "today";
            if (days == 1) return "yesterday";
            return days + " days ago";
        }

        // Win32_QuickFixEngineering's InstalledOn is a locale-dependent value with
        // no string formatting guarantee, so this parses the common shapes and
        // leaves anything else undated rather than guessing.
        private static readonly string[] InstalledOnFormats =
            { "M/d/yyyy", "M/d/yyyy h:mm:ss tt", "M/d/yyyy H:mm:ss", "yyyyMMdd", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss" };

        private static DateTime? ParseInstalledOn(string text)
        {
            // Blank or whitespace-only text is undated.
            if (string.IsNullOrWhiteSpace(text))
                return null;

            text = text.Trim();
            DateTime date;
            // The fixed formats are tried first, in the invariant culture, covering US-style
            // month/day/year with or without a time, compact year-month-day digits and ISO dates.
            if (DateTime.TryParseExact(text, InstalledOnFormats, CultureInfo.InvariantCulture,
                                       DateTimeStyles.AllowWhiteSpaces, out date))
                return Sane(date);
            // The CIM datetime shape is 14 digits, a dot at index 14 and at least 21 characters.
            // The converter throws on malformed text, which counts as undated.
            if (text.Length >= 21 && text[14] == '.' && text.Substring(0, 14).All(char.IsDigit))
            {
                try { return Sane(ManagementDateTimeConverter.ToDateTime(text)); }
                catch (Exception) { return null; }
            }

            // An optional 0x prefix is dropped. A positive value of 15 or 16 hex digits is read as
            // a Windows FILETIME and converted to local time. Values too large for DateTime throw
            // out of range and count as undated.
            string hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text.Substring(2) : text;
            long fileTime;
            if (hex.Length >= 15 && hex.Length <= 16
                && long.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out fileTime)
                && fileTime > 0)
            {
                try { return Sane(DateTime.FromFileTime(fileTime)); }
                catch (ArgumentOutOfRangeException) { return null; }
            }

            // The last resort is the current culture, limited to 24 characters so long free text
            // isn't parsed.
            if (text.Length <= 24 && DateTime.TryParse(text, CultureInfo.CurrentCulture,
                                                       DateTimeStyles.AllowWhiteSpaces, out date))
                return Sane(date);
            return null;
        }

        private static DateTime? Sane(DateTime date)
        {
            // Years before 2000 and dates more than two days in the future are rejected, so a
            // stray parse counts as undated instead of skewing the newest date.
            return date.Year >= 2000 && date <= DateTime.Now.AddDays(2) ? (DateTime?)date : null;
        }

        // Windows stops receiving security updates once its support window ends.
        // Build 22000+ is Windows 11, which still updates.
        private static bool IsUnsupportedWindows()
        {
            // A missing or unparseable build number, or a build of 22000 or higher, counts as
            // supported. Otherwise client installs, which is the default when InstallationType is
            // missing, are unsupported unless the EditionID contains "EnterpriseS". Server
            // installs return false.
            using (RegistryKey lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                int build;
                if (!int.TryParse(ReadString(lm, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber"),
                                  NumberStyles.Integer, CultureInfo.InvariantCulture, out build) || build >= 22000)
                    return false;
                string type = ReadString(lm, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType") ?? "Client";
                string edition = ReadString(lm, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID") ?? "";
                return type.Equals("Client", StringComparison.OrdinalIgnoreCase)
                       && edition.IndexOf("EnterpriseS", StringComparison.OrdinalIgnoreCase) < 0;
            }
        }

        // Which antivirus is installed — via the OS security center, which lists
        // every registered antivirus with its real on/off and up-to-date state.
        private sealed class Product { internal string Name; internal long State; }

        private static void Antivirus(CheckupItem i)
        {
            // Null (the query failed) and an empty list both end as Unknown with Fix None.
            List<Product> products = SecurityCenter("AntiVirusProduct");
            if (products == null || products.Count == 0)
            {
                // Nothing registered, so treat an empty list as "can't tell".
                i.State = CheckupState.Unknown;
                i.Detail = "Couldn't check antivirus on this PC.";
                return;
            }

            // Fix is set before branching and cleared only on the Good path, so every other state
            // offers the Windows Security button.
            i.Fix = CheckupFix.Antivirus;
            // The branches below read bits 12 to 15 of productState: 0x1000 is treated as on,
            // 0x2000 as snoozed and 0x3000 as expired. Zero in bits 4 to 7 means up to date.
            // Example: 0x1000 is Good, while 0x1010 is on but Warning.
            List<Product> on = products.Where(p => (p.State & 0xF000) == 0x1000).ToList();
            if (on.Count > 0)
            {
                // Any enabled product that is up to date gives Good under its own name. Otherwise
                // the first enabled product is named in the Warning.
                Product updated = on.FirstOrDefault(p => (p.State & 0xF0) == 0);
                if (updated != null)
                {
                    i.State = CheckupState.Good;
                    i.Detail = updated.Name + " is on and up to date.";
                    i.Fix = CheckupFix.None;
                }
                else
                {
                    i.State = CheckupState.Warning;
                    i.Detail = on[0].Name + " is on, but its virus definitions are out of date.";
                    i.HowToFix = "Open Windows Security › Virus & threat protection and click Check for updates. If you use another antivirus, update it from its own app.";
                }
                return;
            }
            // With nothing on, the precedence is expired (Problem), then snoozed (Warning), then
            // plain off (Problem).
            Product expired = products.FirstOrDefault(p => (p.State & 0xF000) == 0x3000);
            if (expired != null)
            {
                i.State = CheckupState.Problem;
                i.Detail = expired.Name + " has expired and no longer protects this PC.";
                i.HowToFix = "Renew it, or uninstall it so Microsoft Defender turns back on.";
                return;
            }
            Product snoozed = products.FirstOrDefault(p => (p.State & 0xF000) == 0x2000);
            if (snoozed != null)
            {
                i.State = CheckupState.Warning;
                i.Detail = snoozed.Name + " is snoozed.";
                i.HowToFix = "Open Windows Security › Virus & threat protection and turn real-time protection back on.";
                return;
            }
            i.State = CheckupState.Problem;
            i.Detail = "Antivirus is off, so harmful files aren't caught.";
            i.HowToFix = "Open Windows Security › Virus & threat protection › Manage settings and turn on Real-time protection.";
        }

        // A registered firewall product first, then Windows Defender Firewall.
        private static void Firewall(CheckupItem i)
        {
            // The first registered product whose bits 12 to 15 read 0x1000 gives Good. A failed
            // query becomes an empty list and falls through to the Windows Firewall checks.
            Product active = (SecurityCenter("FirewallProduct") ?? new List<Product>())
                             .FirstOrDefault(p => (p.State & 0xF000) == 0x1000);
            if (active != null)
            {
                i.State = CheckupState.Good;
                i.Detail = active.Name + " is on.";
                return;
            }

            // No third-party firewall registered, so Windows Firewall is what's
            // shown. MpsSvc is the Windows Defender Firewall service.
            bool? service = FirewallServiceRunning();
            // Each profile passes a type value for the COM query and a registry key name for the
            // fallbacks. Every answer is true, false or null.
            bool? privateProfile = FirewallEnabled(2, "StandardProfile");
            bool? publicProfile = FirewallEnabled(4, "PublicProfile");
            // HowToFix and Fix are set for the failing branches and cleared below before the Good
            // and Unknown endings.
            i.HowToFix = "Open Windows Security › Firewall & network protection and turn the firewall on for private and public networks.";
            i.Fix = CheckupFix.Firewall;
            // Only a definite false counts. A stopped service or both profiles off is a Problem,
            // while null answers never raise a problem on their own.
            if (service == false || (privateProfile == false && publicProfile == false))
            {
                i.State = CheckupState.Problem;
                i.Detail = "Windows Firewall is off. Other devices on the same network can try to reach this PC.";
                return;
            }
            if (publicProfile == false)
            {
                i.State = CheckupState.Warning;
                i.Detail = "Windows Firewall is off for public networks, like cafés, hotels and airports.";
                return;
            }
            if (privateProfile == false)
            {
                i.State = CheckupState.Warning;
                i.Detail = "Windows Firewall is off for private networks, like home.";
                return;
            }
            i.HowToFix = null;
            i.Fix = CheckupFix.None;
            // One definite true is enough. Example: private null and public true give Good, but
            // with both null and the service running the result is Unknown.
            if (privateProfile == true || publicProfile == true)
            {
                i.State = CheckupState.Good;
                i.Detail = "Windows Firewall is on.";
                return;
            }
            i.State = CheckupState.Unknown;
            i.Detail = "Couldn't check the firewall on this PC.";
        }

        // Whether the Windows Defender Firewall service is running. Null means
        // the service can't be opened at all, which reads as "no answer".
        private static bool? FirewallServiceRunning()
        {
            try
            {
                // Any status other than Running, including Stopped or StartPending, reads as
                // false. An exception from opening or querying the service gives null.
                using (var service = new ServiceController("MpsSvc"))
                    return service.Status == ServiceControllerStatus.Running;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Whether the Windows Firewall profile is enforcing. Prefers the policy
        // engine, then the policy key Group Policy writes, then the live
        // profile — nothing but a real "off" counts as off. Null means
        // "couldn't tell", which the caller must not report as a problem.
        private static bool? FirewallEnabled(int profileType, string profileName)
        {
            // Answers are taken in order: the COM policy, then the Group Policy key, then the live
            // profile key. The first non-null one is returned.
            bool? com = FirewallFromCom(profileType);
            if (com != null)
                return com;
            using (RegistryKey lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                bool? policy = ReadFlag(lm, @"SOFTWARE\Policies\Microsoft\WindowsFirewall\" + profileName, "EnableFirewall");
                if (policy != null)
                    return policy;
                return ReadFlag(lm, @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + profileName, "EnableFirewall");
            }
        }

        private static bool? FirewallFromCom(int profileType)
        {
            object policy = null;
            try
            {
                // Late-bound COM through the ProgID, so no interop assembly is needed. A missing
                // class, a failed call or a non-bool result all give null.
                Type type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                if (type == null) return null;
                policy = Activator.CreateInstance(type);
                object value = type.InvokeMember("FirewallEnabled", BindingFlags.GetProperty, null, policy, new object[] { profileType });
                return value is bool ? (bool?)value : null;
            }
            catch (Exception) { return null; }
            finally { if (policy != null && Marshal.IsComObject(policy)) Marshal.ReleaseComObject(policy); }
        }

        // Registered products of the given class from the Windows security center,
        // with each provider's own on/off and up-to-date state. Null means "couldn't check".
        private static List<Product> SecurityCenter(string className)
        {
            try
            {
                var products = new List<Product>();
                // Queries the root\SecurityCenter2 WMI namespace for the given product class. Each
                // result object is disposed after its name and state are copied.
                using (var searcher = new ManagementObjectSearcher("root\\SecurityCenter2", "SELECT displayName, productState FROM " + className))
                using (ManagementObjectCollection collection = searcher.Get())
                    foreach (ManagementObject product in collection)
                        using (product)
                            products.Add(new Product
                            {
                                Name = FriendlyName(Convert.ToString(product["displayName"], CultureInfo.InvariantCulture)),
                                State = Convert.ToInt64(product["productState"], CultureInfo.InvariantCulture)
                            });
                return products;
            }
            catch (Exception ex)
            {
                // Logs and returns null, so callers can tell a failed query from an empty list.
                VpnLog.Write("Security Checkup: Security Center unavailable (" + className + "): " + ex.Message, "Warning");
                return null;
            }
        }

        private static string FriendlyName(string name)
        {
            // A blank display name becomes a generic label. The Defender rename compares the
            // trimmed name without regard to case.
            if (string.IsNullOrWhiteSpace(name))
                return "Your antivirus";
            // The security center reports microsoft defender as "Windows Defender".
            return name.Trim().Equals("Windows Defender", StringComparison.OrdinalIgnoreCase)
                ? "Microsoft Defender" : name.Trim();
        }

        private static void Encryption(CheckupItem i)
        {
            // The root of the system directory, such as "C:\". If there is none, the item stays
            // Unknown.
            string drive = Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrEmpty(drive))
                return;
            // BitLocker needs administrator rights to READ its state through the
            // WMI namespace root\cimv2\security\microsoftvolumeencryption
            // (Win32_EncryptableVolume), which a standard user gets "Access denied"
            // for. Read it through the Shell's unprivileged per-volume property instead.
            int? code = RunSta(() => BitLockerCode(drive), 10000);
            // -1 and any code not listed, including 7 and 0, land on default and give Unknown.
            switch (code ?? -1)
            {
                case 1: // fully encrypted
                case 6: // locked
                    i.State = CheckupState.Good;
                    i.Detail = "BitLocker is on. If this PC is lost or stolen, your files stay locked.";
                    return;
                case 3: // encryption in progress
                    i.State = CheckupState.Good;
                    i.Detail = "BitLocker is encrypting this drive.";
                    return;
                case 2: // not encrypted
                    i.State = CheckupState.Warning;
                    i.Detail = "Drive encryption is off. If this PC is lost or stolen, someone could read your files.";
                    i.HowToFix = "Open Settings › Privacy & security › Device encryption, or search for BitLocker in Start, and turn it on. Some Windows Home PCs don't offer it.";
                    i.Fix = CheckupFix.Encryption;
                    return;
                case 4: // decryption in progress
                    i.State = CheckupState.Warning;
                    i.Detail = "BitLocker is being turned off on this drive.";
                    i.HowToFix = "Search for Manage BitLocker in Start and turn BitLocker back on.";
                    i.Fix = CheckupFix.Encryption;
                    return;
                case 5: // protection suspended
                    i.State = CheckupState.Warning;
                    i.Detail = "BitLocker is paused on this drive, so your files aren't locked.";
                    i.HowToFix = "Search for Manage BitLocker in Start and click Resume protection.";
                    i.Fix = CheckupFix.Encryption;
                    return;
                case 8: // encryption paused
                    i.State = CheckupState.Warning;
                    i.Detail = "Drive encryption isn't finished setting up.";
                    i.HowToFix = "Open Settings › Privacy & security › Device encryption and finish turning it on.";
                    i.Fix = CheckupFix.Encryption;
                    return;
                default: // no BitLocker record, or the state couldn't be read
                    i.State = CheckupState.Unknown;
                    i.Detail = "Couldn't check drive encryption on this PC.";
                    return;
            }
        }

        // Shell.Application.NameSpace(drive).Self.ExtendedProperty(
        // "System.Volume.BitLockerProtection") — 1 encrypted, 2 not, 3 encrypting,
        // 4 decrypting, 5 suspended, 6 locked, 8 paused; null when the volume has
        // no BitLocker record. The shell answers it with no elevation needed.
        private static int? BitLockerCode(string drive)
        {
            // Each step can return null: the ProgID isn't registered, the namespace or its Self
            // item is missing, or the property is empty. Exceptions pass to RunSta, which logs
            // them.
            Type shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType == null) return null;
            object shell = Activator.CreateInstance(shellType);
            try
            {
                object volume = shellType.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shell, new object[] { drive });
                if (volume == null) return null;
                object self = volume.GetType().InvokeMember("Self", BindingFlags.GetProperty, null, volume, null);
                if (self == null) return null;
                object value = self.GetType().InvokeMember("ExtendedProperty", BindingFlags.InvokeMethod, null, self, new object[] { "System.Volume.BitLockerProtection" });
                return value == null ? (int?)null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            finally
            {
                // Only the top shell object is released explicitly. The folder and item objects
                // are left to the runtime.
                if (Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
            }
        }

        // Shell COM queries are apartment-threaded, so give each one a clean
        // STA thread, and wait only until its own deadline.
        private static T RunSta<T>(Func<T> work, int timeoutMs)
        {
            // result stays default(T), which is null for int?, if the work throws or hasn't
            // finished by the deadline.
            T result = default(T);
            var thread = new Thread(() => { try { result = work(); } catch (Exception ex) { VpnLog.Write("Security Checkup: " + ex.Message, "Warning"); } });
            // A background thread doesn't keep the process alive. After Join times out the thread
            // keeps running, and its answer is ignored.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join(timeoutMs);
            return result;
        }

        // The Wi-Fi you're on now and whether you're protected on it.
        private static void Wifi(CheckupItem i)
        {
            WifiNetwork wifi = WifiAutoConnect.Current();
            // Only a fully On connection counts as protected here. Mid, which means connecting, is
            // treated as unprotected.
            bool connected = ConnectionStateService.State == ConnectPhase.On;
            // Being off Wi-Fi counts as Good, so wired PCs aren't penalised.
            if (!wifi.OnWifi)
            {
                i.State = CheckupState.Good;
                i.Detail = "Not on Wi-Fi right now.";
                return;
            }
            // The network name is shown in quotes when known, and a generic prefix is used
            // otherwise.
            string name = string.IsNullOrEmpty(wifi.Ssid) ? "This Wi-Fi: " : "“" + wifi.Ssid + "”: ";
            // A risky network is Good only while the VPN is on. Otherwise it is a Problem with the
            // Connect fix, weighted 2.
            if (wifi.IsRisky)
            {
                if (connected)
                {
                    i.State = CheckupState.Good;
                    i.Detail = name + wifi.SecurityPhrase + ". Lanratra is encrypting your traffic here.";
                }
                else
                {
                    i.State = CheckupState.Problem;
                    i.Detail = name + wifi.SecurityPhrase + ".";
                    i.HowToFix = "Stay connected to Lanratra on this network, or let Wi-Fi Guard do it for you whenever you join Wi-Fi you haven't trusted.";
                    i.Fix = CheckupFix.Connect;
                }
                return;
            }
            // Unknown security is kept out of the score. The detail points at location access when
            // Windows hid the network's details.
            if (wifi.Security == WifiSecurity.Unknown)
            {
                i.State = CheckupState.Unknown;
                i.Detail = wifi.NameHidden
                    ? "Windows didn't share this Wi-Fi's details. Allow desktop apps to use your location in Settings › Privacy & security › Location to check it."
                    : name + "security type unknown.";
                return;
            }
            // Any known security type that isn't risky is Good.
            i.State = CheckupState.Good;
            i.Detail = name + wifi.SecurityPhrase + ".";
        }

        private static void Vpn(CheckupItem i)
        {
            ConnectPhase phase = ConnectionStateService.State;
            // Connecting (Mid) is Unknown so the score doesn't move while a connection is being
            // set up. Every other phase is Warning with the Connect fix.
            if (phase == ConnectPhase.On)
            {
                i.State = CheckupState.Good;
                i.Detail = "Connected. Your traffic is encrypted.";
            }
            else if (phase == ConnectPhase.Mid)
            {
                i.State = CheckupState.Unknown;
                i.Detail = "Connecting…";
            }
            else
            {
                i.State = CheckupState.Warning;
                i.Detail = "Off. Your network can see the sites you visit.";
                i.HowToFix = "Connect Lanratra to encrypt your traffic on this network.";
                i.Fix = CheckupFix.Connect;
            }
        }

        private static void KillSwitch(CheckupItem i)
        {
            // Reads only the saved setting, not whether blocking is in effect on the current
            // connection.
            if (Properties.Settings.Default.KillSwitch)
            {
                i.State = CheckupState.Good;
                i.Detail = "On. If the VPN drops, Lanratra blocks the internet until it reconnects, so nothing leaves this PC unprotected.";
            }
            else
            {
                i.State = CheckupState.Warning;
                i.Detail = "Off. Apps could send data unprotected if the VPN drops.";
                i.HowToFix = "If the VPN drops, Lanratra blocks the internet until it reconnects, so nothing leaves this PC unprotected.";
                i.Fix = CheckupFix.KillSwitch;
            }
        }

        private static void WifiGuard(CheckupItem i)
        {
            // A paused Wi-Fi Guard still counts as Good. Only the detail text changes.
            if (Properties.Settings.Default.AutoConnectUntrustedWifi)
            {
                i.State = CheckupState.Good;
                i.Detail = WifiAutoConnect.IsPaused
                    ? "On, paused because you disconnected. It starts again when you connect or join another Wi-Fi."
                    : "On. Lanratra connects by itself on Wi-Fi you haven't trusted.";
            }
            else
            {
                i.State = CheckupState.Warning;
                i.Detail = "Off. You need to remember to connect on public Wi-Fi.";
                i.HowToFix = "Turn on Wi-Fi Guard so Lanratra connects by itself on Wi-Fi you haven't trusted.";
                i.Fix = CheckupFix.WifiGuard;
            }
        }

        // ------------------------------------------------------------------
        // Small registry helpers
        // ------------------------------------------------------------------

        private static string ReadString(RegistryKey root, string path, string name)
        {
            try
            {
                // A missing key, a missing value, a non-string value and any exception all give
                // null.
                using (RegistryKey key = root.OpenSubKey(path))
                    return key == null ? null : key.GetValue(name) as string;
            }
            catch (Exception) { return null; }
        }

        private static bool? ReadFlag(RegistryKey root, string path, string name)
        {
            try
            {
                using (RegistryKey key = root.OpenSubKey(path))
                {
                    object value = key == null ? null : key.GetValue(name);
                    // Only integer (DWORD) values count: non-zero is true and zero is false. A
                    // missing key, a missing value, any other value type or an exception gives
                    // null.
                    return value is int ? (bool?)((int)value != 0) : null;
                }
            }
            catch (Exception) { return null; }
        }

        // Credential provider GUIDs whose last sign-in counts as Windows Hello.
        private static readonly string[] HelloProviders =
        {
            "{D6886603-9D2F-4EB2-B667-1971041FA96B}",
            "{BEC09223-B018-416D-A0AC-523971B639F5}",
            "{8AF662BF-65A0-4D0A-A540-A338A999D36F}",
            "{8FD7E19C-3BF7-489B-A72C-846AB3678C96}",
            "{94596C7E-3744-41CE-893E-BBF09122F76A}",
            "{2135F72A-90B5-4ED3-A7F1-8BB705AC276A}",
            "{F8A1793B-7873-4046-B2A7-1F318747F427}",
        };
    }
}
