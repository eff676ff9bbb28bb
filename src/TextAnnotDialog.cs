/*
 * Shows a small modal dialog that asks for annotation text and a size level near a screen point.
 * PtForLevel and the SizePts table map levels 0 to 2 to point sizes. Prompt clamps the incoming
 * level, places the dialog beside the point but inside that screen's working area, offers three
 * radio buttons for the size, and after the dialog closes writes the chosen level back through the
 * ref argument and returns the text, or null on cancel or blank input.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CaptureToText
{
    internal static class TextAnnotDialog
    {
        /// <summary>
        /// Point sizes for levels 0, 1 and 2, matching the three radio buttons in Prompt.
        /// </summary>
        public static readonly float[] SizePts = { 16f, 28f, 42f };

        /// <summary>
        /// Out-of-range levels are clamped, so 5 maps to level 2 and returns 42, and -1 maps to
        /// level 0 and returns 16.
        /// </summary>
        public static float PtForLevel(int level)
        {
            if (level < 0) level = 0;
            if (level > 2) level = 2;
            return SizePts[level];
        }

        public static string Prompt(IWin32Window owner, Point screenNear, ref int sizeLevel)
        {
            // The clamped level is written back through the ref argument even if the dialog is
            // cancelled.
            if (sizeLevel < 0) sizeLevel = 0;
            if (sizeLevel > 2) sizeLevel = 2;

            using (Form f = new Form())
            {
                f.Text = I18n.T("editor_text_title");
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.ShowInTaskbar = false;
                f.StartPosition = FormStartPosition.Manual;
                f.ClientSize = new Size(360, 172);
                f.BackColor = Color.FromArgb(250, 250, 250);
                f.ForeColor = Color.FromArgb(40, 42, 48);
                try { UiTheme.ApplyForm(f); }
                catch { /* ignore */ }

                Rectangle wa = Screen.FromPoint(screenNear).WorkingArea;
                int x = screenNear.X + 12;
                int y = screenNear.Y + 16;
                // The dialog opens below and to the right of the point and flips to the other side
                // when it would cross the working area; with the point at x 1800 and the right
                // edge at 1920, x 1812 plus 360 overflows, so x becomes 1800 - 368 = 1432.
                if (x + 360 > wa.Right) x = Math.Max(wa.Left, screenNear.X - 360 - 8);
                if (y + 172 > wa.Bottom) y = Math.Max(wa.Top, screenNear.Y - 172 - 8);
                // A final clamp keeps the dialog inside the work area's top-left corner when the
                // flipped position falls outside it.
                if (x < wa.Left) x = wa.Left + 8;
                if (y < wa.Top) y = wa.Top + 8;
                f.Location = new Point(x, y);

                // This font and each radio button's font are created here and disposed by the
                // form's Disposed handler.
                Font uf = UiTheme.Ui != null ? new Font(UiTheme.Ui.FontFamily, 11f) : new Font("Segoe UI", 11f);
                // The IME starts in Hangul mode so Korean input is ready when the box gets focus.
                var input = new TextBox
                {
                    Left = 12,
                    Top = 14,
                    Width = 336,
                    Height = 28,
                    Font = uf,
                    ImeMode = ImeMode.Hangul,
                    BorderStyle = BorderStyle.FixedSingle
                };

                Panel sizeRow = new Panel
                {
                    Left = 12,
                    Top = 50,
                    Width = 336,
                    Height = 32,
                    BackColor = Color.Transparent
                };
                string[] labs = { I18n.T("text_size_normal"), I18n.T("text_size_large"), I18n.T("text_size_xlarge") };
                RadioButton[] rb = new RadioButton[3];
                // Captured by the radio button handlers and updated when a button becomes checked.
                int picked = sizeLevel;
                int sx = 0;
                for (int i = 0; i < 3; i++)
                {
                    int idx = i;
                    RadioButton r = new RadioButton
                    {
                        Text = labs[i],
                        AutoSize = true,
                        Left = sx,
                        Top = 4,
                        Checked = picked == i,
                        Font = UiTheme.Ui != null ? new Font(UiTheme.Ui.FontFamily, 9f) : new Font("Segoe UI", 9f),
                        ForeColor = Color.FromArgb(40, 42, 48),
                        FlatStyle = FlatStyle.Flat
                    };
                    r.CheckedChanged += (s, e) => { if (r.Checked) picked = idx; };
                    rb[i] = r;
                    sizeRow.Controls.Add(r);
                    // Buttons are laid out left to right, each placed 14 px after the previous
                    // one's preferred width.
                    sx += r.PreferredSize.Width + 14;
                }

                var ok = new Button
                {
                    Text = I18n.T("btn_ok"),
                    Left = 260,
                    Top = 96,
                    Width = 86,
                    Height = 30,
                    DialogResult = DialogResult.OK,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(230, 240, 255),
                    ForeColor = Color.FromArgb(20, 60, 140)
                };
                ok.FlatAppearance.BorderColor = Color.FromArgb(120, 160, 220);
                // The cancel label reuses the editor's close text with its "  Esc" suffix removed.
                var cancel = new Button
                {
                    Text = I18n.T("editor_close").Replace("  Esc", "").Trim(),
                    Left = 164,
                    Top = 96,
                    Width = 86,
                    Height = 30,
                    DialogResult = DialogResult.Cancel,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(240, 242, 246)
                };
                cancel.FlatAppearance.BorderColor = Color.FromArgb(190, 192, 196);

                f.Controls.Add(input);
                f.Controls.Add(sizeRow);
                f.Controls.Add(ok);
                f.Controls.Add(cancel);
                // Enter triggers OK and Esc triggers cancel, both closing the dialog through their
                // DialogResult.
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                f.Shown += (s, e) => { try { input.Focus(); input.SelectAll(); } catch { } };
                f.Disposed += (s, e) => { uf.Dispose(); foreach (RadioButton r in rb) r.Font.Dispose(); };

                DialogResult r2;
                // If showing with the owner throws, the dialog is shown again without one.
                try { r2 = f.ShowDialog(owner); }
                catch { r2 = f.ShowDialog(); }

                // The checked radio button is read again after closing and wins over the value
                // tracked by the handlers.
                for (int j = 0; j < rb.Length; j++)
                    if (rb[j] != null && rb[j].Checked) { picked = j; break; }
                sizeLevel = picked;

                // The text is returned as typed, untrimmed; a cancel or an all-whitespace entry
                // gives null.
                return r2 == DialogResult.OK && !string.IsNullOrWhiteSpace(input.Text)
                    ? input.Text
                    : null;
            }
        }
    }
}
