using System.Threading.Tasks;

namespace Lanratra.VPN
{
    /// <summary>A finished outcome, on the program's own dialog in its success tone.</summary>
    public static class SuccessDialog
    {
        public static void ShowSuccess(string message) => ShowSuccessAsync("Success", message);

        public static void ShowSuccess(string title, string message) => ShowSuccessAsync(title, message);

        /// <summary>Completes when the dialog is closed.</summary>
        public static Task ShowSuccessAsync(string title, string message)
            => LanratraDialog.TellAsync(DialogTone.Success, null, title, message, "Done", LanratraDialog.GlyphCheck);
    }
}
