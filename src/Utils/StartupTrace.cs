using System;
using System.Diagnostics;
using Lanratra.VPN.Services;

namespace Lanratra.VPN.Utils
{
    /// <summary>
    /// Marks the steps of the start-up, each with the time since the process started, in the
    /// debug output and the run's VPN log, to see where the first frame's time goes.
    /// </summary>
    public static class StartupTrace
    {
        private static readonly DateTime ProcessStart = ReadProcessStart();

        public static void Mark(string step)
        {
            string line = "Startup +" + (long)(DateTime.Now - ProcessStart).TotalMilliseconds + " ms: " + step;
            Debug.WriteLine(line);
            VpnLog.Write(line);
        }

        private static DateTime ReadProcessStart()
        {
            // Without access to the process times the trace counts from the first mark.
            try { return Process.GetCurrentProcess().StartTime; }
            catch (Exception) { return DateTime.Now; }
        }
    }
}
