namespace Lanratra.VPN.Services
{
    // One answer on the help screen: what the user reads, and the steps that go with it.
    public sealed class HelpTopic
    {
        public string Title { get; set; }

        public string Body { get; set; }

        // In the order they are done.
        public string[] Steps { get; set; }

        // What copying the topic yields: the body, then the steps numbered, one per line.
        public string Answer
        {
            get
            {
                // For example, Body "Try this" with steps A and B gives "Try this\n1. A\n2. B".
                const string numbered = "{0}. {1}";

                var lines = new System.Collections.Generic.List<string>();
                lines.Add(Body);

                if (Steps != null)
                {
                    for (int i = 0; i < Steps.Length; i++)
                    {
                        // Steps are numbered by their index before blank lines are dropped, so a
                        // blank step leaves a gap in the numbering.
                        lines.Add(string.Format(numbered, i + 1, Steps[i]));
                    }
                }

                // A null or blank Body gives no empty first line.
                return string.Join("\n", System.Linq.Enumerable.Where(lines, line => !string.IsNullOrWhiteSpace(line)));
            }
        }
    }
}
