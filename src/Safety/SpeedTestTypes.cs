using System;

namespace Lanratra.VPN.Safety
{
    internal enum SpeedTestPhase { Ping, Download, Upload, Done }

    // A progress update from the background test.
    internal sealed class SpeedTestProgress
    {
        /// <summary>
        /// Phase and value are set once here and cannot change later.
        /// </summary>
        public SpeedTestProgress(SpeedTestPhase phase, double value)
        {
            Phase = phase;
            Value = value;
        }

        public SpeedTestPhase Phase { get; }
        public double Value { get; }
    }

    internal sealed class SpeedTestResult
    {
        public DateTime DateUtc { get; set; }
        public double PingMs { get; set; }
        public double JitterMs { get; set; }
        public double DownloadMbps { get; set; }
        public double UploadMbps { get; set; }

        // Which network this ran on, whether it ran through the VPN, and where.
        public string Network { get; set; }
        /// <summary>
        /// True when the test ran through the Lanratra tunnel.
        /// </summary>
        public bool ViaLanratra { get; set; }
        public string Location { get; set; }
    }
}
