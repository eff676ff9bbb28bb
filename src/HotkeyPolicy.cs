/*
 * Decides which shortcut bindings the application refuses and, through
 * ApplyRecommendedDefaultsWhereNeeded, puts back the recommended text for any stored hotkey
 * setting that fails to parse or is refused. RejectReason returns a localized reason or null, and
 * Fix applies that test to one setting at a time.
 */
using System.Windows.Forms;

namespace CaptureToText
{
    /// <summary>Chords Windows keeps for itself (hotkey_note): Win, Alt+Tab, Alt+F4, Alt+Shift, Alt+PrtSc.</summary>
    internal static class HotkeyPolicy
    {
        public static string RejectReason(HotkeyBinding b)
        {
            // A null or empty binding means no shortcut and is accepted.
            if (b == null || b.IsEmpty) return null;
            // Checked before the key, so Alt+Shift is refused with any key.
            if (b.Alt && b.Shift) return I18n.T("hotkey_reject_altshift");
            if (b.Win) return I18n.T("hotkey_invalid");
            // Ctrl lifts this rule, so Ctrl+Alt+F4 passes.
            if (b.Alt && !b.Ctrl && (b.Key == Keys.Tab || b.Key == Keys.F4 || b.Key == Keys.PrintScreen)) return I18n.T("hotkey_invalid");
            return null;
        }

        /// <summary>Puts back the default of each hotkey setting that does not parse or is refused. True when any changed.</summary>
        public static bool ApplyRecommendedDefaultsWhereNeeded()
        {
            bool changed = false;
            AppSettings.HotkeyRegion = Fix(AppSettings.HotkeyRegion, "PrintScreen", ref changed);
            AppSettings.HotkeyFull = Fix(AppSettings.HotkeyFull, "Shift+PrintScreen", ref changed);
            AppSettings.HotkeyWindow = Fix(AppSettings.HotkeyWindow, "Ctrl+Shift+PrintScreen", ref changed);
            AppSettings.HotkeyOcr = Fix(AppSettings.HotkeyOcr, "Ctrl+Shift+E", ref changed);
            AppSettings.HotkeyUrl = Fix(AppSettings.HotkeyUrl, "Ctrl+Shift+U", ref changed);
            AppSettings.HotkeyGif = Fix(AppSettings.HotkeyGif, "Ctrl+Shift+G", ref changed);
            AppSettings.HotkeyShare = Fix(AppSettings.HotkeyShare, "Ctrl+Shift+H", ref changed);
            AppSettings.HotkeyProduct = Fix(AppSettings.HotkeyProduct, "Ctrl+Shift+B", ref changed);
            return changed;
        }

        private static string Fix(string value, string recommended, ref bool changed)
        {
            HotkeyBinding b;
            // Valid text is kept exactly as written; changed is only ever set to true here, never
            // cleared.
            if (HotkeyBinding.TryParse(value, out b) && RejectReason(b) == null) return value;
            Program.Log("hotkey reset: " + value + " -> " + recommended);
            changed = true;
            return recommended;
        }
    }
}
