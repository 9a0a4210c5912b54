/*
 * Shows an in-window modal dialog and hands its outcome back as an awaitable result. ShowAsync
 * builds the control, fills it from the options through Apply and its ApplyTone, ApplyField,
 * ApplyDetail, ApplyChoices and ApplyNotes helpers, adds it to the panel found by OverlayHost, and
 * returns a task. Typing, choice clicks and key presses update the picked code, the field error
 * and whether the primary button is enabled. Cancel and RunPrimary both end in Close, which fades
 * the control out, removes it from the host and only then completes the task. A static reference
 * tracks the dialog on screen, so opening a new one first closes the old one as cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Lanratra.VPN.Helpers;

namespace Lanratra.VPN
{
    /// <summary>
    /// The app's own dialog: a modal laid over the window in place of the
    /// operating system's message boxes.
    ///
    /// Shown through OverlayHost, so it covers exactly what that window covers.
    /// Awaitable: callers get a <see cref="LanratraDialogResult"/>.
    /// </summary>
    public partial class LanratraDialog : UserControl
    {
        // --- Glyphs ----------------------------------------------------------
        // Feather-style strokes (24px grid, 1.75 weight).

        public const string GlyphCard     = "M2 7h20M2 7a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2M2 7v10a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2V7M6 15h4";
        public const string GlyphWarning  = "M12 9v4M12 17h.01M10.3 3.9 1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0Z";
        public const string GlyphCheck    = "M22 11.1V12a10 10 0 1 1-5.9-9.1M22 4 12 14l-3-3";
        public const string GlyphPhone    = "M15 2H9a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h6a2 2 0 0 0 2-2V4a2 2 0 0 0-2-2ZM12 18h.01";
        public const string GlyphKey      = "M2 15.5a5.5 5.5 0 1 0 11 0a5.5 5.5 0 1 0-11 0ZM21 2l-9.6 9.6M15.5 7.5l3 3L22 7l-3-3";
        public const string GlyphSignOut  = "M9 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h4M16 17l5-5-5-5M21 12H9";
        public const string GlyphDownload = "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4M7 10l5 5 5-5M12 15V3";
        public const string GlyphInfo     = "M12 22a10 10 0 1 0 0-20 10 10 0 0 0 0 20ZM12 16v-4M12 8h.01";

        /// <summary>
        /// The dialog currently on screen, or null. ShowAsync reads it to close an earlier dialog,
        /// and Close clears it only while it still points at the closing instance.
        /// </summary>
        private static LanratraDialog _current;

        /// <summary>
        /// Created in ShowAsync and completed once, in the fade-out handler of Close.
        /// </summary>
        private TaskCompletionSource<LanratraDialogResult> _completion;
        /// <summary>
        /// Kept after Apply because the value, validation, focus and detail logic all read it
        /// later.
        /// </summary>
        private LanratraDialogOptions _options;
        /// <summary>
        /// The panel this dialog was added to; Close removes the dialog from it.
        /// </summary>
        private Panel _host;

        /// <summary>Chip codes are a closed set; the detail choice is the escape valve.</summary>
        private List<DialogChoice> _choices = new List<DialogChoice>();
        /// <summary>
        /// Code of the selected chip or picker entry; null means nothing is picked. Clicking the
        /// same chip twice sets it back to null.
        /// </summary>
        private string _pickedCode;

        /// <summary>How many choices paint as chips before the dialog falls back to a
        /// picker.</summary>
        private const int ChipLimit = 12;
        /// <summary>
        /// Set on the first Close so that Escape, a scrim click and the buttons cannot start a
        /// second fade or set the result twice.
        /// </summary>
        private bool _closing;

        public LanratraDialog()
        {
            // Builds the named parts such as TitleText, PrimaryButton and CardScale, which Apply
            // and the handlers use.
            InitializeComponent();
        }

        /// <summary>
        /// Shows the dialog over the current window and resolves with what the person
        /// did. If a dialog is already up it is dismissed as cancelled — two modals at
        /// once has no sane answer.
        /// </summary>
        public static Task<LanratraDialogResult> ShowAsync(LanratraDialogOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            // Controls must be created on the UI thread. A call from another thread runs again
            // there, and its task is returned unchanged.
            if (!Application.Current.Dispatcher.CheckAccess())
                return Application.Current.Dispatcher.Invoke(() => ShowAsync(options));

            // An earlier dialog still on screen resolves with Confirmed = false before this one
            // opens. Its fade-out can overlap this dialog's fade-in.
            if (_current != null) _current.Close(new LanratraDialogResult { Confirmed = false });

            var dialog = new LanratraDialog();
            dialog.Apply(options);

            // With no host, the dialog is never shown or recorded in _current, and the caller gets
            // an already finished, unconfirmed result.
            var host = Lanratra.VPN.Helpers.OverlayHost.Resolve();
            if (host == null)
                return Task.FromResult(new LanratraDialogResult { Confirmed = false });

            dialog._host = host;
            dialog._completion = new TaskCompletionSource<LanratraDialogResult>();
            _current = dialog;

            host.Children.Add(dialog);
            // Z-index 2000 puts the dialog above the host's other children, as long as none of
            // them is set higher.
            OverlayHost.StretchOver(host, dialog);
            Panel.SetZIndex(dialog, 2000);

            // Focus and the entry animation wait until the control is in the visual tree.
            dialog.Loaded += dialog.OnLoaded;
            return dialog._completion.Task;
        }

        // --- Conveniences ----------------------------------------------------

        /// <summary>
        /// The failure question: Retry / Close, with the technical detail and error
        /// code shown. Returns true when the person asked for another go.
        /// </summary>
        public static async Task<bool> FailedAsync(string title, string body,
            string technicalDetail, string errorCode, string retryLabel = "Try again")
        {
            var result = await ShowAsync(new LanratraDialogOptions
            {
                Tone = DialogTone.Danger,
                Glyph = GlyphWarning,
                Kicker = "Something went wrong",
                Title = title,
                Body = body,
                TechnicalDetail = technicalDetail,
                ErrorCode = errorCode,
                CancelLabel = "Close",
                PrimaryLabel = retryLabel
            });
            // True only when the retry button was pressed and any validation passed. Close, Escape
            // and a scrim click all give false.
            return result.Confirmed;
        }

        /// <summary>A yes/no question, returning the answer.</summary>
        public static async Task<bool> ConfirmAsync(LanratraDialogOptions options)
        {
            var result = await ShowAsync(options);
            return result.Confirmed;
        }

        /// <summary>
        /// An outcome with one button. Outcomes are messages, not questions, so no
        /// Cancel is shown: nothing is declined here because nothing is offered.
        /// </summary>
        public static Task<LanratraDialogResult> TellAsync(DialogTone tone, string kicker,
            string title, string body, string buttonLabel, string glyph = null)
        {
            // A null CancelLabel hides the Cancel button. Escape and a scrim click still close the
            // dialog as unconfirmed.
            return ShowAsync(new LanratraDialogOptions
            {
                Tone = tone,
                Glyph = glyph,
                Kicker = kicker,
                Title = title,
                Body = body,
                PrimaryLabel = buttonLabel,
                CancelLabel = null
            });
        }

        // --- Presentation ----------------------------------------------------

        private void Apply(LanratraDialogOptions options)
        {
            _options = options;

            // The kicker shows in upper case. When it is null or empty, it is collapsed and takes
            // no space.
            Kicker.Text = (options.Kicker ?? string.Empty).ToUpperInvariant();
            Kicker.Visibility = string.IsNullOrEmpty(options.Kicker) ? Visibility.Collapsed : Visibility.Visible;
            TitleText.Text = options.Title ?? string.Empty;
            BodyText.Text = options.Body ?? string.Empty;
            BodyText.Visibility = string.IsNullOrEmpty(options.Body) ? Visibility.Collapsed : Visibility.Visible;

            ApplyTone(options.Tone, options.Glyph);
            ApplyField(options);
            ApplyDetail(options);
            ApplyChoices(options);
            ApplyNotes(options.Notes);

            // A missing PrimaryLabel falls back to "Continue". An empty string is kept as empty
            // text.
            PrimaryButton.Content = options.PrimaryLabel ?? "Continue";
            if (string.IsNullOrEmpty(options.CancelLabel))
                CancelButton.Visibility = Visibility.Collapsed;
            else
                CancelButton.Content = options.CancelLabel;

            // Runs last because it needs _options and the visible field. With RequireField set,
            // the button starts disabled until something is typed.
            RefreshPrimaryEnabled();
        }

        private void ApplyTone(DialogTone tone, string glyph)
        {
            Color accent;
            Color filled;
            Color onFilled;
            Color plate;
            Color stroke;

            // Danger and Success have their own colours. Every other tone uses the default branch.
            switch (tone)
            {
                case DialogTone.Danger:
                    accent = FromHex("#FF8D99");
                    filled = FromHex("#C42B1C");
                    onFilled = Colors.White;
                    // Eight-digit hex values are ARGB, so the first pair is the alpha. Here the
                    // plate is a translucent tint of the filled red.
                    plate = FromHex("#29C42B1C");
                    stroke = FromHex("#FF6B5C");
                    break;
                case DialogTone.Success:
                    accent = FromHex("#2FD07A");
                    filled = FromHex("#2FD07A");
                    onFilled = FromHex("#08260F");
                    plate = FromHex("#242FD07A");
                    stroke = FromHex("#2FD07A");
                    break;
                default:
                    accent = FromHex("#8B8B97");
                    filled = FromHex("#E8172E");
                    onFilled = Colors.White;
                    plate = FromHex("#1FE8172E");
                    stroke = FromHex("#E8172E");
                    break;
            }

            Kicker.Foreground = new SolidColorBrush(accent);
            PrimaryButton.Background = new SolidColorBrush(filled);
            PrimaryButton.Foreground = new SolidColorBrush(onFilled);

            // No glyph means no icon plate at all. The tone still colours the kicker and the
            // primary button.
            if (string.IsNullOrEmpty(glyph))
            {
                IconPlate.Visibility = Visibility.Collapsed;
            }
            else
            {
                IconPlate.Visibility = Visibility.Visible;
                IconPlate.Background = new SolidColorBrush(plate);
                IconGlyph.Stroke = new SolidColorBrush(stroke);
                // The glyph is path markup such as the Glyph constants. A string that is not valid
                // path markup makes Geometry.Parse throw while the dialog is being built.
                IconGlyph.Data = Geometry.Parse(glyph);
            }
        }

        private void ApplyField(LanratraDialogOptions options)
        {
            // With no field, CurrentValue is empty and Snapshot returns an empty Value.
            if (options.Field == DialogField.None)
            {
                InputArea.Visibility = Visibility.Collapsed;
                return;
            }

            InputArea.Visibility = Visibility.Visible;
            InputPlaceholder.Text = options.FieldPlaceholder ?? string.Empty;

            // Optional prefix slot (a phone country code) beside the main field.
            if (!string.IsNullOrEmpty(options.PrefixPlaceholderText))
            {
                // The prefix slot appears only when PrefixPlaceholderText is set. Once it is
                // visible, Snapshot sends its text back as ChoiceCode instead of the picked chip
                // code.
                PrefixBorder.Visibility = Visibility.Visible;
                PrefixPlaceholder.Text = options.PrefixPlaceholderText;
                PrefixField.Text = options.PrefixValue ?? string.Empty;
                PrefixPlaceholder.Visibility = string.IsNullOrEmpty(PrefixField.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
            }

            // Password uses the masked box; every other field kind uses the plain text box.
            if (options.Field == DialogField.Password)
            {
                PasswordField.Visibility = Visibility.Visible;
            }
            else
            {
                TextField.Visibility = Visibility.Visible;
            }
        }

        private void ApplyDetail(LanratraDialogOptions options)
        {
            // Visibility is tested with IsNullOrWhiteSpace, so a detail that is only spaces stays
            // hidden even though its text is set.
            DetailBox.Visibility = string.IsNullOrWhiteSpace(options.TechnicalDetail)
                ? Visibility.Collapsed : Visibility.Visible;
            DetailText.Text = options.TechnicalDetail ?? string.Empty;

            // The code is shown with an "Error " prefix, so "E42" reads "Error E42". An empty or
            // whitespace-only code is hidden.
            ErrorCodeText.Visibility = string.IsNullOrWhiteSpace(options.ErrorCode)
                ? Visibility.Collapsed : Visibility.Visible;
            ErrorCodeText.Text = string.IsNullOrEmpty(options.ErrorCode)
                ? string.Empty : "Error " + options.ErrorCode;
        }

        private void CopyDetail_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard access can throw when another process holds the clipboard. A failed copy
            // is silently dropped and the dialog stays open.
            try { Clipboard.SetText(DetailText.Text ?? string.Empty); } catch (Exception) { }
        }

        // --- Choices ---------------------------------------------------------

        private void ApplyChoices(LanratraDialogOptions options)
        {
            // Copies the caller's sequence so later changes to it do not affect the chips.
            _choices = options.Choices == null
                ? new List<DialogChoice>() : new List<DialogChoice>(options.Choices);

            if (_choices.Count == 0)
            {
                ChoiceArea.Visibility = Visibility.Collapsed;
                return;
            }

            ChoiceArea.Visibility = Visibility.Visible;
            DetailPlaceholder.Text = options.DetailPlaceholderText ?? string.Empty;

            // Up to 12 choices show as chips; 13 or more switch to a dropdown of labels. In
            // dropdown mode PaintChoices is not called, so the detail box is never shown there.
            if (_choices.Count > ChipLimit)
            {
                // Chips stopped fitting — a grid that clips is worse than a menu.
                ChoiceList.Visibility = Visibility.Collapsed;
                ChoicePicker.Visibility = Visibility.Visible;
                ChoicePicker.ItemsSource = _choices.Select(c => c.Label).ToList();
                // Uses the caller's preferred label, or else the first choice. Setting
                // SelectedItem fires ChoicePicker_Changed, which sets _pickedCode.
                ChoicePicker.SelectedItem = options.SelectedChoiceLabel
                    ?? (_choices.Count > 0 ? _choices[0].Label : null);
                return;
            }

            PaintChoices();
        }

        /// <summary>
        /// Repaints the chips for the current selection. Dark, red on selection.
        /// Rebuilt rather than styled per button so the selected state is one
        /// data-bound rule.
        /// </summary>
        private void PaintChoices()
        {
            // Each chip is an anonymous object carrying its code and brushes. The item template
            // binds to these property names, so renaming one breaks the binding.
            var items = new List<object>();
            foreach (var choice in _choices)
            {
                bool picked = choice.Code == _pickedCode;
                items.Add(new
                {
                    Code = choice.Code,
                    Label = choice.Label,
                    Fill = Brush(picked ? "#29E8172E" : "#14FFFFFF"),
                    Border = Brush(picked ? "#E8172E" : "#00000000"),
                    Ink = Brush(picked ? "#FFFFFF" : "#C9C9D2")
                });
            }
            ChoiceList.ItemsSource = items;

            // The free-text detail box opens only when the picked code equals DetailChoiceCode. A
            // null DetailChoiceCode keeps it closed.
            bool showDetail = _options != null
                && _options.DetailChoiceCode != null
                && _pickedCode == _options.DetailChoiceCode;
            DetailBorder.Visibility = showDetail ? Visibility.Visible : Visibility.Collapsed;
            if (!showDetail)
            {
                // A pick of something else discards the half-typed note.
                DetailField.Text = string.Empty;
            }
        }

        private void ChoicePicker_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Maps the chosen label back to a code. If two choices share a label, the first one
            // wins. A null selection leaves nothing picked.
            string label = ChoicePicker.SelectedItem as string;
            var match = _choices.FirstOrDefault(c => c.Label == label);
            _pickedCode = match == null ? null : match.Code;
        }

        private void Choice_Click(object sender, MouseButtonEventArgs e)
        {
            // Each chip's Tag holds its choice code. A sender without a string Tag gives null,
            // which only clears the selection or leaves it cleared.
            string code = (sender as FrameworkElement)?.Tag as string;
            _pickedCode = _pickedCode == code ? null : code;   // click again to clear
            // A new pick removes any validation message from the last attempt.
            ClearFieldError();
            PaintChoices();
        }

        private void Detail_Changed(object sender, TextChangedEventArgs e)
        {
            // Toggles the hint caption for the detail box, the same way as for the main field.
            DetailPlaceholder.Visibility = string.IsNullOrEmpty(DetailField.Text)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private static SolidColorBrush Brush(string hex)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// Both a null and an empty sequence hide the notes list.
        /// </summary>
        private void ApplyNotes(IEnumerable<string> notes)
        {
            if (notes == null)
            {
                NotesList.Visibility = Visibility.Collapsed;
                return;
            }
            var list = new List<string>(notes);
            if (list.Count == 0)
            {
                NotesList.Visibility = Visibility.Collapsed;
                return;
            }
            NotesList.ItemsSource = list;
            NotesList.Visibility = Visibility.Visible;
        }

        private string CurrentValue
        {
            get
            {
                // Returns an empty string before Apply runs or when there is no field, so
                // RefreshPrimaryEnabled and Snapshot never read a hidden box.
                if (_options == null || _options.Field == DialogField.None) return string.Empty;
                return _options.Field == DialogField.Password
                    ? PasswordField.Password
                    : TextField.Text;
            }
        }

        private void RefreshPrimaryEnabled()
        {
            if (_options == null) return;
            // Enabled unless a value is required and missing. For example, RequireField with "  "
            // typed gives IsNullOrWhiteSpace true, so the button stays disabled.
            PrimaryButton.IsEnabled = !_options.RequireField || !string.IsNullOrWhiteSpace(CurrentValue);
        }

        private void Prefix_Changed(object sender, TextChangedEventArgs e)
        {
            PrefixPlaceholder.Visibility = string.IsNullOrEmpty(PrefixField.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            // Editing the prefix also clears a validation message, since the validator may have
            // rejected the prefix.
            ClearFieldError();
        }

        /// <summary>
        /// Takes RoutedEventArgs so one handler can serve both the text box and the password box
        /// change events.
        /// </summary>
        private void Field_Changed(object sender, RoutedEventArgs e)
        {
            // WPF has no placeholder for a single-line box, so the hint is a
            // caption shown while the entry is empty.
            InputPlaceholder.Visibility = string.IsNullOrEmpty(CurrentValue)
                ? Visibility.Visible : Visibility.Collapsed;
            ClearFieldError();
            // Refreshed on every keystroke so the Return key and the button follow RequireField
            // right away.
            RefreshPrimaryEnabled();
        }

        private void ShowFieldError(string message)
        {
            FieldError.Text = message;
            FieldError.Visibility = Visibility.Visible;
            // Shows the message and paints the input border red. Cleared by ClearFieldError on the
            // next edit or chip click.
            InputBorder.BorderBrush = new SolidColorBrush(FromHex("#C42B1C"));
        }

        private void ClearFieldError()
        {
            FieldError.Visibility = Visibility.Collapsed;
            InputBorder.BorderBrush = new SolidColorBrush(FromHex("#14FFFFFF"));
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Keyboard focus on the control lets OnKeyDown receive Escape and Return even when
            // there is no field.
            Focus();
            Keyboard.Focus(this);

            // Password and Phone fields get focus. Any other field kind leaves focus on the dialog
            // itself.
            if (_options != null && _options.Field == DialogField.Password)
                PasswordField.Focus();
            else if (_options != null && _options.Field == DialogField.Phone)
                TextField.Focus();

            // The card settles in rather than appearing.
            var fade = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120));
            // Fades in over 120 ms while the card scales up from 97%. Close uses the same duration
            // for its fade-out.
            BeginAnimation(OpacityProperty, fade);

            var scale = new System.Windows.Media.Animation.DoubleAnimation(0.97, 1, TimeSpan.FromMilliseconds(120))
            {
                EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };
            CardScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scale);
            CardScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scale);
        }

        // --- Input -----------------------------------------------------------

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape always cancels, even when no Cancel button is shown.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Cancel();
                return;
            }
            // Return follows the button's enabled state. While validation runs, the button is
            // disabled, so pressing Return again does nothing.
            if (e.Key == Key.Return && PrimaryButton.IsEnabled)
            {
                e.Handled = true;
                RunPrimary();
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// A click on the backdrop outside the card closes the dialog as unconfirmed.
        /// </summary>
        private void Scrim_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { Cancel(); }
        private void Cancel_Click(object sender, RoutedEventArgs e) { Cancel(); }
        private void Primary_Click(object sender, RoutedEventArgs e) { RunPrimary(); }

        private void Cancel()
        {
            // A cancel still records the typed value and choice, but with Confirmed = false.
            Close(Snapshot(false));
        }

        /// <summary>
        /// async void because it is called from event handlers. Any validator exception is caught
        /// below, so none escapes here.
        /// </summary>
        private async void RunPrimary()
        {
            if (_options != null && _options.Validate != null)
            {
                // Disabling the button during validation blocks repeated clicks and Return presses
                // until the validator answers.
                PrimaryButton.IsEnabled = false;
                string error;
                // The validator gets the same snapshot that would be returned. A thrown exception
                // is shown as its message, like a returned error.
                try { error = await _options.Validate(Snapshot(true)); }
                catch (Exception ex) { error = ex.Message; }

                if (!string.IsNullOrEmpty(error))
                {
                    ShowFieldError(error);
                    // Re-enables the button under the RequireField rule so the person can fix the
                    // input and try again.
                    RefreshPrimaryEnabled();
                    return;
                }
            }
            // A null or empty validator answer, or no validator at all, confirms the dialog.
            Close(Snapshot(true));
        }

        private LanratraDialogResult Snapshot(bool confirmed)
        {
            // Which parts are visible decides what comes back. The detail text returns only while
            // its box is visible, and null otherwise.
            return new LanratraDialogResult
            {
                Confirmed = confirmed,
                Value = CurrentValue,
                // When the prefix slot is shown, its code travels back as the choice.
                ChoiceCode = PrefixBorder.Visibility == Visibility.Visible ? PrefixField.Text : _pickedCode,
                Detail = DetailBorder.Visibility == Visibility.Visible ? DetailField.Text : null
            };
        }

        private void Close(LanratraDialogResult result)
        {
            if (_closing) return;
            _closing = true;
            // Clears the static reference only if it still points at this dialog, so a newer
            // dialog opened meanwhile is not forgotten.
            if (ReferenceEquals(_current, this)) _current = null;

            var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120));
            // The caller's await finishes only after the 120 ms fade, once the control has been
            // removed from the host. TrySetResult ignores any second completion.
            fade.Completed += (s, e) =>
            {
                if (_host != null) _host.Children.Remove(this);
                if (_completion != null) _completion.TrySetResult(result);
            };
            BeginAnimation(OpacityProperty, fade);
        }

        private static Color FromHex(string hex)
        {
            // Parses #RRGGBB or #AARRGGBB. A malformed string throws, which only fixed literals
            // here avoid.
            return (Color)ColorConverter.ConvertFromString(hex);
        }
    }
}
