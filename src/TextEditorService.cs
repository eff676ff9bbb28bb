/*
 * Stores OCR text and opens it in Notepad. Every save overwrites a working file, last-text.txt in
 * the app data folder, and by default non-blank text is also written as a timestamped ocr-*.txt
 * file in the folder chosen in settings. ApplyOcrResult follows the settings to copy the text to
 * the clipboard and either save it or save and open it, while OpenLast opens the working file,
 * creating it empty first if needed.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;

namespace CaptureToText
{
    internal static class TextEditorService
    {
        public static string LastTextPath
        {
            get { return Path.Combine(Program.AppDataDir, "last-text.txt"); }
        }

        /// <summary>
        /// Overwrites the working file as UTF-8 without a byte order mark; null is stored as empty
        /// text and write errors propagate.
        /// </summary>
        public static string SaveWorking(string text)
        {
            if (text == null) text = string.Empty;
            File.WriteAllText(
                LastTextPath,
                text,
                new UTF8Encoding(false));
            return LastTextPath;
        }

        /* writeUserFolder=false — internal drafts stay out of the
         * user's OCR folder. */
        public static string Save(string text, bool writeUserFolder = true)
        {
            if (text == null) text = string.Empty;
            // The working copy is written first and outside the try, so its failure skips the user
            // folder copy and reaches the caller.
            SaveWorking(text);
            if (writeUserFolder)
            {
                /* And out to the user's chosen folder too, as a real file —
                 * skipped for an EMPTY result, so no blank ocr-*.txt is
                 * left behind. */
                try
                {
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        string folder = AppSettings.GetOcrFolder();
                        // Millisecond precision keeps names distinct for saves made within the
                        // same second.
                        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
                        string dest = Path.Combine(folder, "ocr-" + stamp + ".txt");
                        File.WriteAllText(dest, text, new UTF8Encoding(false));
                    }
                }
                catch (Exception ex)
                {
                    // Failures writing to the user folder are only logged; the working file path
                    // is still returned.
                    Program.Log("ocr folder save: " + ex.Message);
                }
            }
            return LastTextPath;
        }
        public static string SaveAndOpen(string text)
        {
            string path = Save(text);
            Open(path);
            return path;
        }

        public static void ApplyOcrResult(string text)
        {
            if (text == null) text = string.Empty;
            bool copied = AppSettings.AutoCopyText;
            // Blank text never replaces the clipboard, and clipboard errors are swallowed.
            if (copied && !string.IsNullOrWhiteSpace(text))
            {
                try { Clipboard.SetText(text); }
                catch { /* ignored */ }
            }
            if (AppSettings.OpenNotepadAfterOcr)
                SaveAndOpen(text);
            else
                Save(text);
        }

        public static void OpenLast()
        {
            // Creates an empty working file so Notepad always gets an existing path.
            if (!File.Exists(LastTextPath))
                Save(string.Empty);
            Open(LastTextPath);
        }

        private static void Open(string path)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "notepad.exe";
            // The path is quoted so folders containing spaces reach Notepad as one argument; the
            // returned process handle is disposed straight away.
            psi.Arguments = "\"" + path + "\"";
            psi.UseShellExecute = true;
            Process.Start(psi)?.Dispose();
        }
    }
}
