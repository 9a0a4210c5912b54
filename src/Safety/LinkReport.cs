using System.Collections.Generic;

namespace Lanratra.VPN.Safety
{
    /// <summary>
    /// The finished result of checking a link. A verdict is one of the shared levels
    /// ("clean", "suspicious", "dangerous").
    /// </summary>
    public sealed class LinkReport
    {
        /// <summary>The link as the customer entered it.</summary>
        public string Url { get; set; }

        /// <summary>The shared level - "clean", "suspicious" or "dangerous".</summary>
        public string Verdict { get; set; }

        /// <summary>The host of the link.</summary>
        public string Host { get; set; }

        /// <summary>The link with tracking taken off, or null.</summary>
        public string CleanUrl { get; set; }

        /// <summary>The findings in plain words.</summary>
        public List<string> Findings { get; set; } = new List<string>();

        // The registrable part of the host, or null.
        internal string RegistrableDomain { get; set; }

        // True when the host is a link shortener.
        internal bool IsShortener { get; set; }

        internal string PilotAddress { get; set; }

        // The findings with each one's severity.
        internal List<LinkCheckFinding> Items { get; set; } = new List<LinkCheckFinding>();
    }

    /// <summary>How much a finding matters: Caution draws amber, Danger red.</summary>
    internal enum LinkCheckSeverity { Caution, Danger }

    /// <summary>
    /// One finding about a link.
    /// </summary>
    internal sealed class LinkCheckFinding
    {
        /// <summary>
        /// The key is optional. When it is left out, the title serves as the key.
        /// </summary>
        public LinkCheckFinding(LinkCheckSeverity severity, string title, string detail, string key = null)
        {
            Severity = severity;
            Title = title;
            Detail = detail;
            // Findings that share a title and pass no key end up with the same key.
            Key = key ?? title;
        }

        /// <summary>
        /// The severity is fixed at construction, as are the title, detail and key.
        /// </summary>
        public LinkCheckSeverity Severity { get; }

        /// <summary>
        /// What the finding is about, independent of how it is worded. Falls back to the title.
        /// </summary>
        public string Key { get; }
        public string Title { get; }
        public string Detail { get; }
    }

    /// <summary>
    /// Pilot's opinion of an address.
    /// </summary>
    internal sealed class LinkPilotOpinion
    {
        /// <summary>The shared level - "clean", "suspicious" or "dangerous".</summary>
        public string Verdict { get; set; }

        public string Reason { get; set; }
        public string Brand { get; set; }
        /// <summary>
        /// Nullable, so an unknown age stays distinct from zero days.
        /// </summary>
        public int? DomainAgeDays { get; set; }

        /// <summary>True when the verdict came from a cache.</summary>
        public bool Cached { get; set; }

        /// <summary>True when the feature is not included in the customer's plan.</summary>
        public bool NeedsPlan { get; set; }

        /// <summary>What to say in place of a reason.</summary>
        public string Notice { get; set; }
    }
}
