using System;
using System.Reflection;
using System.Threading.Tasks;

namespace Lanratra.VPN
{
    /// <summary>
    /// No update host is configured, so there is nothing to check against: no update is ever
    /// required and a check reports the running version only.
    /// </summary>
    public static class UpdateService
    {
        /// <summary>Blocks connecting when set; stays false while no update host is configured.</summary>
        public static bool UpdateRequired { get; private set; }

        /// <summary>The text for the Settings link; null puts back "Check for updates".</summary>
        public static Task<string> CheckNowAsync()
        {
            try
            {
                return Task.FromResult("Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
            }
            catch (Exception)
            {
                return Task.FromResult<string>(null);
            }
        }
    }
}
