using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Lanratra.VPN.Helpers;

namespace Lanratra.VPN {
    /// <summary>
    /// Describes what to show in <see cref="SimpleDialog"/>.
    /// </summary>
    public class LanratraDialogOptions {
        /// <summary>Accent for the dialog.</summary>
        public DialogTone Tone { get; set; } = DialogTone.Neutral;

        /// <summary>Glyph shown in the icon area.</summary>
        public string Glyph { get; set; }

        /// <summary>Optional kicker above the title.</summary>
        public string Kicker { get; set; }

        /// <summary>Headline.</summary>
        public string Title { get; set; }

        /// <summary>Body paragraph.</summary>
        public string Body { get; set; }

        /// <summary>
        /// Optional input under the message. Leave as
        /// <see cref="DialogField.None"/> to hide.
        /// </summary>
        public DialogField Field { get; set; } = DialogField.None;

        /// <summary>Placeholder text for free-text fields.</summary>
        public string FieldPlaceholder { get; set; }

        /// <summary>Optional list of notes shown in the dialog.</summary>
        public IEnumerable<string> Notes { get; set; }

        /// <summary>Label on the primary button.</summary>
        public string PrimaryLabel { get; set; }

        /// <summary>Label on the cancel button.</summary>
        public string CancelLabel { get; set; } = "Cancel";

        /// <summary>Whether the field must be filled in.</summary>
        public bool RequireField { get; set; }

        /// <summary>
        /// Optional validation that receives the current result and returns
        /// an error message, or null/empty when the input is valid.
        /// </summary>
        public Func<LanratraDialogResult, Task<string>> Validate { get; set; }

        /// <summary>
        /// Items rendered when <see cref="Field"/> is
        /// <see cref="DialogField.ChoiceChips"/>. The user's selection is
        /// returned via <see cref="LanratraDialogResult.ChoiceCode"/>.
        /// </summary>
        public IEnumerable<DialogChoice> Choices { get; set; }

        /// <summary>
        /// Choice code for which an additional free-text detail is requested.
        /// </summary>
        public string DetailChoiceCode { get; set; }

        /// <summary>Placeholder for the detail text.</summary>
        public string DetailPlaceholderText { get; set; }

        /// <summary>Custom display label for the selected choice.</summary>
        public string SelectedChoiceLabel { get; set; }

        /// <summary>Placeholder text for the prefix.</summary>
        public string PrefixPlaceholderText { get; set; }

        /// <summary>Prefix value.</summary>
        public string PrefixValue { get; set; }

        /// <summary>Optional technical detail.</summary>
        public string TechnicalDetail { get; set; }

        /// <summary>Optional error code.</summary>
        public string ErrorCode { get; set; }
    }

    /// <summary>One option inside a <see cref="DialogField.ChoiceChips"/> block.</summary>
    public class DialogChoice {
        /// <summary>Machine-readable code returned on confirm (e.g. "abuse", "spam").</summary>
        public string Code { get; set; }

        /// <summary>Display label shown on the chip (e.g. "Abuse").</summary>
        public string Label { get; set; }

        /// <summary>
        /// Parameterless form lets callers fill Code and Label with an object initializer.
        /// </summary>
        public DialogChoice() { }
        /// <summary>
        /// Code is what comes back in LanratraDialogResult.ChoiceCode on confirm; Label is only for
        /// display.
        /// </summary>
        public DialogChoice(string code, string label) { Code = code; Label = label; }
    }

    /// <summary>What the user typed/confirmed when the dialog closes.</summary>
    public class LanratraDialogResult {
        /// <summary>True when the dialog was confirmed.</summary>
        public bool Confirmed { get; set; }

        /// <summary>The value entered in the field.</summary>
        public string Value { get; set; }

        /// <summary>
        /// The chip code chosen when <see cref="LanratraDialogOptions.Field"/>
        /// is <see cref="DialogField.ChoiceChips"/>.
        /// </summary>
        public string ChoiceCode { get; set; }

        /// <summary>
        /// Optional free-text detail entered alongside a chip choice
        /// (see <see cref="LanratraDialogOptions.DetailChoiceCode"/>).
        /// </summary>
        public string Detail { get; set; }
    }
}
