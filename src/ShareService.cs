using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CaptureToText
{
    internal static class ShareService
    {
        /// <summary>Fills an SnsTarget.Path template ({url} URL-encoded, {file}) and launches it.</summary>
        public static void LaunchSns(string template, string url, string file)
        {
            if (string.IsNullOrWhiteSpace(template)) throw new InvalidOperationException(I18n.T("share_empty"));
            string filled = Regex.Replace(template.Trim(), Regex.Escape("{url}"), Uri.EscapeDataString(url ?? "").Replace("$", "$$"), RegexOptions.IgnoreCase);
            filled = Regex.Replace(filled, Regex.Escape("{file}"), (file ?? "").Replace("$", "$$"), RegexOptions.IgnoreCase);
            if (filled.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || filled.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                OpenShell(filled);
                return;
            }
            string program, arguments;
            if (filled.StartsWith("\""))
            {
                int end = filled.IndexOf('"', 1);
                if (end < 0) end = filled.Length;
                program = filled.Substring(1, end - 1);
                arguments = end + 1 < filled.Length ? filled.Substring(end + 1).Trim() : "";
            }
            else
            {
                int sp = filled.IndexOf(' ');
                program = sp < 0 ? filled : filled.Substring(0, sp);
                arguments = sp < 0 ? "" : filled.Substring(sp + 1).Trim();
            }
            Program.Log("sns launch: " + program + " " + arguments);
            Process.Start(new ProcessStartInfo { FileName = program, Arguments = arguments, UseShellExecute = false });
        }

        /// <summary>Opens a web address or folder with the shell; where the shell cannot (Mono), through xdg-open.</summary>
        public static void OpenShell(string target)
        {
            try { Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true }); }
            catch (Exception ex)
            {
                Program.Log("shell open: " + ex.Message + " → xdg-open");
                Process.Start(new ProcessStartInfo { FileName = "xdg-open", Arguments = "\"" + target + "\"", UseShellExecute = false });
            }
        }

        public static bool EnsureUploadConsent()
        {
            if (AppSettings.UploadConsentAccepted) return true;
            DialogResult r = MessageBox.Show(I18n.T("upload_consent_body"), I18n.T("upload_consent_title"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (r == DialogResult.Yes)
            {
                AppSettings.UploadConsentAccepted = true;
                AppSettings.Save();
                return true;
            }
            MessageBox.Show(I18n.T("upload_consent_denied"), I18n.T("upload_consent_title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
    }
}
