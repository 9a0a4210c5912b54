/*
 * Holds legal texts as sections made of blocks of formatted runs, either built in as plain strings
 * or read from a small HTML page. Parse scans the page for h1, h2, h3, p and li elements in
 * document order. The first non-empty h1 gives the title, a p whose attributes mention meta gives
 * the dates, each h2 starts a section, and every other match becomes a block of the open section
 * or of the preamble. ReadRuns splits each block's markup at inline tags: Append cleans text into
 * a buffer, and Flush cuts a run each time the formatting may change. The compiled regexes are the
 * only shared state, and nothing writes to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Lanratra.VPN.Services
{
    // One run of text in a block's paragraph. Where it has a Href the viewer can turn it
    // into a hyperlink.
    public sealed class LegalRun
    {
        /// <summary>
        /// Never null, because the constructor turns null into an empty string. LegalBlock.Text and
        /// TrimEdges rely on this.
        /// </summary>
        public string Text { get; private set; }

        /// <summary>
        /// Parse sets this while any strong, b, em or i tag is open around the text.
        /// </summary>
        public bool Bold { get; private set; }

        // A mailto: or http(s) address, or null for ordinary text.
        public string Href { get; private set; }

        /// <summary>
        /// The properties have private setters, so a run is changed by building a new one, as
        /// TrimEdges does.
        /// </summary>
        public LegalRun(string text, bool bold, string href)
        {
            // Callers can concatenate or trim Text without checking for null.
            Text = text ?? string.Empty;
            Bold = bold;
            Href = href;
        }

        /// <summary>
        /// A plain run with no formatting and no link, used for built-in text.
        /// </summary>
        public LegalRun(string text) : this(text, false, null)
        {
        }
    }

    // One paragraph as the document gives it in <p>, <li> or <h3>.
    public sealed class LegalBlock
    {
        /// <summary>
        /// Parse maps li to Bullet, h3 to SubHeading and p to Paragraph. The string-based
        /// constructors always use Paragraph.
        /// </summary>
        public LegalBlockKind Kind { get; private set; }

        // The paragraph as inline formatting, left to right.
        public IList<LegalRun> Runs { get; private set; }

        /// <summary>
        /// Joins the runs with no separator, so the spacing comes only from the run texts, e.g.
        /// "See " + "our" + " policy" gives "See our policy". A block with no runs gives an empty
        /// string.
        /// </summary>
        public string Text
        {
            get
            {
                StringBuilder text = new StringBuilder();
                foreach (LegalRun run in Runs)
                    text.Append(run.Text);

                return text.ToString();
            }
        }

        /// <summary>
        /// A null list becomes an empty one, so Runs and Text are safe to enumerate.
        /// </summary>
        public LegalBlock(LegalBlockKind kind, IList<LegalRun> runs)
        {
            Kind = kind;
            Runs = runs ?? new List<LegalRun>();
        }

        /// <summary>
        /// Wraps the whole text in one unformatted run.
        /// </summary>
        public LegalBlock(LegalBlockKind kind, string text)
            : this(kind, new List<LegalRun> { new LegalRun(text) })
        {
        }
    }

    // One <h2> and that part of the body up to the next one.
    //
    // Paragraphs that come before the first heading belong to a section with an empty
    // title.
    public sealed class LegalSection
    {
        /// <summary>
        /// Null or empty for the preamble. Parse uses a single space for an h2 whose text is empty.
        /// </summary>
        public string Title { get; private set; }

        public IList<LegalBlock> Blocks { get; private set; }

        // Plain text, one paragraph each.
        public LegalSection(string title, IList<string> paragraphs)
        {
            // Each string becomes a Paragraph block of its own, so a list-like line is stored the
            // same way as the sentence that introduces it.
            Title = title;

            List<LegalBlock> blocks = new List<LegalBlock>();
            // A null list gives a section with no blocks.
            if (paragraphs != null)
            {
                foreach (string paragraph in paragraphs)
                    blocks.Add(new LegalBlock(LegalBlockKind.Paragraph, paragraph));
            }

            Blocks = blocks;
        }

        /// <summary>
        /// Takes the blocks as they are. Parse passes its own lists here, so later changes to those
        /// lists would show through.
        /// </summary>
        public LegalSection(string title, IList<LegalBlock> blocks)
        {
            Title = title;
            Blocks = blocks ?? new List<LegalBlock>();
        }

        /// <summary>
        /// True only for a null or empty title. The " " that Parse gives a blank h2 does not count,
        /// so such a section is not taken for the preamble.
        /// </summary>
        public bool IsPreamble { get { return string.IsNullOrEmpty(Title); } }
    }

    /// <summary>
    /// What Parse returns. Title and the two dates stay null when the page has no h1 or no matching
    /// meta line.
    /// </summary>
    public sealed class LegalDocument
    {
        // The document's own <h1>.
        public string Title { get; set; }

        // Read from the document's meta line.
        public string EffectiveDate { get; set; }

        /// <summary>
        /// Read from a meta line whose label contains "Updated" and not "Effective".
        /// </summary>
        public string LastUpdated { get; set; }

        /// <summary>
        /// Set by Parse, with the preamble section first when there is one.
        /// </summary>
        public LegalSection[] Sections { get; set; }
    }

    public static class LegalContent
    {
        /// <summary>
        /// Fixed strings shown with the built-in texts. They are separate from the EffectiveDate
        /// and LastUpdated that Parse reads out of markup.
        /// </summary>
        public const string Company = "EVTALIO Technologies OÜ";

        public const string TermsVersion = "Version 3.1";

        public const string PrivacyVersion = "Version 2.4";

        public const string EffectiveDate = "12 September 2026";

        /// <summary>
        /// Built-in terms. The first entry has a null title and so is the preamble. Lines that read
        /// like list items are ordinary Paragraph blocks here.
        /// </summary>
        public static readonly LegalSection[] Terms = new LegalSection[]
        {
            new LegalSection(null, new string[]
            {
                "Welcome to LanratraVPN, a service provided by EVTALIO Technologies OÜ (\"we\", \"us\", or \"our\"). By accessing or using our VPN services (\"Services\"), you agree to be bound by these Terms and Conditions (\"Terms\"). If you do not agree, please do not use the Service."
            }),
            new LegalSection("Eligibility", new string[]
            {
                "You must be legally capable of entering into a binding contract to use LanratraVPN. While there is no age restriction, users under 13 should use the service under parental supervision where applicable."
            }),
            new LegalSection("User Accounts", new string[]
            {
                "You must create an account to use our services. This includes users registering via activation links from resellers.",
                "You are responsible for maintaining the confidentiality of your account credentials.",
                "You agree not to share or resell your account or credentials without authorization."
            }),
            new LegalSection("Acceptable Use", new string[]
            {
                "You agree not to use LanratraVPN for any unlawful, harmful, or abusive purposes, including but not limited to:",
                "Distributing spam or malware",
                "Hacking or unauthorized access",
                "Infringement of intellectual property",
                "Engaging in harassment or illegal surveillance",
                "Bypassing government restrictions for illegal activity",
                "Any violation may result in immediate termination of your account without refund."
            }),
            new LegalSection("No Logging Policy", new string[]
            {
                "We maintain a strict no-logs policy. We do not monitor or store your online activity, IP addresses, DNS queries, or session data. See our Privacy Policy for full details."
            }),
            new LegalSection("Reseller Activation", new string[]
            {
                "If you access the service via a reseller's activation link:",
                "Your account is still subject to these Terms.",
                "Payments made to resellers are managed independently by them. We are not responsible for disputes, refunds, or billing issues between you and a reseller."
            }),
            new LegalSection("Payments & Subscriptions", new string[]
            {
                "All payments are securely processed via third-party providers (e.g., Stripe, PayPal, Google Pay, Apple Pay).",
                "Subscriptions may auto-renew unless canceled.",
                "Refunds are handled according to our Refund Policy, if applicable."
            }),
            new LegalSection("Service Availability", new string[]
            {
                "While we strive for 99.9% uptime, we do not guarantee uninterrupted service. We may update, suspend, or discontinue services for maintenance, upgrades, or technical reasons at any time."
            }),
            new LegalSection("Intellectual Property", new string[]
            {
                "All content, trademarks, branding, and technology associated with LanratraVPN are the property of EVTALIO Technologies OÜ or its licensors. You may not reproduce, modify, or distribute any part of our service without permission."
            }),
            new LegalSection("Limitation of Liability", new string[]
            {
                "To the maximum extent permitted by law, we are not liable for:",
                "Loss of data or profits",
                "Business interruptions",
                "Legal consequences of misuse",
                "Any indirect, incidental, or consequential damages",
                "Use the service at your own risk."
            }),
            new LegalSection("Modifications to Terms", new string[]
            {
                "We may modify these Terms at any time. Continued use of the Service after changes constitutes your acceptance of the updated Terms. We will notify users of significant changes via the app or email."
            }),
            new LegalSection("Governing Law", new string[]
            {
                "These Terms are governed by the laws of Wyoming, USA. In the future, Croatia may also be included as a legal jurisdiction based on operational changes."
            }),
            new LegalSection("Contact Us", new string[]
            {
                "For questions or concerns regarding these Terms:",
                "EVTALIO Technologies OÜ",
                "Email: contact@fortisvpn.example"
            })
        };

        /// <summary>
        /// Built-in privacy text, built the same way as Terms: the preamble comes first with a null
        /// title, and each string is one Paragraph block.
        /// </summary>
        public static readonly LegalSection[] Privacy = new LegalSection[]
        {
            new LegalSection(null, new string[]
            {
                "EVTALIO Technologies OÜ (\"we\", \"our\", or \"us\") is committed to protecting your privacy. This Privacy Policy explains how we collect, use, and protect your information when you use our VPN applications (\"LanratraVPN\") across all platforms including Windows, Android, iOS, and macOS."
            }),
            new LegalSection("Who We Are", new string[]
            {
                "EVTALIO Technologies OÜ",
                "Registered in Wyoming, USA",
                "Contact: contact@fortisvpn.example"
            }),
            new LegalSection("No-Log Policy", new string[]
            {
                "We operate under a strict no-logs policy. This means:",
                "We do not collect, store, or log any user activity, including browsing history, traffic data, DNS queries, or IP addresses.",
                "We do not monitor user sessions or connection timestamps.",
                "We do not sell or share any user data with third parties for advertising or tracking purposes."
            }),
            new LegalSection("Information We May Collect", new string[]
            {
                "Although we do not log VPN usage, we may collect limited information necessary to provide and improve our service:",
                "Account Information:",
                "Email address and credentials provided during registration (including those registering via reseller activation links).",
                "App Usage Data (Anonymized):",
                "We may use services like Firebase to collect anonymized crash reports and app usage analytics. This data helps us improve app performance and stability.",
                "Payment Information:",
                "When you purchase a subscription, payment information is processed securely via third-party providers like Stripe, PayPal, Google Pay, or Apple Pay. We do not store your payment details."
            }),
            new LegalSection("Third-Party Services", new string[]
            {
                "We may integrate with the following third-party services:",
                "Firebase (Google LLC) – for crash reporting and anonymized analytics.",
                "Stripe, PayPal, Google Pay, Apple Pay – for secure payment processing.",
                "Each service may have its own privacy policies. We encourage you to review them."
            }),
            new LegalSection("Data Security", new string[]
            {
                "We implement strong security measures to protect your data:",
                "End-to-end encryption of VPN traffic.",
                "Secure storage of account information.",
                "Regular security audits and updates."
            }),
            new LegalSection("Children's Privacy", new string[]
            {
                "While there is no strict age restriction, our service is not designed for individuals under the age of 13. Parents or guardians who believe their child has provided us with information may contact us at contact@fortisvpn.example."
            }),
            new LegalSection("International Data Transfers", new string[]
            {
                "Our servers and infrastructure may be located in multiple countries. By using our services, you consent to the transfer of your information to locations that may be outside your country of residence."
            }),
            new LegalSection("Legal Jurisdiction", new string[]
            {
                "This Privacy Policy is governed by the laws of Wyoming, USA. In the future, jurisdiction may also include Croatia, depending on operational changes. Any disputes shall be resolved under the applicable laws of the governing jurisdiction."
            }),
            new LegalSection("Your Rights", new string[]
            {
                "Depending on your location, you may have rights under applicable data protection laws (e.g., GDPR, CCPA), such as:",
                "Right to access your data",
                "Right to request deletion",
                "Right to object to processing",
                "To exercise your rights, contact us at contact@fortisvpn.example."
            }),
            new LegalSection("Changes to This Policy", new string[]
            {
                "We may update this Privacy Policy from time to time. We will notify users of any significant changes via the app or email. Continued use of our services constitutes acceptance of the updated policy."
            }),
            new LegalSection("Contact Us", new string[]
            {
                "If you have any questions or concerns about this Privacy Policy, please contact:",
                "EVTALIO Technologies OÜ",
                "Email: contact@fortisvpn.example"
            })
        };
    }

    // Reads the small subset of HTML the legal documents use: <h1>, <h2>, <h3>, <p>, <li>,
    // <strong>/<b>, <em>/<i> and <a>.
    public static class LegalHtmlParser
    {
        // The top-level blocks in the order they appear: tag, attributes, inner markup.
        private static readonly Regex BlockRx = new Regex(
            "<(h1|h2|h3|p|li)\\b([^>]*)>(.*?)</\\1\\s*>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

        /// <summary>
        /// Matches an opening or closing strong, b, em, i or a tag, and the close group records the
        /// slash. The \b keeps br, body or img from being read as b or i.
        /// </summary>
        private static readonly Regex InlineRx = new Regex(
            "<(?<close>/)?(?<tag>strong|b|em|i|a)\\b(?<attrs>[^>]*)>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Takes the href value between single or double quotes. An unquoted href does not match,
        /// so that link gets a null Href.
        /// </summary>
        private static readonly Regex HrefRx = new Regex(
            "href\\s*=\\s*[\"'](?<href>[^\"']*)[\"']",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches br, br/ and br /, in any letter case.
        /// </summary>
        private static readonly Regex BreakRx = new Regex(
            "<br\\s*/?>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Any tag still left after the specific patterns have been applied, dropped so that only
        /// its text remains.
        /// </summary>
        private static readonly Regex TagRx = new Regex("<[^>]+>", RegexOptions.Compiled);

        /// <summary>
        /// Matches horizontal whitespace only. Newlines are turned into spaces beforehand, and a
        /// decoded non-breaking space is not matched, so it survives.
        /// </summary>
        private static readonly Regex SpaceRx = new Regex(@"[ \t\f\v]+", RegexOptions.Compiled);

        // Returns null when the markup holds no sections or paragraphs.
        public static LegalDocument Parse(string html)
        {
            // Empty or whitespace-only markup gives null, the same result as a page with no usable
            // blocks.
            if (string.IsNullOrWhiteSpace(html))
                return null;

            LegalDocument document = new LegalDocument();
            List<LegalSection> sections = new List<LegalSection>();

            // Paragraphs before the first <h2>, which have nowhere of their own to be.
            List<LegalBlock> preamble = new List<LegalBlock>();

            // The title of the section being filled. It stays null until the first h2, which is
            // how the code tells preamble from section content.
            string current = null;

            // Which section the next <p>, <li> and <h3> belong to - null until the
            // first heading has appeared.
            List<LegalBlock> currentBlocks = null;

            // Matches come back in document order and do not overlap. Text outside the five tags
            // is dropped, and wrapper elements such as ul are ignored while the li elements inside
            // them are still found.
            foreach (Match match in BlockRx.Matches(html))
            {
                // Lower-cased so that tags written in capitals take the same branches.
                string tag = match.Groups[1].Value.ToLowerInvariant();
                string inner = match.Groups[3].Value;

                if (tag == "h1")
                {
                    // Only the first h1 that has text counts. A later h1 is skipped and adds no
                    // block.
                    if (string.IsNullOrEmpty(document.Title))
                        document.Title = PlainText(inner);

                    continue;
                }

                // <p class="meta"> - the lines under the title with the effective and
                // last-updated dates.
                if (tag == "p" && match.Groups[2].Value.IndexOf("meta", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ReadMeta(inner, document);
                    continue;
                }

                if (tag == "h2")
                {
                    // The previous section is stored only when the next h2 arrives, and the last
                    // one is stored after the loop.
                    if (current != null)
                        sections.Add(new LegalSection(current, currentBlocks));

                    // The page's own number is stripped from the heading.
                    current = StripLeadingNumber(PlainText(inner));
                    // A blank heading becomes " " so that current is non-null and the section is
                    // not taken for the preamble.
                    if (string.IsNullOrEmpty(current))
                        current = " ";

                    currentBlocks = new List<LegalBlock>();
                    continue;
                }

                // An li counts as a Bullet wherever it appears, and an h3 is stored as a block,
                // not as a new section.
                LegalBlockKind kind = tag == "li" ? LegalBlockKind.Bullet
                    : tag == "h3" ? LegalBlockKind.SubHeading
                    : LegalBlockKind.Paragraph;

                List<LegalRun> runs = ReadRuns(inner);
                // Blocks whose text trims to nothing, such as an empty p, are left out.
                if (runs.Count == 0)
                    continue;

                // Before the first h2, blocks go to the preamble.
                if (currentBlocks != null)
                    currentBlocks.Add(new LegalBlock(kind, runs));
                else
                    preamble.Add(new LegalBlock(kind, runs));
            }

            // Stores the section that was still open when the matches ran out.
            if (current != null)
                sections.Add(new LegalSection(current, currentBlocks));

            // A page with only an h1 or meta lines has no content, so null is returned even if the
            // title or dates were read.
            if (sections.Count == 0 && preamble.Count == 0)
                return null;

            List<LegalSection> result = new List<LegalSection>();
            // The preamble can only hold blocks from before the first h2, so it goes first.
            if (preamble.Count > 0)
                result.Add(new LegalSection(null, preamble));

            result.AddRange(sections);

            document.Sections = result.ToArray();
            return document;
        }

        // One "label: value" per line. Lines without a label, such as the company line,
        // are skipped.
        private static void ReadMeta(string inner, LegalDocument document)
        {
            // br tags become line breaks here because each meta line is read as its own label and
            // value.
            string text = BreakRx.Replace(inner, "\n");
            // Tags are removed before decoding, so an encoded "&lt;" that turns into "<" is not
            // stripped as a tag.
            text = WebUtility.HtmlDecode(TagRx.Replace(text, string.Empty));

            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();

                // Splits at the first colon, so a value such as a time keeps any later colons.
                int colon = line.IndexOf(':');
                // Skips lines with no colon, and lines whose colon comes first and so have no
                // label.
                if (colon <= 0)
                    continue;

                string label = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                // A label with nothing after it does not clear a value found earlier.
                if (value.Length == 0)
                    continue;

                // Checked in this order, so a label containing both words sets EffectiveDate. A
                // later matching line overwrites an earlier one.
                if (label.IndexOf("Effective", StringComparison.OrdinalIgnoreCase) >= 0)
                    document.EffectiveDate = value;
                else if (label.IndexOf("Updated", StringComparison.OrdinalIgnoreCase) >= 0)
                    document.LastUpdated = value;
            }
        }

        // The paragraph is walked left to right so the inline formatting keeps its
        // position, and bold only covers the text while its tag is open.
        private static List<LegalRun> ReadRuns(string inner)
        {
            // br becomes a space first, because TagRx in Append would otherwise drop it and join
            // the words on either side.
            string text = BreakRx.Replace(inner, " ");

            List<LegalRun> runs = new List<LegalRun>();
            StringBuilder buffer = new StringBuilder();
            // How deeply formatting tags are nested. All four formatting tags change this one
            // counter, and a run is bold while it is above zero.
            int bold = 0;
            // The link of the open a tag. Nested anchors are not tracked, so any closing a clears
            // it.
            string href = null;
            // Where the next text starts, just after the previous inline tag.
            int position = 0;

            foreach (Match match in InlineRx.Matches(text))
            {
                // The text between the previous tag and this one.
                Append(buffer, text.Substring(position, match.Index - position));
                position = match.Index + match.Length;

                string tag = match.Groups["tag"].Value.ToLowerInvariant();
                bool close = match.Groups["close"].Success;

                // Everything up to here used the formatting that was open until this
                // tag, so it has to become one run before that changes.
                Flush(runs, buffer, bold > 0, href);

                // Anchors only set or clear the link. They never change the bold depth.
                if (tag == "a")
                {
                    if (close)
                    {
                        href = null;
                        continue;
                    }

                    Match address = HrefRx.Match(match.Groups["attrs"].Value);
                    // An a tag without a quoted href opens a stretch of text that has no link.
                    href = address.Success ? address.Groups["href"].Value : null;
                    continue;
                }

                // The floor at zero means a stray closing tag before any opening one has no
                // effect, so a later opening tag still makes its text bold.
                if (close)
                    bold = Math.Max(0, bold - 1);
                else
                    bold++;
            }

            // The text after the last inline tag, or all of it when there are no inline tags. It
            // keeps whatever formatting is still open.
            Append(buffer, text.Substring(position));
            Flush(runs, buffer, bold > 0, href);

            // Tracing "See <b>our</b> policy" gives "See " plain, "our" bold and " policy" plain.
            // The trim then touches only the outer edges.
            TrimEdges(runs);
            return runs;
        }

        // Removes leftover tags, decodes entities and collapses whitespace.
        private static void Append(StringBuilder text, string markup)
        {
            // Skips empty stretches, e.g. between two adjacent tags.
            if (markup.Length == 0)
                return;

            // Leftover tags such as span are removed before decoding, as in ReadMeta.
            string value = WebUtility.HtmlDecode(TagRx.Replace(markup, string.Empty));

            // Line breaks in the markup are only source wrapping.
            value = value.Replace("\r", " ").Replace("\n", " ");

            // Collapsing works on each stretch separately, so a space on both sides of a tag stays
            // as one space at the end of one run and one at the start of the next.
            text.Append(SpaceRx.Replace(value, " "));
        }

        private static void Flush(List<LegalRun> runs, StringBuilder text, bool bold, string href)
        {
            // Nothing is added when the buffer is empty, so two tags in a row do not create an
            // empty run.
            if (text.Length == 0)
                return;

            runs.Add(new LegalRun(text.ToString(), bold, href));
            text.Clear();
        }

        // Drops blank runs at either end and trims the outer edges of the rest.
        private static void TrimEdges(List<LegalRun> runs)
        {
            // Removes whitespace-only runs at the start and end. Blank runs in the middle are kept
            // because they separate words.
            while (runs.Count > 0 && runs[0].Text.Trim().Length == 0)
                runs.RemoveAt(0);

            while (runs.Count > 0 && runs[runs.Count - 1].Text.Trim().Length == 0)
                runs.RemoveAt(runs.Count - 1);

            // When every run was blank the list is left empty, and Parse then skips the block.
            if (runs.Count == 0)
                return;

            // Runs cannot be changed, so the end runs are rebuilt. With a single run, both trims
            // apply to that run one after the other.
            runs[0] = new LegalRun(
                runs[0].Text.TrimStart(),
                runs[0].Bold,
                runs[0].Href);

            int last = runs.Count - 1;
            runs[last] = new LegalRun(
                runs[last].Text.TrimEnd(),
                runs[last].Bold,
                runs[last].Href);
        }

        // Every inner tag is removed and its entities decoded, for headings and titles.
        private static string PlainText(string markup)
        {
            // br becomes a space so the words on either side do not join.
            string text = BreakRx.Replace(markup, " ");
            text = WebUtility.HtmlDecode(TagRx.Replace(text, string.Empty));
            // Newlines become spaces before collapsing because SpaceRx does not match them.
            return SpaceRx.Replace(text.Replace("\r", " ").Replace("\n", " "), " ").Trim();
        }

        /// <summary>
        /// Needs whitespace after the number. "3. Payments" and "1.2) Scope" lose the prefix, while
        /// "3.Payments" is left as it is.
        /// </summary>
        private static readonly Regex LeadingNumberRx = new Regex(
            @"^\s*\d+(\.\d+)*\s*[\.\)\-:]?\s+",
            RegexOptions.Compiled);

        public static string StripLeadingNumber(string title)
        {
            // The result is trimmed, so a prefix followed by several spaces leaves no space at the
            // start.
            return string.IsNullOrEmpty(title) ? title : LeadingNumberRx.Replace(title, string.Empty).Trim();
        }
    }
}
