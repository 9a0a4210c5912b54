using System;
using System.IO;

namespace Lanratra.VPN.Utils
{
    /// <summary>
    /// Appends one line to a log file, creating its folder. Writes from all threads are
    /// serialised, and a failure drops the line: logging never breaks the caller.
    /// </summary>
    public static class SafeFileLogger
    {
        private static readonly object _lock = new object();

        public static void AppendLine(string path, string line)
        {
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, line + Environment.NewLine);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
