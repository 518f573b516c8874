namespace SolriRen;

using System.Windows.Forms;

internal static class UpdateSettingsIntegration {
    /// <summary>
    /// This method has an empty body, so calling it has no effect.
    /// </summary>
    internal static void Install() {
    }
}
