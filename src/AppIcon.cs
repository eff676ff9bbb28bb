/*
 * Locates an application .ico file and sets it as the icon of forms. ResolveIcoPath checks the
 * base directory, the executable's directory and the app data folder in that order, trying both
 * file names in each; Load caches the first icon it manages to read; ApplyTo assigns it only when
 * a real file was found.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CaptureToText
{
    // アプリアイコン(.ico)をEXEディレクトリ→AppData優先順で解決し、各フォームに適用。
    internal static class AppIcon
    {
        private static Icon _cached;

        public static string ResolveIcoPath()
        {
            // Within each directory the first name is tried before the second; the first existing
            // file wins.
            string[] names = { "app.ico", "SOLLARA.ico" };
            string[] dirs = {
                AppDomain.CurrentDomain.BaseDirectory,
                Path.GetDirectoryName(Application.ExecutablePath) ?? "",
                Program.AppDataDir
            };
            foreach (var d in dirs)
            {
                if (string.IsNullOrEmpty(d)) continue;
                foreach (var n in names)
                {
                    string p = Path.Combine(d, n);
                    if (File.Exists(p)) return p;
                }
            }
            return null;
        }

        public static Icon Load()
        {
            if (_cached != null) return _cached;
            try
            {
                string p = ResolveIcoPath();
                if (!string.IsNullOrEmpty(p))
                {
                    // The icon is cloned inside the using blocks because the stream-backed Icon is
                    // disposed when they end.
                    using (var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var ic = new Icon(fs))
                    {
                        _cached = (Icon)ic.Clone();
                        return _cached;
                    }
                }
            }
            catch (Exception ex) { try { Program.Log("AppIcon: " + ex.Message); } catch { } }
            // The fallback is not cached, so after a missing or unreadable file each call searches
            // and tries again.
            return SystemIcons.Application;
        }

        public static void ApplyTo(Form form)
        {
            if (form == null) return;
            try
            {
                Icon ic = Load();
                // When Load gave the system fallback the form keeps whatever icon it already had.
                if (ic != null && !ReferenceEquals(ic, SystemIcons.Application))
                    form.Icon = ic;
            }
            catch { }
        }
    }
}
