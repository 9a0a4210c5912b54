using System.Threading.Tasks;

namespace Lanratra.VPN
{
    /// <summary>A message to read, on the program's own dialog.</summary>
    public static class InformationPopup
    {
        /// <summary>Completes when the dialog is closed.</summary>
        public static Task ShowInformationAsync(string message)
            => LanratraDialog.TellAsync(DialogTone.Neutral, null, "Information", message, "OK", LanratraDialog.GlyphInfo);

        public static void ShowInformation(string message, string title)
            => LanratraDialog.TellAsync(DialogTone.Neutral, null, title, message, "OK", LanratraDialog.GlyphInfo);
    }
}
