/*
 * Shows an owned clone of a captured bitmap beside an editable text box, runs recognition on it,
 * and lets the user copy, save, reopen or correct the result. The constructor builds a wrapping
 * toolbar of six buttons, a status label and the text box, then sizes the window so the toolbar
 * fits on one row and centers it in the work area. FitToolbar runs again on every resize, toolbar
 * layout and DPI change, with the _fitting flag stopping it from re-entering itself. When auto-run
 * is on, RunOcr runs once on Shown. The closing structs and class hold recognized lines and words
 * with their pixel rectangles.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace CaptureToText
{
    /// <summary>OCR 보정 창 — 반만 나오던 버튼 방지 · AutoScroll 금지.</summary>
    internal sealed class OcrEditForm : Form
    {
        /// <summary>
        /// Private clone owned by this form and disposed on FormClosed, so the caller may dispose
        /// its own bitmap at any time.
        /// </summary>
        private readonly Bitmap _source;
        /// <summary>
        /// When true, recognition starts once in the Shown handler.
        /// </summary>
        private readonly bool _autoRun;
        private TextBox _box;
        private Label _status;
        private FlowLayoutPanel _toolbar;
        /// <summary>
        /// Re-entry guard: FitToolbar changes the toolbar's size, which raises the toolbar's Layout
        /// event, which calls FitToolbar again.
        /// </summary>
        private bool _fitting;
        /// <summary>
        /// Tooltip component shared by the buttons and disposed when the form closes.
        /// </summary>
        private readonly ToolTip _tips = new ToolTip();

        /// <summary>
        /// The public constructor always auto-runs recognition on show.
        /// </summary>
        public OcrEditForm(Bitmap source) : this(source, true) { }

        internal OcrEditForm(Bitmap source, bool autoRun)
        {
            if (source == null) throw new ArgumentNullException("source");
            _source = (Bitmap)source.Clone();
            _autoRun = autoRun;

            Text = string.Format(I18n.T("ocr_window_title"), AppSettings.VersionDisplayShort);
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.Sizable;
            BackColor = Color.FromArgb(245, 246, 248);
            ForeColor = Color.FromArgb(40, 42, 48);
            KeyPreview = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            TopMost = AppSettings.TopMostEditor;
            UiTheme.ApplyForm(this);

            _toolbar = new FlowLayoutPanel();
            _toolbar.Dock = DockStyle.Top;
            // Starting height for one row only; FitToolbar replaces it once a real client width is
            // known.
            _toolbar.Height = UiTheme.BtnH + 16;
            _toolbar.Padding = new Padding(8, 8, 8, 4);
            _toolbar.BackColor = Color.FromArgb(250, 250, 250);
            _toolbar.FlowDirection = FlowDirection.LeftToRight;
            // Wrapping stays on with AutoScroll and AutoSize off, so buttons that do not fit move
            // to another row and FitToolbar sets the height, instead of the panel clipping or
            // scrolling them.
            _toolbar.WrapContents = true;
            _toolbar.AutoScroll = false;
            _toolbar.AutoSize = false;
            _toolbar.Controls.Add(PrimaryBtn(I18n.T("editor_textract_btn"), delegate { RunOcr(); }));
            _toolbar.Controls.Add(SecBtn(I18n.T("editor_notepad_copy"), delegate { CopyText(); }));
            _toolbar.Controls.Add(SecBtn(I18n.T("editor_notepad_save"), delegate { SaveText(); }));
            _toolbar.Controls.Add(SecBtn(I18n.T("editor_notepad_save_as"), delegate { SaveAs(); }));
            _toolbar.Controls.Add(SecBtn(I18n.T("editor_notepad_win"), delegate { OpenNotepad(); }));
            _toolbar.Controls.Add(SecBtn(I18n.T("editor_close"), delegate { Close(); }));

            _status = new Label();
            _status.Dock = DockStyle.Bottom;
            _status.Height = 22;
            _status.TextAlign = ContentAlignment.MiddleLeft;
            _status.Padding = new Padding(10, 0, 0, 0);
            _status.ForeColor = Color.FromArgb(110, 116, 128);
            _status.AutoEllipsis = true;
            _status.Text = I18n.T("ocr_window_hint");

            _box = new TextBox();
            _box.Dock = DockStyle.Fill;
            _box.Multiline = true;
            _box.ScrollBars = ScrollBars.Both;
            _box.WordWrap = true;
            // Uses the theme's OCR font only when it exists and passes the usability check;
            // otherwise an 11-point Hangul text font.
            _box.Font = (UiTheme.OcrPad != null && UiTheme.IsFontUsable(UiTheme.OcrPad))
                ? UiTheme.OcrPad : UiTheme.HangulText(11f);
            _box.BackColor = Color.White;
            _box.ForeColor = Color.FromArgb(40, 42, 48);
            _box.BorderStyle = BorderStyle.FixedSingle;
            _box.AcceptsReturn = true;
            _box.AcceptsTab = true;
            _box.Text = I18n.T("editor_ocr_placeholder");
            _box.ImeMode = ImeMode.Hangul;

            Panel body = new Panel();
            body.Dock = DockStyle.Fill;
            body.Padding = new Padding(10, 4, 10, 4);
            body.Controls.Add(_box);

            // Docking follows reverse add order: the toolbar takes the top edge first, the status
            // label the bottom, and the body added first fills what remains.
            Controls.Add(body);
            Controls.Add(_status);
            Controls.Add(_toolbar);

            // KeyPreview lets these keys work while the text box has focus: Ctrl+O reruns
            // recognition and Escape closes the form.
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Control && e.KeyCode == Keys.O) { RunOcr(); e.SuppressKeyPress = true; }
                if (e.KeyCode == Keys.Escape) { Close(); e.SuppressKeyPress = true; }
            };

            Resize += delegate
            {
                // A minimized window has no usable client size to fit against.
                if (WindowState == FormWindowState.Minimized) return;
                try { FitToolbar(); } catch { }
            };
            _toolbar.Layout += delegate
            {
                try { FitToolbar(); } catch { }
            };
            FormClosed += delegate
            {
                try { if (_source != null) _source.Dispose(); } catch { }
                try { _tips.Dispose(); } catch { }
            };
            // Placement runs before the first show and again on Shown, so the second pass measures
            // the window as actually displayed.
            ApplyResponsivePlacement();
            Shown += delegate
            {
                try { ApplyResponsivePlacement(); FitToolbar(); } catch { }
                // Runs after the window is visible so the progress text shows while recognition
                // blocks; errors are dropped here because RunOcr reports its own.
                if (_autoRun) { try { RunOcr(); } catch { } }
            };
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // After the base handler applies the new DPI, the window is re-measured, re-placed and
            // the toolbar re-fitted.
            if (m.Msg == ResponsiveLayout.WM_DPICHANGED)
            {
                try
                {
                    ResponsiveLayout.Refresh(this);
                    ApplyResponsivePlacement();
                    FitToolbar();
                }
                catch { }
            }
        }

        /// <summary>도구모음 1행 너비에 맞춰 창 크기를 정하고 작업 영역 안에 배치.</summary>
        private void ApplyResponsivePlacement()
        {
            ResponsiveLayout.Refresh(this);
            Rectangle work = ResponsiveLayout.WorkingAreaFor(this);
            // Border and caption size is outer minus client size, floored at 16 wide and 40 high;
            // with no client area yet, those floors are used directly.
            int chromeW = Math.Max(16, Width - ClientSize.Width);
            int chromeH = Math.Max(40, Height - ClientSize.Height);
            if (ClientSize.Width <= 0) { chromeW = 16; chromeH = 40; }

            Size oneRow = MeasureToolbarOneRow();
            int btnW = MeasureWidestButton();
            // Minimum width is the larger of 320 scaled pixels and the widest button plus chrome
            // plus 24, never beyond the work area. Example at 100% scale: widest 120, chrome 16
            // gives max(320, 160) = 320.
            int minW = Math.Min(work.Width, Math.Max(UiTheme.ScalePx(320), btnW + chromeW + 24));
            int minH = Math.Min(work.Height, UiTheme.ScalePx(280));
            MinimumSize = new Size(minW, minH);

            // Target width fits the whole toolbar on one row. Example: a 700-pixel row with 16 of
            // chrome gives 728, cut to the work width minus 24 on a narrower screen.
            int want = oneRow.Width + chromeW + 12;
            // Target height leaves 360 scaled pixels under the toolbar, with 420 scaled pixels as
            // the lowest target.
            int wantH = Math.Max(UiTheme.ScalePx(420), oneRow.Height + UiTheme.ScalePx(360) + chromeH);
            int maxW = Math.Max(minW, work.Width - 24);
            int maxH = Math.Max(minH, work.Height - 24);
            // Upper caps apply before the minimums, so the minimum wins if they ever cross.
            if (want > maxW) want = maxW;
            if (wantH > maxH) wantH = maxH;
            if (want < minW) want = minW;
            if (wantH < minH) wantH = minH;
            Size = new Size(want, wantH);

            // Centers in the work area, then pushes the window back inside any edge it would
            // cross.
            int left = work.Left + Math.Max(0, (work.Width - Width) / 2);
            int top = work.Top + Math.Max(0, (work.Height - Height) / 2);
            if (left + Width > work.Right) left = work.Right - Width;
            if (top + Height > work.Bottom) top = work.Bottom - Height;
            if (left < work.Left) left = work.Left;
            if (top < work.Top) top = work.Top;
            Location = new Point(left, top);
        }

        private Size MeasureToolbarOneRow()
        {
            // Without a toolbar, a fixed 640-scaled-pixel, one-row estimate is returned.
            if (_toolbar == null) return new Size(UiTheme.ScalePx(640), UiTheme.BtnH + 16);
            bool prev = _toolbar.WrapContents;
            // Wrapping is switched off only for this measurement so the preferred size is a single
            // row, then restored.
            _toolbar.WrapContents = false;
            Size sz = _toolbar.GetPreferredSize(new Size(int.MaxValue, 0));
            _toolbar.WrapContents = prev;
            if (sz.Width < 80) sz.Width = 80;
            if (sz.Height < UiTheme.BtnH + 8) sz.Height = UiTheme.BtnH + 16;
            return sz;
        }

        private int MeasureWidestButton()
        {
            int widest = UiTheme.BtnMinW;
            if (_toolbar == null) return widest;
            // Uses the larger of each button's current and preferred width, so the result is at
            // least BtnMinW.
            foreach (Control c in _toolbar.Controls)
            {
                int w = Math.Max(c.Width, c.PreferredSize.Width);
                if (w > widest) widest = w;
            }
            return widest;
        }

        /// <summary>도구모음 높이를 줄바꿈된 버튼 줄 수에 맞춤 (최대 4줄).</summary>
        private void FitToolbar()
        {
            if (_fitting || _toolbar == null || _toolbar.IsDisposed) return;
            _fitting = true;
            try
            {
                int w = ClientSize.Width;
                // When the client area is under 80 pixels, the outer width minus 24 stands in, but
                // never less than 80.
                if (w < 80) w = Math.Max(80, Width - 24);
                _toolbar.WrapContents = true;
                _toolbar.Left = 0;
                _toolbar.Top = 0;
                if (_toolbar.Width != w) _toolbar.Width = w;

                // Preferred height at this width with wrapping on, kept between one and four
                // button rows. Example with BtnH 30 and 12 pixels of vertical padding: rows are
                // 38, so the height stays between 50 and 164.
                Size pref = _toolbar.GetPreferredSize(new Size(w, 0));
                int needH = pref.Height;
                int btnRowH = UiTheme.BtnH + 8;
                if (needH < btnRowH + _toolbar.Padding.Vertical)
                    needH = btnRowH + _toolbar.Padding.Vertical;
                int maxH = btnRowH * 4 + _toolbar.Padding.Vertical;
                if (needH > maxH) needH = maxH;
                if (_toolbar.Height != needH) _toolbar.Height = needH;
            }
            finally { _fitting = false; }
        }

        /// <summary>테스트: 도구모음 버튼이 클라이언트 안에 온전히 보이는지.</summary>
        internal bool TestToolbarButtonsVisible(out string detail)
        {
            // Forces fitting, layout and pending messages first so the bounds checked below are
            // current.
            FitToolbar();
            PerformLayout();
            Application.DoEvents();
            if (_toolbar == null) { detail = "no toolbar"; return false; }
            Rectangle clip = new Rectangle(0, 0, _toolbar.ClientSize.Width, _toolbar.ClientSize.Height);
            int visibleBtns = 0;
            foreach (Control c in _toolbar.Controls)
            {
                if (!c.Visible) continue;
                visibleBtns++;
                Rectangle b = c.Bounds;
                if (b.Width < 8 || b.Height < 8)
                { detail = "tiny " + c.Text + " " + b; return false; }
                // Each visible button must lie inside the toolbar's client area, allowing 1 pixel
                // on the left and top and 2 on the right and bottom.
                if (b.Left < -1 || b.Top < -1 || b.Right > clip.Width + 2 || b.Bottom > clip.Height + 2)
                { detail = "clip " + c.Text + " bounds=" + b + " clip=" + clip.Width + "x" + clip.Height; return false; }
            }
            // Fewer than six visible buttons counts as a failure.
            if (visibleBtns < 6) { detail = "buttons=" + visibleBtns; return false; }
            detail = "ok n=" + visibleBtns + " bar=" + clip.Width + "x" + clip.Height
                + " win=" + ClientSize.Width + "x" + ClientSize.Height;
            return true;
        }

        /// <summary>테스트: 창을 억지로 좁게 만든 뒤 도구모음이 재배치되는지.</summary>
        internal void TestForceClientWidth(int clientWidth)
        {
            // Sets the outer width so that the client width becomes the requested value, then lays
            // out and fits the toolbar.
            int chromeW = Math.Max(16, Width - ClientSize.Width);
            if (chromeW < 16) chromeW = 16;
            Width = clientWidth + chromeW;
            PerformLayout();
            FitToolbar();
            Application.DoEvents();
        }

        private Button PrimaryBtn(string text, Action click)
        {
            int h = UiTheme.BtnH;
            // A new bold font is created for each primary button and disposed with it through the
            // Disposed handler below.
            Font btnFont = UiTheme.Ui != null ? new Font(UiTheme.Ui, FontStyle.Bold) : new Font("Segoe UI", 9f, FontStyle.Bold);
            Size tp = TextRenderer.MeasureText(text ?? "", btnFont, new Size(int.MaxValue, h),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            // Minimum width is the measured single-line text plus 20 for padding, never below
            // BtnMinW; AutoSize may still grow the button.
            int w = Math.Max(UiTheme.BtnMinW, tp.Width + 20);
            var b = new Button
            {
                AutoSize = true,
                MinimumSize = new Size(w, h),
                Height = h,
                Margin = new Padding(0, 0, 6, 4),
                Padding = new Padding(10, 0, 10, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(230, 240, 255),
                ForeColor = Color.FromArgb(20, 60, 140),
                Font = btnFont,
                Text = text ?? "",
                AutoEllipsis = false,
                Cursor = Cursors.Default
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(120, 160, 220);
            b.FlatAppearance.BorderSize = 1;
            if (click != null) b.Click += delegate { click(); };
            b.Disposed += delegate { btnFont.Dispose(); };
            // Only the primary button gets a tooltip.
            try { _tips.SetToolTip(b, I18n.T("tip_textract")); } catch { }
            return b;
        }

        private Button SecBtn(string text, Action click)
        {
            int h = UiTheme.BtnH;
            // Secondary buttons use the shared theme font directly, or a new 9-point font when the
            // theme has none.
            Font btnFont = UiTheme.Ui ?? new Font("Segoe UI", 9f);
            Size tp = TextRenderer.MeasureText(text ?? "", btnFont, new Size(int.MaxValue, h),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            int w = Math.Max(UiTheme.BtnMinW, tp.Width + 16);
            var b = new Button
            {
                AutoSize = true,
                MinimumSize = new Size(w, h),
                Height = h,
                Margin = new Padding(0, 0, 6, 4),
                Padding = new Padding(8, 0, 8, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(240, 242, 246),
                ForeColor = Color.FromArgb(40, 42, 48),
                Font = btnFont,
                Text = text ?? "",
                AutoEllipsis = false,
                Cursor = Cursors.Default
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(190, 192, 196);
            b.FlatAppearance.BorderSize = 1;
            if (click != null) b.Click += delegate { click(); };
            return b;
        }

        private void RunOcr()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                _box.Text = I18n.T("editor_ocr_running");
                _status.Text = I18n.T("textract_working");
                // Pumps messages so the progress text paints before the blocking recognition call.
                Application.DoEvents();
                string text = OcrService.RecognizeBitmap(_source);
                // The count is the raw result's character length, or 0 when it is blank.
                int count = string.IsNullOrWhiteSpace(text) ? 0 : text.Length;
                if (string.IsNullOrWhiteSpace(text))
                    text = I18n.T("textract_empty");
                _box.Text = text;
                // Real text is selected so typing replaces it; the empty-result message is left
                // unselected.
                if (text != I18n.T("textract_empty"))
                {
                    _box.SelectAll();
                }
                // The working copy is saved even when it holds the empty-result message.
                TextEditorService.SaveWorking(text);
                // Clipboard copy happens only with the setting on and a non-empty result;
                // clipboard errors are ignored.
                if (AppSettings.AutoCopyText && text != I18n.T("textract_empty"))
                {
                    try { Clipboard.SetText(text); } catch { }
                }
                if (AppSettings.OpenNotepadAfterOcr)
                {
                    TextEditorService.SaveAndOpen(text);
                    _status.Text = "OCR " + count + " · " + I18n.T("status_notepad_opened");
                }
                else
                {
                    _status.Text = "OCR " + count + " · " + I18n.T("editor_textract_done_hint");
                }
                try { _box.Focus(); } catch { }
            }
            catch (Exception ex)
            {
                // Failures put the message in both the text box and the status line.
                _box.Text = I18n.T("textract_fail") + ": " + ex.Message;
                _status.Text = ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void CopyText()
        {
            try
            {
                // With an empty box the clipboard is left alone, though the status still reports a
                // copy.
                if (!string.IsNullOrEmpty(_box.Text)) Clipboard.SetText(_box.Text);
                _status.Text = I18n.T("editor_copied");
            }
            catch (Exception ex) { _status.Text = ex.Message; }
        }

        private void SaveText()
        {
            try
            {
                string dir = AppSettings.GetOcrFolder();
                Directory.CreateDirectory(dir);
                // Timestamped file in the OCR folder, created if missing, written as UTF-8 without
                // a byte order mark; the working copy is updated too.
                string path = Path.Combine(dir, "ocr-edit-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                File.WriteAllText(path, _box.Text ?? "", new UTF8Encoding(false));
                TextEditorService.SaveWorking(_box.Text);
                _status.Text = string.Format(I18n.T("editor_notepad_saved"), path);
                try { SaveToastForm.ShowPath(this, path); } catch { }
            }
            catch (Exception ex) { _status.Text = ex.Message; }
        }

        private void SaveAs()
        {
            try
            {
                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.Filter = "Text (*.txt)|*.txt|All|*.*";
                    dlg.FileName = "ocr-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt";
                    // A failure to read the OCR folder only leaves the dialog's starting directory
                    // unset.
                    try { dlg.InitialDirectory = AppSettings.GetOcrFolder(); } catch { }
                    // Cancelling returns without changing the status line.
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    File.WriteAllText(dlg.FileName, _box.Text ?? "", new UTF8Encoding(false));
                    _status.Text = string.Format(I18n.T("editor_notepad_saved"), dlg.FileName);
                }
            }
            catch (Exception ex) { _status.Text = ex.Message; }
        }

        private void OpenNotepad()
        {
            try
            {
                // Saves the box text and opens it in the external editor.
                TextEditorService.SaveAndOpen(_box.Text ?? "");
                _status.Text = I18n.T("status_notepad_opened");
            }
            catch (Exception ex) { _status.Text = ex.Message; }
        }

        public static Form ShowForBitmap(IWin32Window owner, Bitmap bmp)
        {
            // A null bitmap returns null and shows nothing; the owner is used only when it is a
            // live Form, and the form is shown modelessly with auto-run on.
            if (bmp == null) return null;
            var f = new OcrEditForm(bmp);
            Form o = owner as Form;
            if (o != null && !o.IsDisposed) f.Show(o);
            else f.Show();
            return f;
        }
    }

    /// <summary>
    /// One recognized word with its pixel rectangle and the indexes of its line and its place in
    /// that line; null text is stored as empty.
    /// </summary>
    internal struct OcrWordBox
    {
        public string Text;
        public Rectangle Bounds;
        public int LineIndex;
        public int WordIndex;
        public OcrWordBox(string text, Rectangle bounds, int lineIndex, int wordIndex)
        {
            Text = text ?? "";
            Bounds = bounds;
            LineIndex = lineIndex;
            WordIndex = wordIndex;
        }
    }

    /// <summary>
    /// One recognized line with its words; the list exists only when built through this
    /// constructor, and a default value leaves it null.
    /// </summary>
    internal struct OcrLineBox
    {
        public string Text;
        public Rectangle Bounds;
        public List<OcrWordBox> Words;
        public OcrLineBox(string text, Rectangle bounds)
        {
            Text = text ?? "";
            Bounds = bounds;
            Words = new List<OcrWordBox>();
        }
    }

    /// <summary>
    /// Full recognized text plus flat line and word lists, all starting empty.
    /// </summary>
    internal sealed class OcrResultDetail
    {
        public string FullText = "";
        public List<OcrLineBox> Lines = new List<OcrLineBox>();
        public List<OcrWordBox> Words = new List<OcrWordBox>();
    }
}
