/*
 * Gives the app one call per kind of message dialog, each fixing a tone, a button label and
 * sometimes a glyph so callers only pass text.
 */
using System.Threading.Tasks;

namespace Lanratra.VPN
{
    /// <summary>
    /// The app's one way to put a message in front of the user.
    /// </summary>
    public static class Notify
    {
        /// <summary>
        /// Uses the danger tone and the same glyph geometry as ConfirmRiskAsync; whatever TellAsync
        /// returns is discarded, so the caller gets no result from the dialog.
        /// </summary>
        public static void Warn(string kicker, string title, string body)
            => LanratraDialog.TellAsync(DialogTone.Danger, kicker, title, body, "Close",
                "M12 9v4M12 17h.01M10.3 3.9 1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0Z");

        /// <summary>
        /// The only notice that lets the caller pick the glyph; null passes straight through to the
        /// dialog.
        /// </summary>
        public static void Tell(string kicker, string title, string body, string? glyph = null)
            => LanratraDialog.TellAsync(DialogTone.Neutral, kicker, title, body, "Got it", glyph);

        /// <summary>
        /// Success tone with a fixed glyph and a "Done" button; like Warn, it returns nothing from
        /// the dialog.
        /// </summary>
        public static void Done(string kicker, string title, string body)
            => LanratraDialog.TellAsync(DialogTone.Success, kicker, title, body, "Done",
                "M22 11.1V12a10 10 0 1 1-5.9-9.1M22 4 12 14l-3-3");

        /// <summary>Ask, on my behalf — the caller never builds a dialog.</summary>
        public static Task<bool> AskAsync(string kicker, string title, string body, string verb, string? glyph = null)
            => LanratraDialog.ConfirmAsync(new LanratraDialogOptions
            {
                Tone = DialogTone.Neutral, Glyph = glyph, Kicker = kicker, Title = title, Body = body, PrimaryLabel = verb
            });

        /// <summary>
        /// Same confirm call as AskAsync but with the danger tone and a fixed glyph, so only the
        /// wording varies; the task yields whatever ConfirmAsync reports for the primary button.
        /// </summary>
        public static Task<bool> ConfirmRiskAsync(string kicker, string title, string body, string verb)
            => LanratraDialog.ConfirmAsync(new LanratraDialogOptions
            {
                Tone = DialogTone.Danger,
                Glyph = "M12 9v4M12 17h.01M10.3 3.9 1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0Z",
                Kicker = kicker, Title = title, Body = body, PrimaryLabel = verb
            });
    }
}
