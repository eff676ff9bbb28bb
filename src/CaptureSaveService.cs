/*
 * Saves bitmaps into the configured capture folder under unique timestamped names. It also offers
 * two ways to change that folder: a plain folder browser, and a small dialog with a path box plus
 * Browse, Open and OK/Cancel buttons. Both routes validate and store the folder through
 * AppSettings.TrySetSaveFolder and return true only when it accepts the path. Dialogs get their
 * owner through SafeDialogOwner, which drops an owner form that is hidden, disposed or has no
 * handle.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CaptureToText
{
    internal static class CaptureSaveService
    {
        public static string QuickSave(Bitmap bitmap, string prefix)
        {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            // An empty or whitespace prefix becomes "screenshot".
            if (string.IsNullOrWhiteSpace(prefix)) prefix = "screenshot";
            string folder = AppSettings.GetSaveFolder();
            // The folder is created on every save, so a folder deleted since the last save is
            // recreated.
            Directory.CreateDirectory(folder);
            // Milliseconds plus an atomic CreateNew keep saves within the same second from colliding.
            string stamp = prefix + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
            // Up to 200 names are tried: the first has no suffix, and later ones append -1 through
            // -199 before the extension.
            for (int n = 0; n < 200; n++)
            {
                string p = Path.Combine(folder, stamp + (n == 0 ? "" : "-" + n) + AppSettings.Ext);
                try
                {
                    // CreateNew throws IOException when the name already exists, so checking the
                    // name and creating the file happen in one step.
                    using (FileStream fs = new FileStream(p, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        bitmap.Save(fs, AppSettings.GetImageFormat());
                    Program.Log("saved " + p);
                    return p;
                }
                catch (IOException)
                {
                    // An IOException while the file still does not exist is some other failure and
                    // is rethrown. If the file exists, the name was taken and the next suffix is
                    // tried.
                    if (!File.Exists(p)) throw;
                }
            }
            // Reached only after all 200 names were taken.
            throw new IOException("Could not create a unique file in " + folder);
        }

        public static void OpenSaveFolder()
        {
            string folder = AppSettings.GetSaveFolder();
            Directory.CreateDirectory(folder);
            ShareService.OpenShell(folder);
        }

        public static bool BrowseAndSetSaveFolder(IWin32Window owner)
        {
            string current = AppSettings.GetSaveFolder();
            using (FolderBrowserDialog fb = new FolderBrowserDialog
            {
                Description = I18n.T("folder_browse_title"),
                SelectedPath = Directory.Exists(current) ? current : AppSettings.GetDefaultUserCaptureFolder(),
                ShowNewFolderButton = true
            })
            {
                // Cancelling returns false and leaves the setting unchanged. Otherwise
                // TrySetSaveFolder may still reject the chosen path, and its reason is shown in
                // the warning.
                if (fb.ShowDialog(SafeDialogOwner(owner)) != DialogResult.OK) return false;
                string reason;
                string normalized;
                if (!AppSettings.TrySetSaveFolder(fb.SelectedPath, out normalized, out reason))
                {
                    MessageBox.Show(SafeDialogOwner(owner), I18n.T("folder_create_fail") + "\r\n" + (reason ?? ""),
                        I18n.T("save_folder"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                Program.Log("SaveFolder set: " + normalized);
                return true;
            }
        }

        /// <summary>
        /// Only a visible, undisposed Form with a created handle is used as the owner. Any other
        /// window, or an exception while checking, gives null, so the dialog opens unowned.
        /// </summary>
        private static IWin32Window SafeDialogOwner(IWin32Window owner)
        {
            try
            {
                Form f = owner as Form;
                if (f != null && !f.IsDisposed && f.IsHandleCreated && f.Visible) return f;
            }
            catch { }
            return null;
        }

        public static bool ShowSaveFolderDialog(IWin32Window owner)
        {
            using (Form form = new Form())
            {
                form.Text = I18n.T("save_folder_dialog_title");
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.StartPosition = FormStartPosition.CenterParent;
                form.ClientSize = new Size(520, 168);
                form.ShowInTaskbar = false;
                form.BackColor = SystemColors.Control;
                form.Font = UiTheme.Ui;
                UiTheme.ApplyForm(form);

                Label lblPath = new Label { Left = 14, Top = 14, Width = 490, Height = 20, Text = I18n.T("save_folder"), AutoSize = false };
                // Starts from the stored SaveFolder, or from the folder GetSaveFolder resolves
                // when that is null.
                TextBox box = new TextBox { Left = 14, Top = 38, Width = 380, Height = 26, Text = AppSettings.SaveFolder ?? AppSettings.GetSaveFolder(), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
                Button btnBrowse = new Button { Text = I18n.T("btn_browse"), Left = 402, Top = 36, Width = 100, Height = UiTheme.BtnH, Anchor = AnchorStyles.Top | AnchorStyles.Right };
                Label lblHint = new Label { Left = 14, Top = 72, Width = 490, Height = 36, ForeColor = Color.DimGray, Font = UiTheme.Hint, Text = I18n.T("save_folder_hint"), AutoSize = false };
                Button btnOpen = new Button { Text = I18n.T("btn_open_folder"), Left = 14, Top = 120, Width = 88, Height = UiTheme.BtnH };
                Button btnOk = new Button { Text = I18n.T("btn_ok"), Left = 316, Top = 120, Width = 88, Height = UiTheme.BtnH };
                // Only Cancel has a DialogResult. OK closes the form itself after validation, so a
                // rejected path keeps the dialog open.
                Button btnCancel = new Button { Text = I18n.T("btn_cancel"), Left = 414, Top = 120, Width = 88, Height = UiTheme.BtnH, DialogResult = DialogResult.Cancel };
                form.CancelButton = btnCancel;
                form.AcceptButton = btnOk;

                btnBrowse.Click += delegate
                {
                    // The typed path is used as the browser's start folder only if it exists;
                    // otherwise the current save folder is used.
                    string initial = box.Text.Trim();
                    if (!Directory.Exists(initial)) initial = AppSettings.GetSaveFolder();
                    using (FolderBrowserDialog fb = new FolderBrowserDialog
                    {
                        Description = I18n.T("folder_browse_title"),
                        SelectedPath = initial,
                        ShowNewFolderButton = true
                    })
                    {
                        if (fb.ShowDialog(form) == DialogResult.OK) box.Text = fb.SelectedPath;
                    }
                };
                btnOpen.Click += delegate
                {
                    try
                    {
                        // Creates and opens whatever folder is typed, even though it has not been
                        // validated or stored yet. Errors appear in a message box instead of
                        // propagating.
                        string f = (box.Text ?? "").Trim();
                        if (string.IsNullOrEmpty(f)) f = AppSettings.GetSaveFolder();
                        Directory.CreateDirectory(f);
                        ShareService.OpenShell(f);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(form, ex.Message, I18n.T("save_folder"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                };
                // The OK handler captures applied, and it is the method's result, so closing with
                // Cancel or the window's close box returns false.
                bool applied = false;
                btnOk.Click += delegate
                {
                    string reason;
                    string normalized;
                    if (!AppSettings.TrySetSaveFolder(box.Text, out normalized, out reason))
                    {
                        MessageBox.Show(form, I18n.T("folder_create_fail") + "\r\n" + (reason ?? box.Text), I18n.T("save_folder"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // Shows the normalized form of the accepted path back in the box.
                    box.Text = normalized;
                    applied = true;
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                };

                form.Controls.AddRange(new Control[] { lblPath, box, btnBrowse, lblHint, btnOpen, btnOk, btnCancel });
                form.ShowDialog(SafeDialogOwner(owner));
                return applied;
            }
        }
    }
}
