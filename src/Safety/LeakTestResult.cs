using System.Collections.Generic;

namespace Lanratra.VPN.Safety
{
    /// <summary>Unknown comes first, so it is the default of a row no check has set.</summary>
    internal enum LeakTestState { Unknown, Good, Warning, Bad }

    internal sealed class LeakTestItem
    {
        public LeakTestItem(string key, string title)
        {
            Key = key;
            Title = title;
        }

        public string Key { get; }
        public string Title { get; }
        /// <summary>
        /// Value, Detail and State keep these defaults until a check sets them. Build relies on the
        /// Unknown default for the IP row when the test server gave no address.
        /// </summary>
        public string Value { get; set; } = "–";
        public string Detail { get; set; } = string.Empty;
        public LeakTestState State { get; set; } = LeakTestState.Unknown;
    }

    internal sealed class LeakTestResult
    {
        public bool VpnConnected { get; set; }

        // A leak was found: the VPN is on and these tests say traffic is getting out.
        public bool LeakFound { get; set; }

        // The tests could not be carried out.
        public bool Failed { get; set; }

        // The VPN is on and nothing obviously leaked, but the test could not look
        // at everything that matters.
        public bool Unsure { get; set; }

        public string Headline { get; set; }
        public string Summary { get; set; }
        /// <summary>
        /// Starts empty, so a result is never null-listed before Build fills it.
        /// </summary>
        public List<LeakTestItem> Items { get; set; } = new List<LeakTestItem>();
    }
}
