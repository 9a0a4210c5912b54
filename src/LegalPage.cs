/*
 * Shows one of two legal documents, the terms or the privacy policy, as generated WPF elements
 * with a clickable section index. The reader can switch tabs, save a plain-text copy or go back.
 * Show picks the document, draws PolicyService's in-memory copy if one exists, then starts
 * Refresh. Refresh may try the disk copy, then a network refresh, and finally falls back to the
 * bundled sections. Whichever step lands calls Apply, which records the document and has Render
 * rebuild both lists and the heading anchors the index scrolls to. A counter bumped by each Show
 * lets a late async result see that a newer load has begun and drop itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Lanratra.VPN.Controls;
using Lanratra.VPN.Services;

namespace Lanratra.VPN
{
    /// <summary>
    /// The built-in legal document viewer - the Terms and Conditions (default) and the Privacy
    /// Policy behind a tab switch. Renders the cached copy when there is one, re-fetches it in the
    /// background and falls back to the bundled text otherwise.
    /// </summary>
    public partial class LegalPage : Page
    {
        // ---- state ------------------------------------------------------------------------
        private bool _showingPrivacy;
        /// <summary>
        /// The document currently rendered. Refresh compares against it to skip re-rendering the
        /// same instance, and PlainText exports it.
        /// </summary>
        private LegalDocument _current;

        // An open or a tab switch loads a document and may then re-fetch it in the background; a
        // re-fetch that finishes after the reader has moved on must not stomp the new document.
        private int _load;

        // Where "back" goes when there is no navigation history to return to.
        private readonly Func<Page> _returnTo;

        // One in-document anchor per section heading, in order; the index jumps to one.
        private readonly List<FrameworkElement> _anchors = new List<FrameworkElement>();

        /// <summary>
        /// Defaults to the terms tab with no return page, so Back relies on frame history or the
        /// main window.
        /// </summary>
        public LegalPage() : this(false, null) { }
        public LegalPage(bool showPrivacy) : this(showPrivacy, null) { }

        public LegalPage(bool showPrivacy, Func<Page> returnTo)
        {
            InitializeComponent();
            _returnTo = returnTo;
            // The constructor starts loading at once, so the first document is fetching before the
            // page is even shown.
            Show(showPrivacy);
        }

        // ---- document ---------------------------------------------------------------------
        private void Show(bool privacy)
        {
            _showingPrivacy = privacy;
            // Each call takes a fresh token. Any Refresh still running from an earlier call then
            // sees a different _load and returns without touching the page.
            int token = ++_load;

            // Only the tab matching the document shown carries the "on" tag; the other is cleared.
            TermsTab.Tag = privacy ? null : "on";
            PrivacyTab.Tag = privacy ? "on" : null;

            DocEyebrow.SetValue(Tracking.TextProperty, privacy ? "PRIVACY" : "TERMS");
            DocTitle.Text = privacy ? "Privacy Policy" : "Terms and Conditions";

            var kind = privacy ? PolicyKind.Privacy : PolicyKind.Terms;
            var cached = PolicyService.Cached(kind);
            if (cached != null)
            {
                Apply(cached);
            }
            else
            {
                // With nothing in memory, the previous document's lists and index are cleared and
                // a fetching message stays up until Refresh applies something.
                SectionList.ItemsSource = null;
                IndexList.ItemsSource = null;
                _current = null;
                DocVersion.Text = "EVTALIO Technologies OÜ";
                DocStatus.Text = "Fetching the current version…";
                DocStatus.Visibility = Visibility.Visible;
            }

            // Runs whether or not a cached copy was shown, so an on-screen copy can still be
            // replaced by a fresher one.
            Refresh(kind, token, cached != null);
        }

        /// <summary>
        /// Called without await, so Show returns immediately. Every await here is followed by a
        /// token check, because the reader may have switched tabs in the meantime.
        /// </summary>
        private async void Refresh(PolicyKind kind, int token, bool haveCached)
        {
            // Without an in-memory copy, try the one on disk first.
            if (!haveCached)
            {
                LegalDocument fromDisk = await PolicyService.FromDiskAsync(kind);
                if (token != _load) return;     // the reader has moved on
                if (fromDisk != null) { Apply(fromDisk); haveCached = true; }
            }

            LegalDocument fresh = null;
            // A refresh that throws is treated the same as one that returns nothing.
            try { fresh = await PolicyService.RefreshAsync(kind); } catch { }
            if (token != _load) return;         // the reader has moved on

            if (fresh != null)
            {
                // If the service hands back the very instance already applied, the lists are not
                // rebuilt.
                if (!ReferenceEquals(fresh, _current)) Apply(fresh);
                return;
            }

            // haveCached is also true once the disk copy was applied above, so a failed refresh
            // never swaps a disk copy for the bundled text.
            if (haveCached) return;             // keep what is on screen
            Apply(Bundled(kind));               // nothing cached, no network - the bundled text
        }

        private void Apply(LegalDocument document)
        {
            _current = document;
            DocStatus.Visibility = Visibility.Collapsed;
            DocVersion.Text = VersionLine(document);
            Render(document.Sections);
        }

        private static LegalDocument Bundled(PolicyKind kind)
        {
            // The fallback used when neither a fetched nor a disk-cached copy is available.
            bool privacy = kind == PolicyKind.Privacy;
            // Built anew on each call from the compiled-in LegalContent sections for the kind,
            // with fixed date strings.
            return new LegalDocument
            {
                Title = privacy ? "Privacy Policy" : "Terms and Conditions",
                EffectiveDate = "12 September 2026",
                LastUpdated = "12 September 2026",
                Sections = privacy ? LegalContent.Privacy : LegalContent.Terms,
            };
        }

        internal static string VersionLine(LegalDocument document)
        {
            // Prefers LastUpdated, then EffectiveDate. A null document or blank dates fall back to
            // the fixed date below, so the line always carries a date.
            string date = document == null ? null
                : !string.IsNullOrWhiteSpace(document.LastUpdated) ? document.LastUpdated
                : document.EffectiveDate;
            if (string.IsNullOrWhiteSpace(date)) date = "12 September 2026";
            return "Last updated " + date + "  ·  EVTALIO Technologies OÜ";
        }

        // ---- body -------------------------------------------------------------------------
        private void Render(LegalSection[] sections)
        {
            // Cleared first so anchor positions line up with the new headings that the new index
            // rows will point to.
            _anchors.Clear();
            var doc = new List<FrameworkElement>();
            var index = new List<FrameworkElement>();
            int number = 0;

            // Null sections produce empty lists rather than leaving the previous document on
            // screen.
            if (sections == null) { SectionList.ItemsSource = doc; IndexList.ItemsSource = index; return; }

            foreach (var section in sections)
            {
                // Preamble sections get no number, heading or index row, and their blocks use a
                // 14-unit bottom gap instead of 12.
                if (section.IsPreamble)
                {
                    foreach (var block in section.Blocks) doc.Add(Block(block, 14));
                    continue;
                }

                // Only non-preamble sections are counted. With a preamble followed by three
                // sections, the headings read 1 to 3 and the anchors sit at 0 to 2.
                number++;
                var heading = Heading(number, section.Title);
                _anchors.Add(heading);
                doc.Add(heading);
                foreach (var block in section.Blocks) doc.Add(Block(block, 12));

                // _anchors.Count - 1 is the position of the heading just added, so each index row
                // scrolls to its own section.
                index.Add(IndexRow(number, section.Title, _anchors.Count - 1));
            }

            SectionList.ItemsSource = doc;
            IndexList.ItemsSource = index;
        }

        private FrameworkElement Heading(int number, string title)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 22, 0, 10),
            };
            panel.Children.Add(new TextBlock
            {
                Text = number.ToString(),
                Width = 22,
                FontFamily = (FontFamily)FindResource("PoppinsBold"),
                FontSize = 16,
                Foreground = Hex("#E8172E"),
            });
            panel.Children.Add(new TextBlock
            {
                Text = title,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = (FontFamily)FindResource("PoppinsBold"),
                FontSize = 16,
                Foreground = Hex("#FFFFFF"),
            });
            return panel;
        }

        /// <summary>
        /// bottom is the gap below a plain paragraph. Bullets use 4 less, floored at zero, and
        /// subheadings ignore it in favour of fixed margins.
        /// </summary>
        private FrameworkElement Block(LegalBlock block, double bottom)
        {
            if (block.Kind == LegalBlockKind.SubHeading)
            {
                var sub = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 21,
                    Margin = new Thickness(0, 14, 0, 8),
                    FontFamily = (FontFamily)FindResource("PoppinsSemiBold"),
                    FontSize = 14,
                    Foreground = Hex("#FFFFFF"),
                };
                Fill(sub, block);
                return sub;
            }

            if (block.Kind == LegalBlockKind.Bullet)
            {
                // A 16-wide column holds the bullet glyph and the text fills the rest, with the
                // whole row indented by 6.
                var grid = new Grid
                {
                    Margin = new Thickness(6, 0, 0, Math.Max(0, bottom - 4)),
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(16) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    },
                };
                grid.Children.Add(new TextBlock
                {
                    Text = "•",
                    VerticalAlignment = VerticalAlignment.Top,
                    FontFamily = (FontFamily)FindResource("PoppinsRegular"),
                    FontSize = 14,
                    LineHeight = 23,
                    Foreground = Hex("#6B6B78"),
                });
                // The inner paragraph has no margin because the grid carries the spacing.
                var text = Paragraph(0, 0);
                Fill(text, block);
                Grid.SetColumn(text, 1);
                grid.Children.Add(text);
                return grid;
            }

            var paragraph = Paragraph(0, bottom);
            Fill(paragraph, block);
            return paragraph;
        }

        private TextBlock Paragraph(double top, double bottom)
        {
            return new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 23,
                Margin = new Thickness(0, top, 0, bottom),
                FontFamily = (FontFamily)FindResource("PoppinsRegular"),
                FontSize = 14,
                Foreground = Hex("#C9C9D2"),
            };
        }

        private void Fill(TextBlock target, LegalBlock block)
        {
            // Each run becomes a hyperlink when Link accepts its Href, and a plain run otherwise.
            // Bold plain runs switch to semibold white; the rest take the block's colour.
            foreach (var run in block.Runs)
            {
                var href = Link(run.Href);
                if (href != null)
                {
                    var link = new Hyperlink(new Run(run.Text))
                    {
                        NavigateUri = href,
                        Foreground = Hex("#FF4A5C"),
                        TextDecorations = null,          // inline & the accent carry the link
                    };
                    link.RequestNavigate += Link_RequestNavigate;
                    target.Inlines.Add(link);
                }
                else
                {
                    target.Inlines.Add(new Run(run.Text)
                    {
                        FontWeight = run.Bold ? FontWeights.SemiBold : FontWeights.Normal,
                        Foreground = run.Bold ? Hex("#FFFFFF") : target.Foreground,
                    });
                }
            }
        }

        /// <summary>
        /// After trimming, only absolute mailto, http or https URIs are accepted. Relative hrefs
        /// and other schemes return null, so the run renders as plain text.
        /// </summary>
        private static Uri Link(string href)
        {
            if (string.IsNullOrWhiteSpace(href)) return null;
            Uri uri;
            if (!Uri.TryCreate(href.Trim(), UriKind.Absolute, out uri)) return null;
            return uri.Scheme == Uri.UriSchemeMailto || uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps
                ? uri
                : null;
        }

        private void Link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Marked handled so the hosting frame does not navigate itself. The URI opens through
            // the shell, and any failure becomes a warning notice.
            e.Handled = true;
            try { Process.Start(new ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true }); }
            catch (Exception ex) { Notify.Warn("Legal", "Could not open that link", ex.Message); }
        }

        private FrameworkElement IndexRow(int number, string title, int anchorIndex)
        {
            var grid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 11),
                Cursor = Cursors.Hand,
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var numeral = new TextBlock
            {
                Text = number.ToString(),
                VerticalAlignment = VerticalAlignment.Top,
                FontFamily = (FontFamily)FindResource("PoppinsRegular"),
                FontSize = 12.5,
                Foreground = Hex("#6B6B78"),
            };
            grid.Children.Add(numeral);

            var label = new TextBlock
            {
                Text = title,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 18,
                FontFamily = (FontFamily)FindResource("PoppinsRegular"),
                FontSize = 12.5,
                Foreground = Hex("#C9C9D2"),
            };
            Grid.SetColumn(label, 1);
            grid.Children.Add(label);

            // Hovering anywhere on the row, numeral included, brightens the title.
            grid.MouseEnter += (s, e) => label.Foreground = Hex("#FFFFFF");
            grid.MouseLeave += (s, e) => label.Foreground = Hex("#C9C9D2");
            // Captures the anchor position assigned in Render. ScrollTo range-checks it before
            // use.
            grid.MouseLeftButtonUp += (s, e) => ScrollTo(anchorIndex);
            return grid;
        }

        private void ScrollTo(int anchorIndex)
        {
            if (anchorIndex < 0 || anchorIndex >= _anchors.Count) return;
            // BringIntoView asks the enclosing scroll viewer to scroll the heading into sight.
            _anchors[anchorIndex].BringIntoView();
        }

        // ---- actions ----------------------------------------------------------------------
        private void ShowTerms_Click(object sender, RoutedEventArgs e)
        {
            // A click on the tab already shown does nothing, so it neither restarts the load nor
            // jumps back to the top.
            if (!_showingPrivacy) return;
            Show(false);
            DocScroller.ScrollToTop();
        }

        private void ShowPrivacy_Click(object sender, RoutedEventArgs e)
        {
            if (_showingPrivacy) return;
            Show(true);
            DocScroller.ScrollToTop();
        }

        private void SavePdf_Click(object sender, RoutedEventArgs e)
        {
            // The export is the plain text built by PlainText, offered under a .txt name and
            // filter.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = (_showingPrivacy ? "Lanratra privacy policy" : "Lanratra terms and conditions") + ".txt",
                Filter = "Text file (*.txt)|*.txt",
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                System.IO.File.WriteAllText(dialog.FileName, PlainText());
                Notify.Done("Legal", "Saved", "A copy of the document was written to " + dialog.FileName + ".");
            }
            catch (Exception ex) { Notify.Warn("Legal", "Could not save the document", ex.Message); }
        }

        private string PlainText()
        {
            // Exports the document on screen, or the bundled text when nothing has been applied
            // yet, such as while the page is still fetching. The title and version lines are
            // copied from the page itself.
            var doc = _current ?? Bundled(_showingPrivacy ? PolicyKind.Privacy : PolicyKind.Terms);
            var builder = new StringBuilder();
            builder.AppendLine(DocTitle.Text);
            builder.AppendLine(DocVersion.Text);
            builder.AppendLine();

            int number = 0;
            // Numbering mirrors Render: preamble blocks are written without a numbered heading.
            foreach (var section in doc.Sections ?? new LegalSection[0])
            {
                if (!section.IsPreamble)
                {
                    number++;
                    builder.AppendLine();
                    builder.AppendLine(number + ". " + section.Title);
                }
                // Bullets are written indented with a dash. Every other block, subheadings
                // included, is written as its text alone.
                foreach (var block in section.Blocks)
                    builder.AppendLine(block.Kind == LegalBlockKind.Bullet ? "  - " + block.Text : block.Text);
            }
            return builder.ToString();
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // Step back through the frame history when there is one.
            var navigation = NavigationService;
            // Frame history takes priority over the caller's return page.
            if (navigation != null && navigation.CanGoBack)
            {
                navigation.GoBack();
                return;
            }

            // Otherwise return to whatever page the caller asked for.
            if (_returnTo != null && NavigationService != null)
            {
                // _returnTo is invoked here, so the page it supplies is created only when Back is
                // used.
                NavigationService.Navigate(_returnTo());
                return;
            }

            // Without history or a return page, the main window decides by login state: settings
            // when logged in, login otherwise.
            var window = Window.GetWindow(this) as MainContainerWindow;
            if (window == null) return;

            if (AuthTokenManager.IsLoggedIn) window.NavigateToSettingsPage();
            else window.NavigateToLoginPage();
        }

        private static SolidColorBrush Hex(string hex)
        {
            // Parses the colour string and creates a new brush on every call. ConvertFromString
            // throws on a string it cannot parse.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
    }
}
