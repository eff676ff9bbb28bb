/*
 * Holds one global shortcut as four modifier flags and a key, converts it to and from text such as
 * "Ctrl+Shift+E", and builds the flag word that RegisterHotKey takes. TryParse reads the text form
 * that ToString writes. TryFromKeyEventSafe builds a binding from a key press and passes it
 * through HotkeyPolicy before accepting it.
 */
using System;
using System.Windows.Forms;

namespace CaptureToText
{
    /// <summary>A global shortcut: modifiers + one key, saved as "Ctrl+Alt+Shift+Win+Key".</summary>
    internal sealed class HotkeyBinding
    {
        public bool Ctrl, Alt, Shift, Win;
        public Keys Key = Keys.None;

        /// <summary>
        /// A binding without a key means the shortcut is turned off.
        /// </summary>
        public bool IsEmpty { get { return Key == Keys.None; } }

        /// <summary>RegisterHotKey modifier flags (MOD_ALT=1, MOD_CONTROL=2, MOD_SHIFT=4, MOD_WIN=8).</summary>
        public uint NativeModifiers
        {
            // Example: Ctrl+Shift gives 2 | 4 = 6.
            get { return (Alt ? 1u : 0) | (Ctrl ? 2u : 0) | (Shift ? 4u : 0) | (Win ? 8u : 0); }
        }

        public static bool TryParse(string text, out HotkeyBinding binding)
        {
            binding = new HotkeyBinding();
            // Blank text parses as an empty binding, so a cleared shortcut counts as valid.
            if (string.IsNullOrWhiteSpace(text)) return true;
            string[] parts = text.Split('+');
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim();
                // An empty part, as in "Ctrl++", fails the whole parse.
                if (p.Length == 0) { binding = null; return false; }
                // Every part but the last must name a modifier; the last part is always read as
                // the key.
                if (i < parts.Length - 1)
                {
                    switch (p.ToLowerInvariant())
                    {
                        case "ctrl": case "control": binding.Ctrl = true; continue;
                        case "alt": binding.Alt = true; continue;
                        case "shift": binding.Shift = true; continue;
                        case "win": binding.Win = true; continue;
                        default: binding = null; return false;
                    }
                }
                Keys key;
                // A lone digit becomes its Keys name, so "5" becomes D5.
                if (p.Length == 1 && char.IsDigit(p[0])) p = "D" + p;
                // Enum.TryParse also accepts numeric text, so a string such as "65" is refused
                // here; a key that is itself a modifier or carries modifier bits is refused too.
                if (!Enum.TryParse(p, true, out key) || int.TryParse(p, out _) || IsModifierKey(key) || (key & Keys.Modifiers) != 0)
                {
                    binding = null;
                    return false;
                }
                binding.Key = key;
            }
            return true;
        }

        /// <summary>From a key press in the Options box; fails with a reason on a bare modifier or a refused chord.</summary>
        public static bool TryFromKeyEventSafe(KeyEventArgs e, out HotkeyBinding binding, out string reason)
        {
            binding = null;
            reason = null;
            if (e == null || IsModifierKey(e.KeyCode) || e.KeyCode == Keys.None)
            {
                reason = I18n.T("hotkey_invalid");
                return false;
            }
            // KeyEventArgs carries no Windows-key flag, so Win stays false in a binding built
            // here.
            HotkeyBinding b = new HotkeyBinding { Ctrl = e.Control, Alt = e.Alt, Shift = e.Shift, Key = e.KeyCode };
            reason = HotkeyPolicy.RejectReason(b);
            if (reason != null) return false;
            binding = b;
            return true;
        }

        private static bool IsModifierKey(Keys k)
        {
            return k == Keys.ShiftKey || k == Keys.ControlKey || k == Keys.Menu || k == Keys.LWin || k == Keys.RWin
                || k == Keys.LShiftKey || k == Keys.RShiftKey || k == Keys.LControlKey || k == Keys.RControlKey
                || k == Keys.LMenu || k == Keys.RMenu || k == Keys.Shift || k == Keys.Control || k == Keys.Alt;
        }

        public override string ToString()
        {
            if (IsEmpty) return "";
            // Digits are written as "5" so TryParse can read them again; PrintScreen gets one
            // fixed name because Keys gives Snapshot the same value.
            string key = Key == Keys.PrintScreen ? "PrintScreen"
                : (Key >= Keys.D0 && Key <= Keys.D9) ? (Key - Keys.D0).ToString()
                : Key.ToString();
            return (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + (Win ? "Win+" : "") + key;
        }
    }
}
