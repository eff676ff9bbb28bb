/*
 * Builds a settings dialog with six tabs, fills its controls from AppSettings, and writes them
 * back when OK or Apply is pressed. The constructor first builds every tab and the OK, Cancel and
 * Apply buttons at fixed pixel positions, then calls LoadFromSettings. The Load handler sizes the
 * window to the working area and sets _layoutReady; from then on each Resize runs
 * RelayoutOptionsChrome, which stretches the tab control, the group boxes listed in _stretchBoxes,
 * the save-folder row and the general checkboxes. ApplySettings validates the hotkey boxes before
 * it assigns anything, assigns every value to AppSettings, calls AppSettings.Save, and sets
 * _applied. OK closes the dialog only when ApplySettings returns true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Media;
using System.IO;
using System.Windows.Forms;

namespace CaptureToText
{
    /// <summary>
    /// The dialog stays out of the taskbar and centers on its parent. Cancel leaves
    /// DialogResult.Cancel even after Apply has run, so callers should read Applied to learn
    /// whether settings were written.
    /// </summary>
    internal class OptionsForm : Form
    {
        // ---- 공통 상수 ---------------------------------------------------

        private const int HkPad = 16;
        /// <summary>
        /// Hotkey row geometry. The label starts at HkPad and is HkLabelW wide, and the key box
        /// starts 8 px after it and is HkBoxW wide. The Clear button starts 8 px after the box.
        /// With these values the box begins at 274 and the button at 512. HkClearW also sets the
        /// minimum width of the dialog buttons.
        /// </summary>
        private const int HkLabelW = 250;
        private const int HkBoxW = 230;
        private const int HkClearW = 96;
        /// <summary>
        /// The row height sets the label height (HkRowH - 12 = 24) and the height of the key box
        /// and the Clear button (HkRowH - 6 = 30).
        /// </summary>
        private const int HkRowH = 36;
        private const int HkGap = 6;

        // ---- 컨트롤 -------------------------------------------------------

        private readonly TabControl _tabs;

        /// <summary>
        /// Its items are LangItem objects. LoadFromSettings selects one by matching language code,
        /// and ApplySettings saves the Code of the selected item.
        /// </summary>
        private ComboBox _lang;
        /// <summary>
        /// These general-tab checkboxes are also the set that RelayoutTabContents re-wraps to the
        /// current dialog width.
        /// </summary>
        private CheckBox _startup, _editor, _autoOcr, _copyText, _openNotepad, _copyImg, _topmost, _balloon, _startInTray, _liveOverlay;
        private CheckBox _upload, _uploadJpeg, _google, _urlBar, _history;
        private TextBox _folder;
        /// <summary>
        /// The upload name and endpoint are written back as typed. _proxyHost is trimmed on save.
        /// </summary>
        private TextBox _uploadName, _uploadEndpoint, _proxyHost;
        private ComboBox _format;
        private NumericUpDown _jpgQ, _uploadJpgQ, _proxyPort;
        private NumericUpDown _recordMin;
        private Label _recordHint;
        private RadioButton _proxyNone, _proxySystem, _proxyManual;
        /// <summary>
        /// Each box holds display text produced by HotkeyBinding.ToString or FormatHotkey.
        /// ApplySettings writes this text back into AppSettings unchanged.
        /// </summary>
        private TextBox _hkRegion, _hkFull, _hkWindow, _hkOcr, _hkUrl, _hkGif, _hkShare, _hkProduct;
        /// <summary>
        /// The status label and the note share one area. SetHotkeyStatus shows one of them and
        /// hides the other.
        /// </summary>
        private Label _hotkeyStatus, _hotkeyNote;
        private GroupBox _saveBox;
        private Button _browseBtn, _openFolderBtn;
        private Label _saveHint, _langLabel;
        /// <summary>
        /// _applied is set by a successful folder apply or a successful ApplySettings. _layoutReady
        /// stays false until the Load handler has run, and the Resize handler does nothing while it
        /// is false.
        /// </summary>
        private bool _applied, _layoutReady;

        /// <summary>
        /// This is true once any change has reached AppSettings. That includes a folder set alone
        /// through Enter or Browse, even if the user then cancels.
        /// </summary>
        public bool Applied { get { return _applied; } }

        /// <summary>
        /// Only group boxes added to this list follow the tab width when the dialog is resized. A
        /// new group box must be registered here to stretch.
        /// </summary>
        private readonly List<GroupBox> _stretchBoxes = new List<GroupBox>();
        /// <summary>
        /// There is one entry per SnsTarget built in BuildShare. Each entry pairs a target object
        /// with the controls that edit it, and both LoadFromSettings and ApplySettings go through
        /// this list.
        /// </summary>
        private readonly List<SnsRow> _snsRows = new List<SnsRow>();

        /// <summary>
        /// The order of steps matters here. Fonts are checked both before and after
        /// UiTheme.ApplyForm, because the theme may assign a font that cannot be used. All tabs are
        /// built before LoadFromSettings runs, because it writes into controls from every tab.
        /// </summary>
        public OptionsForm()
        {
            // A failure here is ignored. The checks that follow fall back to the system
            // message-box font or the default font.
            try { UiTheme.EnsureUsableFonts(); } catch { }
            try
            {
                if (!UiTheme.IsFontUsable(Font))
                    Font = SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont;
            }
            catch
            {
                try { Font = SystemFonts.DefaultFont; } catch { }
            }
            Text = I18n.T("options_title");
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            // Minimum and initial sizes have floors of 480x360 and the minimum size. For example,
            // if ScalePx returns 560, 420, 760 and 600 unchanged, the minimum is 560x420 and the
            // starting client area is 760x600.
            int minW = Math.Max(480, UiTheme.ScalePx(560));
            int minH = Math.Max(360, UiTheme.ScalePx(420));
            int initW = Math.Max(minW, UiTheme.ScalePx(760));
            int initH = Math.Max(minH, UiTheme.ScalePx(600));
            // If assigning a scaled size throws, fixed unscaled sizes are used instead.
            try { MinimumSize = new Size(minW, minH); } catch { MinimumSize = new Size(480, 360); }
            try { ClientSize = new Size(initW, initH); } catch { ClientSize = new Size(760, 600); }
            BackColor = SystemColors.Control;
            ForeColor = SystemColors.ControlText;
            try { UiTheme.ApplyForm(this); } catch { }
            // This is checked again because ApplyForm may have replaced the form font.
            try
            {
                if (!UiTheme.IsFontUsable(Font))
                    Font = SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont;
            }
            catch
            {
                try { Font = SystemFonts.DefaultFont; } catch { }
            }
            ShowInTaskbar = false;
            Cursor = Cursors.Default;

            // The outer margin is at least 8 px. It is used for the first placement of the tab
            // control, before Load relays it out.
            int mg = Math.Max(8, UiTheme.ScalePx(10));
            // The tab font is UiTheme.Ui only when that font is usable. Otherwise it falls back to
            // a system font.
            Font frmFont = UiTheme.IsFontUsable(UiTheme.Ui) ? UiTheme.Ui : (SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont);
            // The tab control leaves a band below it for the buttons. With a 600 px client height,
            // BtnH at most 28 and a 10 px margin, the height is 600 - 28 - 40 = 532, with a floor
            // of 200.
            _tabs = new TabControl
            {
                Left = mg,
                Top = mg,
                Width = Math.Max(400, ClientSize.Width - mg * 2),
                Height = Math.Max(200, ClientSize.Height - Math.Max(28, UiTheme.BtnH) - mg * 4),
                Font = frmFont,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            // The order in which tabs are added matters. ShowHotkeyError selects index 1 and
            // relies on Hotkeys being the second tab.
            try
            {
                _tabs.TabPages.Add(BuildGeneral());
                _tabs.TabPages.Add(BuildHotkeys());
                _tabs.TabPages.Add(BuildFormats());
                _tabs.TabPages.Add(BuildShare());
                _tabs.TabPages.Add(BuildProxy());
                _tabs.TabPages.Add(BuildAdvanced());
            }
            catch (Exception ex)
            {
                Program.Log("OptionsForm tabs: " + ex.Message);
                try
                {
                    Font = SystemFonts.DefaultFont;
                    _tabs.Font = Font;
                }
                catch { }
                try
                {
                    if (_tabs.TabPages.Count == 0)
                        _tabs.TabPages.Add(BuildGeneral());
                }
                catch (Exception ex2)
                {
                    Program.Log("OptionsForm tabs retry: " + ex2.Message);
                    throw;
                }
            }
            Controls.Add(_tabs);

            // This is the first vertical position of the buttons, one button height plus
            // ScalePx(12) above the bottom edge.
            int bottomY = ClientSize.Height - UiTheme.BtnH - UiTheme.ScalePx(12);
            // The button width is at least BtnMinW + 12 or a scaled HkClearW, whichever is larger.
            // FitButtonWidth widens it later to fit the translated text.
            int opBtnW = Math.Max(UiTheme.BtnMinW + 12, UiTheme.ScalePx(HkClearW));
            int opBtnH = Math.Max(UiTheme.BtnH, UiTheme.ScalePx(28));
            // These Left values apply only until Load calls RelayoutOptionsChrome, which lines the
            // buttons up from the right edge.
            var btnOk = new Button { Text = I18n.T("btn_ok"), Width = opBtnW, Height = opBtnH, Left = 450, Top = bottomY, Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Cursor = Cursors.Default, Font = UiTheme.Ui, AutoSize = false };
            var btnCancel = new Button { Text = I18n.T("btn_cancel"), Width = opBtnW, Height = opBtnH, Left = 554, Top = bottomY, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Cursor = Cursors.Default, Font = UiTheme.Ui, AutoSize = false };
            var btnApply = new Button { Text = I18n.T("btn_apply"), Width = opBtnW, Height = opBtnH, Left = 658, Top = bottomY, Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Cursor = Cursors.Default, Font = UiTheme.Ui, AutoSize = false };
            // OK closes the dialog only after a successful apply. If validation or the folder
            // check fails, the dialog stays open with the error shown.
            btnOk.Click += delegate
            {
                if (ApplySettings()) { DialogResult = DialogResult.OK; Close(); }
            };
            // Apply writes and saves settings but keeps the dialog open. Its return value is
            // ignored here because errors have already been shown to the user.
            btnApply.Click += delegate { ApplySettings(); };
            // Enter is routed to OK, so it goes through the same validation as a click. Escape is
            // routed to Cancel.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            Controls.Add(btnOk); Controls.Add(btnCancel); Controls.Add(btnApply);

            // Resize events raised before Load, including those from setting ClientSize during
            // construction, do not relay out the dialog.
            Resize += delegate { if (_layoutReady) RelayoutOptionsChrome(btnOk, btnCancel, btnApply); };
            // The dialog is re-sized for the monitor and DPI of its owner, or of itself when it
            // has no owner. Fonts are refreshed before measuring.
            Load += delegate
            {
                try
                {
                    Control dpiPick = Owner ?? (Control)this;
                    ResponsiveLayout.Refresh(dpiPick);
                    UiTheme.EnsureUsableFonts();
                    UiTheme.ApplyScaleFonts();
                    if (UiTheme.IsFontUsable(UiTheme.Ui))
                        Font = UiTheme.Ui;
                    Size pref = ResponsiveLayout.PreferredOptionsSize(dpiPick);
                    Rectangle wa = ResponsiveLayout.LastWorkingArea;
                    // The minimum size is capped at the working area minus 16 px, so it never
                    // exceeds the screen.
                    int minTargetW = Math.Min(wa.Width - 16, Math.Max(UiTheme.ScalePx(480), ResponsiveLayout.Px(560)));
                    int minTargetH = Math.Min(wa.Height - 16, Math.Max(UiTheme.ScalePx(360), ResponsiveLayout.Px(420)));
                    MinimumSize = new Size(minTargetW, minTargetH);
                    // The target width is the larger of the preferred width and ScalePx(720),
                    // capped at the working area minus Px(32), and never below MinimumSize. For
                    // example, with a preferred width of 700, a 1920 px working area and unscaled
                    // Px, this gives 720. A 700 px working area gives min(720, 668) = 668, then
                    // the MinimumSize floor applies.
                    int targetW = Math.Max(MinimumSize.Width, Math.Min(Math.Max(pref.Width, UiTheme.ScalePx(720)), wa.Width - ResponsiveLayout.Px(32)));
                    int targetH = Math.Max(MinimumSize.Height, Math.Min(Math.Max(pref.Height, UiTheme.ScalePx(560)), wa.Height - ResponsiveLayout.Px(48)));
                    ClientSize = new Size(targetW, targetH);
                    // Reseat fonts after reflow so tabs and buttons stay readable
                    // after display change / DPI / system font scale at runtime.
                    _tabs.Font = UiTheme.Ui;
                    btnOk.Font = btnCancel.Font = btnApply.Font = UiTheme.Ui;
                    FitButtonWidth(btnOk, I18n.T("btn_ok"), 88);
                    FitButtonWidth(btnCancel, I18n.T("btn_cancel"), 88);
                    FitButtonWidth(btnApply, I18n.T("btn_apply"), 88);
                    // The flag is set before the relayout so later Resize events take effect. It
                    // is also set when Load throws, so a failed Load never leaves resizing
                    // disabled.
                    _layoutReady = true;
                    RelayoutOptionsChrome(btnOk, btnCancel, btnApply);
                }
                catch
                {
                    _layoutReady = true;
                }
            };

            LoadFromSettings();
        }

        /// <summary>Tab + OK/Cancel/Apply positions.</summary>
        private void RelayoutOptionsChrome(Button btnOk, Button btnCancel, Button btnApply)
        {
            // The tab control fills the client area above a band one button height plus
            // ScalePx(12) tall. Apply sits 12 px from the right edge, with Cancel and then OK to
            // its left, each separated by btnGap. Any exception is swallowed so that a bad
            // measurement cannot break resizing.
            try
            {
                int btnH = Math.Max(UiTheme.BtnH, UiTheme.ScalePx(28));
                int hintBand = UiTheme.ScalePx(12) + btnH;
                int tabPad = UiTheme.ScalePx(10);
                _tabs.Left = tabPad;
                _tabs.Top = tabPad;
                _tabs.Width = Math.Max(UiTheme.ScalePx(320), ClientSize.Width - tabPad * 2);
                _tabs.Height = Math.Max(UiTheme.ScalePx(160), ClientSize.Height - hintBand - tabPad * 2);
                // For example, a MenuMargin of 4 gives a 12 px gap between buttons.
                int btnGap = UiTheme.MenuMargin * 2 + 4;
                Size cs = ClientSize;
                int rightEdge = cs.Width - 12;
                btnApply.Left = rightEdge - btnApply.Width;
                btnCancel.Left = btnApply.Left - btnGap - btnCancel.Width;
                btnOk.Left = btnCancel.Left - btnGap - btnOk.Width;
                btnOk.Top = btnCancel.Top = btnApply.Top = cs.Height - hintBand;
                RelayoutTabContents();
            }
            catch { }
        }

        /// <summary>
        /// The usable width inside a tab is the tab's client width minus ScalePx(28) for padding
        /// and the scroll bar, with a floor of ScalePx(360). Before _tabs exists it uses
        /// ScalePx(700).
        /// </summary>
        private int ContentInnerWidth()
        {
            int pad = UiTheme.ScalePx(28);
            int w = _tabs != null ? _tabs.ClientSize.Width - pad : UiTheme.ScalePx(700);
            return Math.Max(UiTheme.ScalePx(360), w);
        }

        /// <summary>
        /// Returns the single-line text width plus 28 px of padding, never less than minW. With
        /// minW 88, text 50 px wide gives 88 and text 80 px wide gives 108. If measuring throws, it
        /// returns minW.
        /// </summary>
        private int MeasureBtnWidth(string text, int minW)
        {
            try
            {
                Size sz = TextRenderer.MeasureText(text ?? "", Font,
                    new Size(2000, 40),
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                return Math.Max(minW, sz.Width + 28);
            }
            catch
            {
                return minW;
            }
        }

        /// <summary>
        /// A null text keeps the button's current text. The height is always reset to at least 28
        /// or BtnH.
        /// </summary>
        private void FitButtonWidth(Button b, string text, int minW)
        {
            if (b == null) return;
            b.Text = text ?? b.Text;
            b.Width = MeasureBtnWidth(b.Text, minW);
            b.Height = Math.Max(28, UiTheme.BtnH);
        }

        /// <summary>
        /// Returns the word-wrapped height plus 4, with a floor of 20. Empty text or a width under
        /// 20 returns 20 without measuring, and a measuring failure returns 36.
        /// </summary>
        private int MeasureLabelHeight(string text, Font font, int width)
        {
            if (string.IsNullOrEmpty(text) || width < 20) return 20;
            try
            {
                var sz = TextRenderer.MeasureText(text, font ?? Font,
                    new Size(width, 4000),
                    TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
                return Math.Max(20, sz.Height + 4);
            }
            catch
            {
                return 36;
            }
        }

        /// <summary>
        /// Runs on every relayout. It stretches the registered group boxes, lays out the folder
        /// row, widens the language list, and sets wrap widths on the general checkboxes.
        /// </summary>
        private void RelayoutTabContents()
        {
            int cw = ContentInnerWidth();
            foreach (var box in _stretchBoxes)
            {
                // Controls disposed elsewhere are skipped rather than resized.
                if (box == null || box.IsDisposed) continue;
                box.Width = cw;
            }
            LayoutSaveFolderBox(cw);
            if (_lang != null && _langLabel != null)
            {
                // The language list starts 8 px right of its label and runs to the content edge,
                // never narrower than 200 px.
                _lang.Left = _langLabel.Right + 8;
                _lang.Width = Math.Max(200, cw - _lang.Left + 4);
            }

            // Let checkboxes wrap on narrow dialogs.
            foreach (var c in new Control[]
                     {
                         _startup, _editor, _autoOcr, _copyText, _openNotepad, _copyImg, _topmost, _balloon, _startInTray, _liveOverlay
                     })
            {
                if (c is CheckBox cb)
                {
                    // A MaximumSize height of 0 leaves the height free, so AutoSize wraps the text
                    // to the width that remains after the checkbox's own left offset.
                    cb.MaximumSize = new Size(cw - cb.Left, 0);
                    cb.AutoSize = true;
                }
            }
        }

        private void LayoutSaveFolderBox(int cw)
        {
            // Does nothing until BuildGeneral has created every part of the row.
            if (_saveBox == null || _folder == null || _browseBtn == null || _openFolderBtn == null) return;
            _saveBox.Width = cw;
            int innerPad = 12;
            FitButtonWidth(_browseBtn, I18n.T("btn_browse"), 88);
            FitButtonWidth(_openFolderBtn, I18n.T("btn_open_folder"), 72);
            int gap = 8;
            // The folder box takes whatever width the two buttons leave. For example, with cw 700
            // and buttons 100 and 88 px wide, folderW = 700 - 24 - 100 - 88 - 16 = 472, so Browse
            // starts at 492 and Open at 600. The width never goes below 120.
            int folderW = cw - innerPad * 2 - _browseBtn.Width - _openFolderBtn.Width - gap * 2;
            if (folderW < 120) folderW = 120;
            _folder.SetBounds(innerPad, 28, folderW, 26);
            _browseBtn.SetBounds(innerPad + folderW + gap, 26, _browseBtn.Width, 28);
            _openFolderBtn.SetBounds(_browseBtn.Right + gap, 26, _openFolderBtn.Width, 28);
            // The group height follows the measured, wrapped hint, ending 14 px below it. Without
            // a hint label the height is fixed at 118.
            if (_saveHint != null)
            {
                int hintW = cw - innerPad * 2;
                int hintH = MeasureLabelHeight(_saveHint.Text, _saveHint.Font, hintW);
                _saveHint.SetBounds(innerPad, 62, hintW, hintH);
                _saveBox.Height = _saveHint.Bottom + 14;
            }
            else
            {
                _saveBox.Height = 118;
            }
        }

        private TabPage BuildGeneral()
        {
            var p = new TabPage(I18n.T("tab_general")) { AutoScroll = true };
            // The trailing colon is trimmed so that the field-label text can serve as the group
            // title.
            _saveBox = new GroupBox { Text = I18n.T("save_folder").TrimEnd(':'), Left = 12, Top = 12, Width = 700, Height = 130 };
            _stretchBoxes.Add(_saveBox);
            _folder = new TextBox
            {
                Left = 12, Top = 28, Width = 400, Height = 26,
                BackColor = SystemColors.Window, Cursor = Cursors.IBeam
            };
            _browseBtn = new Button { Text = I18n.T("btn_browse"), Left = 420, Top = 26, Width = 100, Height = 28, Cursor = Cursors.Default, AutoSize = false };
            _openFolderBtn = new Button { Text = I18n.T("btn_open_folder"), Left = 528, Top = 26, Width = 88, Height = 28, Cursor = Cursors.Default, AutoSize = false };
            _browseBtn.Click += delegate { BrowseFolderImmediate(); };
            _openFolderBtn.Click += delegate { OpenFolderFromBox(); };
            // Enter applies the typed folder at once and reports errors. SuppressKeyPress stops
            // the key from reaching the text box.
            _folder.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    ApplyFolderFromBox(true);
                }
            };
            _saveHint = new Label
            {
                Left = 12, Top = 64, Width = 676, Height = 48,
                ForeColor = Color.DimGray, Font = UiTheme.Hint,
                Text = I18n.T("save_folder_hint"), AutoSize = false
            };
            _saveBox.Controls.Add(_folder);
            _saveBox.Controls.Add(_browseBtn);
            _saveBox.Controls.Add(_openFolderBtn);
            _saveBox.Controls.Add(_saveHint);
            p.Controls.Add(_saveBox);

            // Rows below the folder box are stacked by measured height. Each checkbox advances y2
            // by CheckRowH, so wrapped text pushes the next row down. The OCR sub-options are
            // indented at 36.
            int y = _saveBox.Top + _saveBox.Height + 14;
            _langLabel = L(I18n.T("lang"), 16, y + 2);
            p.Controls.Add(_langLabel);
            _lang = new ComboBox { Left = 120, Top = y, Width = 480, DropDownStyle = ComboBoxStyle.DropDownList, Cursor = Cursors.Default };
            foreach (string code in I18n.LanguageCodes)
                _lang.Items.Add(new LangItem(code, I18n.LanguageDisplayName(code)));
            p.Controls.Add(_lang);

            int y2 = y + 40;
            _startup = C(I18n.T("run_startup"), 16, y2, 680); y2 += CheckRowH(_startup);
            _editor = C(I18n.T("open_editor"), 16, y2, 680); y2 += CheckRowH(_editor) + 6;
            p.Controls.Add(SectionLabel(I18n.T("options_section_ocr"), 16, y2)); y2 += 26;
            _autoOcr = C(I18n.T("auto_ocr"), 16, y2, 680); y2 += CheckRowH(_autoOcr);
            _copyText = C(I18n.T("auto_copy_text"), 36, y2, 660); y2 += CheckRowH(_copyText);
            _openNotepad = C(I18n.T("open_notepad_after_ocr"), 36, y2, 660); y2 += CheckRowH(_openNotepad);
            _copyImg = C(I18n.T("auto_copy_image"), 16, y2, 680); y2 += CheckRowH(_copyImg);
            _topmost = C(I18n.T("topmost_editor"), 16, y2, 680); y2 += CheckRowH(_topmost);
            _balloon = C(I18n.T("show_balloon"), 16, y2, 680); y2 += CheckRowH(_balloon);
            _startInTray = C(I18n.T("opt_start_in_tray"), 16, y2, 680); y2 += CheckRowH(_startInTray);
            _liveOverlay = C(I18n.T("opt_live_overlay"), 16, y2, 680); y2 += CheckRowH(_liveOverlay);
            // A tooltip failure is ignored. The checkbox still works without its tip.
            try
            {
                var tip = new ToolTip { ShowAlways = true, AutomaticDelay = 400 };
                tip.SetToolTip(_liveOverlay, I18n.T("opt_live_overlay_tip"));
            }
            catch { }
            // Toggling auto-OCR only keeps the child options enabled. Their checked state is left
            // alone.
            _autoOcr.CheckedChanged += delegate { SyncOcrChildOptions(); };

            p.Controls.AddRange(new Control[] { _startup, _editor, _autoOcr, _copyText, _openNotepad, _copyImg, _topmost, _balloon, _startInTray, _liveOverlay });
            return p;
        }

        /// <summary>
        /// The row step is the checkbox height plus 6, never less than 28. A null checkbox gives
        /// 28.
        /// </summary>
        private static int CheckRowH(CheckBox c)
        {
            if (c == null) return 28;
            return Math.Max(28, c.Height + 6);
        }

        /// <summary>
        /// The picker starts in the typed folder if it exists, otherwise in the default capture
        /// folder. A confirmed choice is applied at once through ApplyFolderFromBox, so _applied
        /// becomes true even if the dialog is then cancelled.
        /// </summary>
        private void BrowseFolderImmediate()
        {
            string start = DirectoryExists(_folder.Text) ? _folder.Text.Trim() : AppSettings.GetDefaultUserCaptureFolder();
            using (var fb = new FolderBrowserDialog
            {
                Description = I18n.T("folder_browse_title"),
                SelectedPath = start,
                ShowNewFolderButton = true
            })
            {
                if (fb.ShowDialog(this) != DialogResult.OK) return;
                _folder.Text = fb.SelectedPath;
                ApplyFolderFromBox(true);
            }
        }

        private void OpenFolderFromBox()
        {
            // If the typed path does not exist, the currently configured save folder is opened
            // instead. CreateDirectory makes sure the folder exists before the shell opens it.
            string path = DirectoryExists(_folder.Text) ? _folder.Text.Trim() : AppSettings.GetSaveFolder();
            try
            {
                Directory.CreateDirectory(path);
                ShareService.OpenShell(path);
            }
            catch (Exception ex)
            {
                // A failure to create or open the folder is shown as a warning and is not
                // rethrown.
                MessageBox.Show(this, ex.Message, I18n.T("save_folder"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>UI 텍스트를 설정·검증 후 반영한다.</summary>
        private bool ApplyFolderFromBox(bool showErrors)
        {
            string err;
            string resolved;
            // On success, the text box is replaced by the resolved path from
            // AppSettings.TrySetSaveFolder. On failure, the message shows the error text, or the
            // typed path when no error was given.
            if (!AppSettings.TrySetSaveFolder(_folder.Text, out resolved, out err))
            {
                if (showErrors)
                    MessageBox.Show(this,
                        I18n.T("folder_create_fail") + "\r\n" + (err ?? _folder.Text),
                        I18n.T("save_folder"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            _folder.Text = resolved;
            _applied = true;
            return true;
        }

        /// <summary>Notepad-OCR is always allowed in the UI. Checkboxes are not
        /// cleared when auto-OCR is turned off, so users can set text-extract
        /// preferences ahead of time (manual OCR with auto-OCR off still uses them).</summary>
        private void SyncOcrChildOptions()
        {
            if (_copyText != null)
            {
                _copyText.Enabled = true;
                _copyText.ForeColor = SystemColors.ControlText;
            }
            if (_openNotepad != null)
            {
                _openNotepad.Enabled = true;
                _openNotepad.ForeColor = SystemColors.ControlText;
            }
        }

        /// <summary>
        /// Rows within a section step 42 px, the last row of a section steps 46, and section
        /// headings step 24. The reset button lines up with the key column at HkPad + HkLabelW + 8.
        /// </summary>
        private TabPage BuildHotkeys()
        {
            var p = new TabPage(I18n.T("tab_hotkeys")) { AutoScroll = true };
            int y = 12;

            p.Controls.Add(SectionLabel(I18n.T("hotkey_section_ls"), 16, y)); y += 24;
            _hkRegion = AddHotkeyRow(p, I18n.T("hotkey_region"), y);                     y += 42;
            _hkFull   = AddHotkeyRow(p, I18n.T("hotkey_full"),   y);                     y += 46;

            p.Controls.Add(SectionLabel(I18n.T("hotkey_section_ctt"), 16, y)); y += 24;
            _hkWindow = AddHotkeyRow(p, I18n.T("hotkey_window"), y);                     y += 42;
            _hkOcr    = AddHotkeyRow(p, I18n.T("hotkey_ocr"),    y);                     y += 42;
            _hkUrl    = AddHotkeyRow(p, I18n.T("hotkey_url"),    y);                     y += 46;

            p.Controls.Add(SectionLabel(I18n.T("hotkey_section_tools"), 16, y)); y += 24;
            _hkGif     = AddHotkeyRow(p, I18n.T("hotkey_gif"),     y);                   y += 42;
            _hkShare   = AddHotkeyRow(p, I18n.T("hotkey_share"),   y);                    y += 42;
            _hkProduct = AddHotkeyRow(p, I18n.T("hotkey_product"), y);                    y += 52;

            string resetText = I18n.T("hotkey_reset");
            int resetBtnW = 200;
            // The reset button widens to the measured translated text plus 28 px, never narrower
            // than 200. A measuring failure keeps 200.
            try
            {
                using (var g = CreateGraphics())
                {
                    var sz = g.MeasureString(resetText, UiTheme.Ui);
                    resetBtnW = Math.Max(200, (int)Math.Ceiling(sz.Width) + 28);
                }
            }
            catch { }
            int resetLeft = HkPad + (HkLabelW + 8);
            var btn = new Button
            {
                Text = resetText,
                Left = resetLeft, Top = y, Width = resetBtnW, Height = 32,
                AutoSize = false, Cursor = Cursors.Default,
                FlatStyle = FlatStyle.Standard
            };
            btn.Click += delegate { SetDefaultHotkeys(); };
            p.Controls.Add(btn);
            y += 40;

            // The status label starts hidden and sits 8 px above the note. SetHotkeyStatus shows
            // one of the two at a time.
            _hotkeyStatus = new Label
            {
                Left = HkPad,
                Top = y,
                Width = 620,
                Height = 40,
                ForeColor = Color.Firebrick,
                AutoEllipsis = false,
                Visible = false
            };
            p.Controls.Add(_hotkeyStatus);
            y += 8;

            _hotkeyNote = new Label
            {
                Left = HkPad,
                Top = y,
                Width = 620,
                Height = 72,
                ForeColor = Color.DimGray,
                Font = UiTheme.Hint,
                Text = I18n.T("hotkey_note"),
                AutoSize = false
            };
            p.Controls.Add(_hotkeyNote);

            return p;
        }

        /// <summary>조합키 오류·입력 상태 등을 옵션 창 하단에 한 줄로 표시한다.</summary>
        private void SetHotkeyStatus(string message, bool error)
        {
            // An empty message hides the status and shows the note again. A message is shown in
            // Firebrick when it is an error, otherwise in DimGray.
            if (_hotkeyStatus == null) return;
            if (string.IsNullOrEmpty(message))
            {
                _hotkeyStatus.Text = "";
                _hotkeyStatus.Visible = false;
                if (_hotkeyNote != null) _hotkeyNote.Visible = true;
                return;
            }
            _hotkeyStatus.Text = message;
            _hotkeyStatus.ForeColor = error ? Color.Firebrick : Color.DimGray;
            _hotkeyStatus.Visible = true;
            if (_hotkeyNote != null) _hotkeyNote.Visible = false;
        }

        /// <summary>
        /// The key box is read-only, so typed characters never enter it, but KeyDown still reaches
        /// CaptureHotkey. The method returns the box so the caller can keep it in its field.
        /// </summary>
        private TextBox AddHotkeyRow(Control parent, string labelText, int y)
        {
            int editLeft = HkPad + HkLabelW + 8;
            int clearLeft = editLeft + HkBoxW + 8;
            var lbl = new Label
            {
                Text = labelText,
                Left = HkPad, Top = y + 6,
                Width = HkLabelW, Height = HkRowH - 12,
                AutoEllipsis = true, AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft
            };
            var box = new TextBox
            {
                Left = editLeft, Top = y,
                Width = HkBoxW, Height = HkRowH - 6,
                ReadOnly = true,
                BackColor = SystemColors.Window,
                Font = UiTheme.Ui,
                TextAlign = HorizontalAlignment.Center,
                TabStop = true,
                Cursor = Cursors.Default
            };
            box.KeyDown += CaptureHotkey;
            // Focusing a box shows the "press a key" prompt and selects the current text.
            box.Enter += delegate { SetHotkeyStatus(I18n.T("hotkey_press"), false); box.SelectAll(); };
            box.Leave += delegate
            {
                // On leaving a box, only a non-error message is cleared. Error text, identified by
                // its Firebrick color, stays visible.
                if (_hotkeyStatus != null && _hotkeyStatus.Visible && _hotkeyStatus.ForeColor != Color.Firebrick)
                    SetHotkeyStatus(null, false);
            };

            // The Clear button widens to fit its translated text plus 20 px, never narrower than
            // HkClearW.
            string clearText = I18n.T("hotkey_clear");
            int clearW = HkClearW;
            try
            {
                using (var g = CreateGraphics())
                {
                    var sz = g.MeasureString(clearText, UiTheme.Ui);
                    clearW = Math.Max(HkClearW, (int)Math.Ceiling(sz.Width) + 20);
                }
            }
            catch { }
            var clr = new Button
            {
                Text = clearText,
                Left = clearLeft, Top = y,
                Width = clearW, Height = HkRowH - 6,
                AutoSize = false, Cursor = Cursors.Default
            };
            // Clearing leaves an empty box. ValidateHotkeys skips any combination that parses as
            // empty.
            clr.Click += delegate { box.Text = ""; SetHotkeyStatus(null, false); };

            parent.Controls.Add(lbl);
            parent.Controls.Add(box);
            parent.Controls.Add(clr);
            return box;
        }

        /// <summary>
        /// Tab passes through so keyboard navigation still works. Delete and Backspace clear the
        /// box, and Escape moves focus to the tab control. Any other key is offered to
        /// HotkeyBinding: on success its canonical text fills the box, and on failure the reason is
        /// shown and the system beep plays. Every key handled here is suppressed.
        /// </summary>
        private void CaptureHotkey(object sender, KeyEventArgs e)
        {
            var box = (TextBox)sender;
            if (e.KeyCode == Keys.Tab)
                return;
            if (e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back)
            {
                box.Text = "";
                SetHotkeyStatus(null, false);
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                _tabs.Focus();
                SetHotkeyStatus(null, false);
                e.SuppressKeyPress = true;
                return;
            }
            HotkeyBinding combo;
            string reason;
            if (HotkeyBinding.TryFromKeyEventSafe(e, out combo, out reason))
            {
                // The box receives the canonical ToString form, which ValidateHotkeys later parses
                // back.
                box.Text = combo.ToString();
                SetHotkeyStatus(null, false);
            }
            else
            {
                // If TryFromKeyEventSafe gives no reason, a generic invalid-hotkey message is
                // used.
                string msg = string.IsNullOrEmpty(reason) ? I18n.T("hotkey_invalid") : reason;
                SetHotkeyStatus(msg, true);
                SystemSounds.Beep.Play();
            }
            e.SuppressKeyPress = true;
        }

        /// <summary>
        /// This only fills the boxes. Nothing is stored until Apply or OK, which validate the
        /// defaults like any other input.
        /// </summary>
        private void SetDefaultHotkeys()
        {
            _hkRegion.Text = "PrintScreen";
            _hkFull.Text = "Shift+PrintScreen";
            _hkWindow.Text = "Ctrl+Shift+PrintScreen";
            _hkOcr.Text = "Ctrl+Shift+E";
            _hkUrl.Text = "Ctrl+Shift+U";
            _hkGif.Text = "Ctrl+Shift+G";
            _hkShare.Text = "Ctrl+Shift+H";
            _hkProduct.Text = "Ctrl+Shift+B";
            SetHotkeyStatus(null, false);
        }

        /// <summary>
        /// In the format list, index 0 is PNG and index 1 is JPEG. LoadFromSettings and
        /// ApplySettings both rely on this order. Both quality boxes accept 40 to 100.
        /// </summary>
        private TabPage BuildFormats()
        {
            var p = new TabPage(I18n.T("tab_formats")) { AutoScroll = true };
            var grpSave = new GroupBox { Text = I18n.T("image_format").TrimEnd(':'), Left = 12, Top = 12, Width = 700, Height = 110 };
            _stretchBoxes.Add(grpSave);
            grpSave.Controls.Add(L(I18n.T("image_format"), 12, 28));
            _format = new ComboBox { Left = 160, Top = 26, Width = 280, DropDownStyle = ComboBoxStyle.DropDownList, Cursor = Cursors.Default };
            _format.Items.Add(I18n.T("fmt_png"));
            _format.Items.Add(I18n.T("fmt_jpg"));
            grpSave.Controls.Add(_format);
            grpSave.Controls.Add(L(I18n.T("jpg_quality"), 12, 66));
            _jpgQ = new NumericUpDown { Left = 160, Top = 64, Width = 90, Minimum = 40, Maximum = 100, Value = 90 };
            grpSave.Controls.Add(_jpgQ);
            p.Controls.Add(grpSave);

            var grpUpload = new GroupBox { Text = I18n.T("tip_upload"), Left = 12, Top = 132, Width = 700, Height = 110 };
            _stretchBoxes.Add(grpUpload);
            _uploadJpeg = C(I18n.T("upload_as_jpeg"), 14, 28, 640);
            grpUpload.Controls.Add(_uploadJpeg);
            grpUpload.Controls.Add(L(I18n.T("upload_jpeg_quality"), 14, 66));
            _uploadJpgQ = new NumericUpDown { Left = 200, Top = 64, Width = 90, Minimum = 40, Maximum = 100, Value = 90 };
            grpUpload.Controls.Add(_uploadJpgQ);
            p.Controls.Add(grpUpload);

            var grpRecord = new GroupBox { Text = I18n.T("options_section_record"), Left = 12, Top = 256, Width = 700, Height = 168 };
            _stretchBoxes.Add(grpRecord);
            grpRecord.Controls.Add(L(I18n.T("record_max_minutes"), 12, 28));
            // The recording limit accepts 0 to 180. Each change to it refreshes the size hint
            // below.
            _recordMin = new NumericUpDown { Left = 280, Top = 26, Width = 80, Minimum = 0, Maximum = 180, Value = 15 };
            grpRecord.Controls.Add(_recordMin);
            _recordHint = new Label
            {
                Left = 12, Top = 62, Width = 670, Height = 96,
                ForeColor = System.Drawing.Color.DimGray,
                Font = UiTheme.Hint,
                AutoSize = false
            };
            grpRecord.Controls.Add(_recordHint);
            _recordMin.ValueChanged += delegate { RefreshRecordHint(); };
            RefreshRecordHint();
            p.Controls.Add(grpRecord);
            return p;
        }

        private TabPage BuildProxy()
        {
            // The three radio buttons share this page as their parent, so checking one unchecks
            // the others.
            var p = new TabPage(I18n.T("tab_proxy"));
            p.Controls.Add(new Label { Left = 16, Top = 14, Width = 540, Height = 36, ForeColor = Color.DimGray, Font = UiTheme.Hint, Text = I18n.T("proxy_hint") });
            _proxyNone = new RadioButton { Left = 16, Top = 56, Width = 520, AutoSize = true, Text = I18n.T("proxy_none"), Cursor = Cursors.Default };
            _proxySystem = new RadioButton { Left = 16, Top = 88, Width = 520, AutoSize = true, Text = I18n.T("proxy_system"), Cursor = Cursors.Default, Checked = true };
            _proxyManual = new RadioButton { Left = 16, Top = 120, Width = 520, AutoSize = true, Text = I18n.T("proxy_manual"), Cursor = Cursors.Default };
            p.Controls.Add(_proxyNone);
            p.Controls.Add(_proxySystem);
            p.Controls.Add(_proxyManual);
            p.Controls.Add(L(I18n.T("proxy_host"), 32, 160));
            _proxyHost = new TextBox { Left = 140, Top = 158, Width = 280, Cursor = Cursors.Default };
            p.Controls.Add(_proxyHost);
            p.Controls.Add(L(I18n.T("proxy_port"), 32, 196));
            // The port is limited to the valid TCP range of 1 to 65535 and starts at 8080.
            _proxyPort = new NumericUpDown { Left = 140, Top = 194, Width = 100, Minimum = 1, Maximum = 65535, Value = 8080 };
            p.Controls.Add(_proxyPort);
            // Host and port are editable only while Manual is checked. The handler ignores its
            // arguments, so it is called once with nulls to set the initial state.
            EventHandler setManual = delegate
            {
                bool manual = _proxyManual != null && _proxyManual.Checked;
                if (_proxyHost != null) _proxyHost.Enabled = manual;
                if (_proxyPort != null) _proxyPort.Enabled = manual;
            };
            _proxyNone.CheckedChanged += setManual;
            _proxySystem.CheckedChanged += setManual;
            _proxyManual.CheckedChanged += setManual;
            setManual(null, null);
            return p;
        }

        /// <summary>
        /// Builds one row per SnsTarget, in the order AppSettings.SnsTargets gives after
        /// EnsureSnsOrder. Rows are spaced UiTheme.Row apart, and the group grows to fit them with
        /// a floor of 200.
        /// </summary>
        private TabPage BuildShare()
        {
            var p = new TabPage(I18n.T("tab_share"));
            p.AutoScroll = true;
            var pathTips = new ToolTip { ShowAlways = true, AutomaticDelay = 400 };

            var grpUpload = new GroupBox { Text = I18n.T("adv_upload"), Left = 10, Top = 8, Width = 700, Height = 128 };
            _stretchBoxes.Add(grpUpload);
            _upload = C(I18n.T("adv_upload"), 14, 24, 640);
            grpUpload.Controls.Add(_upload);
            grpUpload.Controls.Add(new Label
            {
                Left = 14,
                Top = 50,
                Width = 660,
                Height = 20,
                ForeColor = Color.DimGray,
                Font = UiTheme.Hint,
                Text = I18n.T("upload_hint"),
                AutoEllipsis = true
            });
            grpUpload.Controls.Add(L(I18n.T("upload_name"), 14, 80));
            _uploadName = new TextBox { Left = 120, Top = 78, Width = 180, Cursor = Cursors.Default };
            grpUpload.Controls.Add(_uploadName);
            grpUpload.Controls.Add(L(I18n.T("upload_path"), 320, 80));
            _uploadEndpoint = new TextBox { Left = 400, Top = 78, Width = 270, Cursor = Cursors.Default };
            grpUpload.Controls.Add(_uploadEndpoint);
            pathTips.SetToolTip(_uploadEndpoint, I18n.T("upload_path"));
            // The tooltip shows the full endpoint text, which may be wider than the box.
            _uploadEndpoint.TextChanged += delegate
            {
                pathTips.SetToolTip(_uploadEndpoint, _uploadEndpoint.Text);
            };
            p.Controls.Add(grpUpload);

            int top = 148;
            var grpShare = new GroupBox { Text = I18n.T("tab_share"), Left = 10, Top = top, Width = 700, Height = 220 };
            _stretchBoxes.Add(grpShare);
            grpShare.Controls.Add(new Label { Left = 12, Top = 20, Width = 660, Height = 36, ForeColor = Color.DimGray, Font = UiTheme.Hint, Text = I18n.T("sns_hint"), AutoSize = false });

            grpShare.Controls.Add(L(I18n.T("sns_use"), 14, 58));
            grpShare.Controls.Add(L(I18n.T("sns_name"), 52, 58));
            grpShare.Controls.Add(L(I18n.T("sns_path"), 190, 58));

            int y = 84;
            AppSettings.EnsureSnsOrder();
            foreach (SnsTarget t in AppSettings.SnsTargets)
            {
                var en = new CheckBox { Left = 14, Top = y + 2, Width = 28, Cursor = Cursors.Default };
                var nm = new TextBox { Left = 46, Top = y, Width = 130, Cursor = Cursors.Default };
                var path = new TextBox { Left = 184, Top = y, Width = 450, Cursor = Cursors.Default, AutoCompleteMode = AutoCompleteMode.None };
                var btn = new Button { Text = "…", Left = 642, Top = y, Width = 32, Height = 26, Cursor = Cursors.Default };
                pathTips.SetToolTip(path, "");
                path.TextChanged += delegate
                {
                    string text = path.Text ?? "";
                    // An empty path shows the column caption as its tooltip instead of an empty
                    // tip.
                    pathTips.SetToolTip(path, text.Length > 0 ? text : I18n.T("sns_path"));
                };
                SnsTarget target = t;
                btn.Click += delegate
                {
                    using (var dlg = new OpenFileDialog
                    {
                        Title = I18n.T("share_app_title"),
                        Filter = "Programs|*.exe;*.bat;*.cmd|All|*.*",
                        CheckFileExists = true
                    })
                    {
                        // The chosen program is followed by a quoted {file} token, so the path box
                        // holds a command line rather than a bare file name.
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                            path.Text = dlg.FileName + " \"{file}\"";
                    }
                };
                grpShare.Controls.Add(en);
                grpShare.Controls.Add(nm);
                grpShare.Controls.Add(path);
                grpShare.Controls.Add(btn);
                // The row keeps the target object itself. ApplySettings writes the edited values
                // straight into that SnsTarget.
                _snsRows.Add(new SnsRow { Target = target, Enabled = en, Name = nm, Path = path });
                y += UiTheme.Row;
            }
            // The group height follows the last row plus 12 px, never less than 200.
            grpShare.Height = Math.Max(200, y + 12);
            p.Controls.Add(grpShare);
            return p;
        }

        private TabPage BuildAdvanced()
        {
            var p = new TabPage(I18n.T("tab_advanced")) { AutoScroll = true };
            // Each group box on this tab is registered in _stretchBoxes so it widens with the
            // dialog.
            var grpGoogle = new GroupBox { Text = I18n.T("tip_google"), Left = 12, Top = 10, Width = 700, Height = 72 };
            _stretchBoxes.Add(grpGoogle);
            _google = C(I18n.T("adv_google"), 16, 28, 640);
            grpGoogle.Controls.Add(_google);

            var grpUi = new GroupBox { Text = I18n.T("tab_general"), Left = 12, Top = 92, Width = 700, Height = 100 };
            _stretchBoxes.Add(grpUi);
            _urlBar = C(I18n.T("adv_url_bar"), 16, 28, 640);
            _history = C(I18n.T("adv_history"), 16, 58, 640);
            grpUi.Controls.Add(_urlBar);
            grpUi.Controls.Add(_history);

            var info = new Label
            {
                Left = 16, Top = 210, Width = 680, Height = 56,
                ForeColor = Color.DimGray, Font = UiTheme.Hint,
                AutoSize = false,
                Text = "CaptureToText v1.20.32\r\n" + I18n.T("adv_extra")
            };
            p.Controls.Add(grpGoogle);
            p.Controls.Add(grpUi);
            p.Controls.Add(info);
            return p;
        }

        // ---- Helpers ------------------------------------------------------

        private static bool DirectoryExists(string path)
        {
            // A blank or whitespace path counts as missing. Any exception from Directory.Exists
            // also gives false.
            try { return !string.IsNullOrWhiteSpace(path) && Directory.Exists(path); }
            catch { return false; }
        }

        /// <summary>저장 문자열을 공백 없이 읽기 쉬운 형태로 (예: Ctrl+Shift+X).</summary>
        private static string FormatHotkey(string raw)
        {
            // Blank input returns an empty string. A value that fails to parse, or parses to an
            // empty binding, is returned as stored, so the user sees the raw text and
            // ValidateHotkeys flags it on apply.
            if (string.IsNullOrWhiteSpace(raw)) return "";
            HotkeyBinding b;
            if (HotkeyBinding.TryParse(raw, out b) && !b.IsEmpty)
                return b.ToString();
            return raw;
        }

        private static Label L(string t, int x, int y)
        {
            // Labels size to their text and wrap once they reach 240 px.
            return new Label { Text = t, Left = x, Top = y, AutoSize = true, MaximumSize = new Size(240, 0) };
        }

        private static CheckBox C(string t, int x, int y)
        {
            return C(t, x, y, 640);
        }

        /// <summary>
        /// The wrap width is never below 120. A MaximumSize height of 0 lets AutoSize grow the
        /// checkbox downward when its text wraps.
        /// </summary>
        private static CheckBox C(string t, int x, int y, int maxWidth)
        {
            return new CheckBox
            {
                Text = t ?? "",
                Left = x, Top = y,
                AutoSize = true,
                MaximumSize = new Size(Math.Max(120, maxWidth), 0),
                Cursor = Cursors.Default,
                UseCompatibleTextRendering = false
            };
        }

        private static Label SectionLabel(string text, int x, int y)
        {
            // Each call creates a new bold Font derived from UiTheme.Ui.
            return new Label
            {
                Text = text,
                Left = x, Top = y,
                AutoSize = true,
                MaximumSize = new Size(640, 0),
                Font = new Font(UiTheme.Ui, FontStyle.Bold),
                ForeColor = Color.FromArgb(40, 80, 140),
                Cursor = Cursors.Default
            };
        }

        private void RefreshRecordHint()
        {
            // Before the minutes box exists, the stored limit is used instead. The hint is built
            // from the width and height of RecordBudget.HintScreen, 60, and the minutes, and any
            // failure leaves it empty.
            if (_recordHint == null) return;
            int mins = _recordMin != null ? (int)_recordMin.Value : AppSettings.RecordMaxMinutes;
            try
            {
                _recordHint.Text = RecordBudget.HintText(
                    RecordBudget.HintScreen().Width, RecordBudget.HintScreen().Height,
                    60, mins);
            }
            catch
            {
                _recordHint.Text = "";
            }
        }

        // ---- Load / Save --------------------------------------------------

        private void LoadFromSettings()
        {
            // The language is matched by code, ignoring case. If no item matches, the first item
            // is selected.
            for (int i = 0; i < _lang.Items.Count; i++)
            {
                var li = (LangItem)_lang.Items[i];
                if (string.Equals(li.Code, AppSettings.Language, StringComparison.OrdinalIgnoreCase))
                {
                    _lang.SelectedIndex = i; break;
                }
            }
            if (_lang.SelectedIndex < 0) _lang.SelectedIndex = 0;

            _startup.Checked = AppSettings.RunAtStartup;
            _editor.Checked = AppSettings.OpenEditorAfterCapture;
            _autoOcr.Checked = AppSettings.AutoOcr;
            _copyText.Checked = AppSettings.AutoCopyText;
            _openNotepad.Checked = AppSettings.OpenNotepadAfterOcr;
            // The Notepad option is forced enabled with normal text color before
            // SyncOcrChildOptions runs.
            _openNotepad.Enabled = true;
            _openNotepad.ForeColor = SystemColors.ControlText;
            SyncOcrChildOptions();
            _copyImg.Checked = AppSettings.AutoCopyImage;
            _topmost.Checked = AppSettings.TopMostEditor;
            _balloon.Checked = AppSettings.ShowBalloon;
            if (_liveOverlay != null) _liveOverlay.Checked = AppSettings.LiveOverlay;
            if (_startInTray != null) _startInTray.Checked = AppSettings.StartInTray;

            // Editable path: the user's AppSettings.SaveFolder, or the default
            // capture folder when none is set.
            _folder.Text = string.IsNullOrWhiteSpace(AppSettings.SaveFolder)
                ? AppSettings.GetDefaultUserCaptureFolder()
                : AppSettings.SaveFolder;
            // Any stored format other than "jpg", ignoring case, is shown as PNG.
            _format.SelectedIndex = string.Equals(AppSettings.ImageFormat, "jpg", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // Quality is clamped to 40 to 100 first, because NumericUpDown.Value throws
            // ArgumentOutOfRangeException for values outside the box's range.
            _jpgQ.Value = Math.Max(40, Math.Min(100, AppSettings.JpgQuality));
            if (_recordMin != null)
            {
                // The clamped value must fall within the box's 0 to 180 range, or assigning Value
                // throws.
                _recordMin.Value = RecordBudget.ClampMinutes(AppSettings.RecordMaxMinutes);
                RefreshRecordHint();
            }

            _upload.Checked = AppSettings.EnableUpload;
            if (_uploadName != null) _uploadName.Text = AppSettings.UploadName ?? "";
            if (_uploadEndpoint != null) _uploadEndpoint.Text = AppSettings.UploadEndpoint ?? "";
            if (_uploadJpeg != null) _uploadJpeg.Checked = AppSettings.UploadAsJpeg;
            // The upload quality box is loaded from the same JpgQuality as the save quality box,
            // so both start equal. ApplySettings relies on that.
            if (_uploadJpgQ != null) _uploadJpgQ.Value = Math.Max(40, Math.Min(100, AppSettings.JpgQuality));
            // The proxy mode maps as follows: "none", "direct" and "off" select None, "manual"
            // selects Manual, and any other value, including a missing one, selects System.
            string pm = (AppSettings.ProxyMode ?? "system").Trim().ToLowerInvariant();
            if (_proxyNone != null) _proxyNone.Checked = (pm == "none" || pm == "direct" || pm == "off");
            if (_proxyManual != null) _proxyManual.Checked = (pm == "manual");
            if (_proxySystem != null && !_proxyNone.Checked && !_proxyManual.Checked) _proxySystem.Checked = true;
            if (_proxyHost != null) _proxyHost.Text = AppSettings.ProxyHost ?? "";
            // A stored port of zero or less shows 8080. Other values are clamped to 1 to 65535.
            if (_proxyPort != null) _proxyPort.Value = Math.Max(1, Math.Min(65535, AppSettings.ProxyPort > 0 ? AppSettings.ProxyPort : 8080));
            _google.Checked = AppSettings.EnableGoogle;
            _urlBar.Checked = AppSettings.ShowUrlBar;
            _history.Checked = AppSettings.SaveHistory;

            // 저장된 조합키를 읽기 쉬운 형태로 표시
            _hkRegion.Text = FormatHotkey(AppSettings.HotkeyRegion);
            _hkFull.Text = FormatHotkey(AppSettings.HotkeyFull);
            _hkWindow.Text = FormatHotkey(AppSettings.HotkeyWindow);
            _hkOcr.Text = FormatHotkey(AppSettings.HotkeyOcr);
            _hkUrl.Text = FormatHotkey(AppSettings.HotkeyUrl);
            _hkGif.Text = FormatHotkey(AppSettings.HotkeyGif);
            _hkShare.Text = FormatHotkey(AppSettings.HotkeyShare);
            _hkProduct.Text = FormatHotkey(AppSettings.HotkeyProduct);

            // Each SNS row is filled from its own SnsTarget.
            foreach (var row in _snsRows)
            {
                row.Enabled.Checked = row.Target.Enabled;
                row.Name.Text = row.Target.Name;
                row.Path.Text = row.Target.Path;
            }
        }

        /// <summary>
        /// Checks the eight boxes in display order and stops at the first problem, showing it. The
        /// problem is either text that fails to parse, a combination HotkeyPolicy rejects, or a
        /// combination already used by an earlier box.
        /// </summary>
        private bool ValidateHotkeys()
        {
            var boxes = new[]
            {
                new { Name = I18n.T("hotkey_region"),  Box = _hkRegion },
                new { Name = I18n.T("hotkey_full"),    Box = _hkFull },
                new { Name = I18n.T("hotkey_window"),  Box = _hkWindow },
                new { Name = I18n.T("hotkey_ocr"),     Box = _hkOcr },
                new { Name = I18n.T("hotkey_url"),     Box = _hkUrl },
                new { Name = I18n.T("hotkey_gif"),     Box = _hkGif },
                new { Name = I18n.T("hotkey_share"),   Box = _hkShare },
                new { Name = I18n.T("hotkey_product"), Box = _hkProduct }
            };

            var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in boxes)
            {
                HotkeyBinding combo;
                if (!HotkeyBinding.TryParse(item.Box.Text, out combo))
                {
                    ShowHotkeyError(string.Format(I18n.T("hotkey_invalid_named"), item.Name));
                    return false;
                }
                // An empty combination is skipped, so it neither meets the policy check nor counts
                // as a duplicate.
                if (combo.IsEmpty) continue;
                string reject = HotkeyPolicy.RejectReason(combo);
                if (reject != null)
                {
                    ShowHotkeyError(item.Name + ": " + reject);
                    return false;
                }
                // Duplicates are compared on the canonical text, ignoring case. For example, if
                // Region and OCR both hold Ctrl+Shift+E, the message names Region, then OCR, then
                // the key.
                string key = combo.ToString();
                string other;
                if (seen.TryGetValue(key, out other))
                {
                    ShowHotkeyError(string.Format(I18n.T("hotkey_duplicate"), other, item.Name, key));
                    return false;
                }
                seen.Add(key, item.Name);
            }
            return true;
        }

        private void ShowHotkeyError(string message)
        {
            // Index 1 is the Hotkeys tab because of the order in which the constructor adds the
            // tabs. The error appears both in the status line and in a message box.
            _tabs.SelectedIndex = 1;
            SetHotkeyStatus(message, true);
            MessageBox.Show(this, message, I18n.T("tab_hotkeys"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private bool ApplySettings()
        {
            // Hotkeys are validated before anything is assigned, so a bad hotkey leaves
            // AppSettings untouched.
            if (!ValidateHotkeys())
                return false;

            var li = _lang.SelectedItem as LangItem;
            if (li != null) AppSettings.Language = li.Code;

            AppSettings.RunAtStartup = _startup.Checked;
            AppSettings.OpenEditorAfterCapture = _editor.Checked;
            AppSettings.AutoOcr = _autoOcr.Checked;
            AppSettings.AutoCopyText = _copyText.Checked;
            AppSettings.OpenNotepadAfterOcr = _openNotepad.Checked;
            AppSettings.AutoCopyImage = _copyImg.Checked;
            AppSettings.TopMostEditor = _topmost.Checked;
            AppSettings.ShowBalloon = _balloon.Checked;
            if (_liveOverlay != null) AppSettings.LiveOverlay = _liveOverlay.Checked;
            if (_startInTray != null) AppSettings.StartInTray = _startInTray.Checked;
            // A folder failure returns false at this point. The values above are already assigned
            // in AppSettings, but Save has not run.
            if (!ApplyFolderFromBox(true))
                return false;

            if (_recordMin != null)
            {
                int clamped = RecordBudget.ClampMinutes((int)_recordMin.Value);
                AppSettings.RecordMaxMinutes = clamped;
            }

            AppSettings.ImageFormat = _format.SelectedIndex == 1 ? "jpg" : "png";
            // Both quality boxes share JpgQuality. If the save box still equals the stored value,
            // the upload box wins; otherwise the save box wins. For example, with 90 stored: save
            // box 90 and upload box 75 saves 75, while save box 80 saves 80 whatever the upload
            // box shows. Both boxes are then set to the result.
            if (_uploadJpgQ != null && (_jpgQ == null || (int)_jpgQ.Value == AppSettings.JpgQuality))
                AppSettings.JpgQuality = (int)_uploadJpgQ.Value;
            else if (_jpgQ != null)
                AppSettings.JpgQuality = (int)_jpgQ.Value;
            if (_jpgQ != null)
                _jpgQ.Value = AppSettings.JpgQuality;
            if (_uploadJpgQ != null)
                _uploadJpgQ.Value = AppSettings.JpgQuality;

            bool wantsUpload = _upload != null && _upload.Checked;
            // Consent is asked for only when upload is being turned on without consent already
            // stored. A refusal unticks the box and saves upload as off.
            if (wantsUpload && !AppSettings.UploadConsentAccepted)
            {
                if (!ShareService.EnsureUploadConsent())
                {
                    if (_upload != null) _upload.Checked = false;
                    wantsUpload = false;
                }
            }
            AppSettings.EnableUpload = wantsUpload;
            AppSettings.UploadAsJpeg = _uploadJpeg != null && _uploadJpeg.Checked;
            AppSettings.UploadName = _uploadName != null ? _uploadName.Text : AppSettings.UploadName;
            // A null upload name is replaced with a fixed default name. An endpoint that is null,
            // empty or whitespace becomes the built-in default endpoint.
            if (AppSettings.UploadName == null) AppSettings.UploadName = "기본 업로드";
            AppSettings.UploadEndpoint = _uploadEndpoint != null ? _uploadEndpoint.Text : AppSettings.UploadEndpoint;
            if (AppSettings.UploadEndpoint == null) AppSettings.UploadEndpoint = "";
            if (string.IsNullOrWhiteSpace(AppSettings.UploadEndpoint))
                AppSettings.UploadEndpoint = "https://catbox.moe/user/api.php";
            // An endpoint containing this host string triggers a warning, is reset to the default
            // endpoint, and the box is updated to match.
            if (AppSettings.UploadEndpoint.IndexOf("0x0.st", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                MessageBox.Show(I18n.T("upload_endpoint_blocked"), "CaptureToText",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                AppSettings.UploadEndpoint = "https://catbox.moe/user/api.php";
                if (_uploadEndpoint != null) _uploadEndpoint.Text = AppSettings.UploadEndpoint;
            }

            // Manual takes precedence, then None. Anything else is stored as "system".
            if (_proxyManual != null && _proxyManual.Checked) AppSettings.ProxyMode = "manual";
            else if (_proxyNone != null && _proxyNone.Checked) AppSettings.ProxyMode = "none";
            else AppSettings.ProxyMode = "system";
            AppSettings.ProxyHost = _proxyHost != null ? (_proxyHost.Text ?? "").Trim() : "";
            AppSettings.ProxyPort = _proxyPort != null ? (int)_proxyPort.Value : 8080;
            AppSettings.EnableGoogle = _google.Checked;
            AppSettings.ShowUrlBar = _urlBar.Checked;
            AppSettings.SaveHistory = _history.Checked;
            AppSettings.HotkeyRegion = _hkRegion.Text;
            AppSettings.HotkeyFull = _hkFull.Text;
            AppSettings.HotkeyWindow = _hkWindow.Text;
            AppSettings.HotkeyOcr = _hkOcr.Text;
            AppSettings.HotkeyUrl = _hkUrl.Text;
            AppSettings.HotkeyGif = _hkGif.Text;
            AppSettings.HotkeyShare = _hkShare.Text;
            AppSettings.HotkeyProduct = _hkProduct.Text;
            // Hotkeys are stored as the box text. When SanitizeDangerousHotkeys returns true, the
            // boxes are refreshed from the stored values so they show what was actually kept.
            if (AppSettings.SanitizeDangerousHotkeys())
            {
                _hkRegion.Text = AppSettings.HotkeyRegion;
                _hkFull.Text = AppSettings.HotkeyFull;
                _hkWindow.Text = AppSettings.HotkeyWindow;
                _hkOcr.Text = AppSettings.HotkeyOcr;
                _hkUrl.Text = AppSettings.HotkeyUrl;
                _hkGif.Text = AppSettings.HotkeyGif;
                _hkShare.Text = AppSettings.HotkeyShare;
                _hkProduct.Text = AppSettings.HotkeyProduct;
            }

            // Edits go directly into the shared SnsTarget objects, trimmed, before Save.
            foreach (var row in _snsRows)
            {
                row.Target.Enabled = row.Enabled.Checked;
                row.Target.Name = (row.Name.Text ?? "").Trim();
                row.Target.Path = (row.Path.Text ?? "").Trim();
            }

            // Saved once after all assignments. Afterwards the title is re-read from I18n and the
            // folder box shows the folder as stored.
            AppSettings.Save();
            _applied = true;
            Text = I18n.T("options_title");
            _folder.Text = AppSettings.SaveFolder;
            return true;
        }

        /// <summary>
        /// ToString returns the display name, so the list shows names while Code is what gets
        /// saved.
        /// </summary>
        private sealed class LangItem
        {
            public string Code; public string Name;
            public LangItem(string c, string n) { Code = c; Name = n; }
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Holds one share-target row: the target it edits and its enable, name and path controls.
        /// </summary>
        private sealed class SnsRow
        {
            public SnsTarget Target;
            public CheckBox Enabled;
            public TextBox Name;
            public TextBox Path;
        }
    }
}
