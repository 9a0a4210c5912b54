using System.Diagnostics;

namespace Lanratra.VPN.Logging
{
    public static class LocalizationManager
    {
        /// <summary>A developer note, written to the debug output only.</summary>
        public static void DebugLog(string message)
        {
            Debug.WriteLine(message);
        }
    }
}
