using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace CaptureToText
{
    internal sealed partial class LightshotOverlayForm : Form
    {
        private void DrawSelectionBorder(Graphics g)
        {
            if (g == null || _selection.Width < 2 || _selection.Height < 2)
            {
                return;
            }

            Rectangle b = _selection;
            try
            {
                g.DrawRectangle(_selectionOutlinePen, Rectangle.Inflate(b, 1, 1));
            }
            catch
            {
            }

            try
            {
                g.DrawRectangle(_selectionPen, b);
            }
            catch
            {
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Re-apply Lightshot-style blur right after the window is actually visible:
            // some systems ignore blur applied before Show().
            try
            {
                if (_liveGlass && !HasSnapTiles)
                {
                    SyncLiveGlassChrome();
                }
            }
            catch
            {
            }
            if (IsExtractMode)
            {
                try { EnsureExtractChrome(); } catch { }
            }
            else
            {
                try { EnsureMenus(); }
                catch
                {
                    Action reopen = null;
                    if (reopen == null)
                    {
                        reopen = delegate
                        {
                            try { EnsureMenus(); } catch { }
                        };
                    }

                    BeginInvoke((Delegate)reopen);
                }
            }
        }

        protected override void WndProc(ref Message m)
        {
            const int WM_SETCURSOR = 0x0020;
            if (m.Msg == WM_SETCURSOR)
            {
                Point cp = PointToClient(Control.MousePosition);
                if (IsOverChrome(cp))
                {
                    Native.SetCursor(Cursors.Default.Handle);
                    m.Result = (IntPtr)1;
                    return;
                }

                if (!_selecting && !_drawing)
                {
                    Cursor overlay = Cursor;
                    if (overlay != null)
                    {
                        Native.SetCursor(overlay.Handle);
                        m.Result = (IntPtr)1;
                        return;
                    }
                }
            }

            base.WndProc(ref m);
        }

        private bool IsOverChrome(Point clientPoint)
        {
            Point screen = PointToScreen(clientPoint);
            if (_toolChrome != null && _toolChrome.HitTestScreen(screen))
            {
                return true;
            }

            if (_actionChrome != null && _actionChrome.HitTestScreen(screen))
            {
                return true;
            }

            // Fallback: native child controls (e.g. panel strips, tooltips).
            if (IsScreenPointOverControl(screen, _toolRail)) return true;
            if (IsScreenPointOverControl(screen, _actionBar)) return true;
            if (IsScreenPointOverControl(screen, _extractBar)) return true;
            if (IsScreenPointOverControl(screen, _sharePanel)) return true;
            return false;
        }

        private static bool IsScreenPointOverControl(Point screen, Control control)
        {
            if (control == null || !control.Visible || !control.IsHandleCreated) return false;
            bool over;
            try
            {
                over = control.RectangleToScreen(control.ClientRectangle).Contains(screen);
            }
            catch
            {
                over = false;
            }

            return over;
        }

        private bool IsExtractMode
        {
            get { return _mode == OverlayMode.TextExtract; }
        }

        private Panel BuildToolRail()
        {
            int b = _railBtnSize > 0 ? _railBtnSize : UiTheme.ToolBtn;
            int pad = b <= 26 ? 2 : 3;
            int count = 14;
            // Portrait captures are narrow: stack icons vertically so the rail does not stick out left/right.
            bool horizontal = count > MenuInsetInside
                || (_selection.Height > 0 && _selection.Height < count * (b + 2));
            if (_selection.Height <= 0)
            {
                horizontal = count > ChromeRadius;
            }

            int columns = horizontal ? 2 : 1;
            int cell = b + 2;
            int width = columns * cell + pad * 2 + 4;
            int rows = (count + columns - 1) / columns;
            int height = rows * cell + pad * 2 + 4;
            int chromeRadius = b <= 26 ? 8 : 12;
            Panel p = CreateRoundedChrome(width, height, chromeRadius);

            FlowLayoutPanel fp = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = horizontal ? FlowDirection.LeftToRight : FlowDirection.TopDown,
                WrapContents = horizontal,
                Padding = new Padding(pad, pad, pad, pad),
                Margin = Padding.Empty,
                // Lightshot-style: plain icons, no raised 3-D rail chrome.
                Cursor = Cursors.Default,
                BackColor = ChromeBack,
                AutoScroll = false,
            };
            p.SuspendLayout();
            fp.SuspendLayout();
            // Lightshot groups: draw | text | size | color | tools
            fp.Controls.Add(ToolButton("pen", I18n.T("tip_pen"), DrawTool.Pen));
            fp.Controls.Add(ToolButton("line", I18n.T("tip_line"), DrawTool.Line));
            fp.Controls.Add(ToolButton("arrow", I18n.T("tip_arrow"), DrawTool.Arrow));
            fp.Controls.Add(ToolButton("rect", I18n.T("tip_rect"), DrawTool.Rect));
            fp.Controls.Add(ToolButton("oval", I18n.T("editor_oval"), DrawTool.Oval));
            fp.Controls.Add(ToolButton("marker", I18n.T("tip_marker"), DrawTool.Marker));
            fp.Controls.Add(ToolButton("text", I18n.T("tip_text"), DrawTool.Text));
            fp.Controls.Add(ToolButton("number", I18n.T("tip_number"), DrawTool.Number));
            fp.Controls.Add(ToolButton("blur", I18n.T("tip_blur"), DrawTool.Blur));
            fp.Controls.Add(IconButton("color", I18n.T("tip_color"), PickColor, b, b));
            fp.Controls.Add(IconButton("thickness", I18n.T("tip_thickness"), delegate { ShowThicknessPicker(null); }, b, b));
            fp.Controls.Add(IconButton("undo", I18n.T("tip_undo"), Undo, b, b));
            fp.Controls.Add(IconButton("reset", I18n.T("tip_reset_draw"), ResetMarkup, b, b));
            fp.Controls.Add(IconButton("light", I18n.T("tip_product_clarity"), CycleProductClarity, b, b));
            fp.Controls.Add(IconButton("editor", I18n.T("editor_title"), ActionOpenEditor, b, b));
            p.Controls.Add(fp);
            fp.ResumeLayout(false);
            p.ResumeLayout(false);
            p.Tag = count;
            p.Name = horizontal ? "rail2" : "rail1";
            return p;
        }

        private Panel BuildActionBar()
        {
            // Compact Lightshot-style strip: tight padding, small gaps.
            int b = _actionBtnW > 0 ? _actionBtnW : UiTheme.ActionBtnW;
            int h = _actionBtnH > 0 ? _actionBtnH : UiTheme.ActionBtnH;
            int chromePad = h <= 30 ? 6 : 12;
            int chromeRadius = h <= 30 ? 8 : 12;
            Panel p = CreateRoundedChrome(8, h + chromePad, chromeRadius);

            // No WinForms border on the strip — the outer glass is the only frame.
            // (FlowLayoutPanel default BorderStyle.None; WinForms BorderStyle only knows None/FixedSingle/Fixed3D.)
            _actionFlow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                // Slightly taller than the button row so the FlowLayoutPanel never clips buttons
                // (WinForms may size the strip to preferred height only, dropping the last row).
                Height = h + 4,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(h <= 30 ? 3 : 6, 2, h <= 30 ? 3 : 6, 2),
                BackColor = ChromeBack,
                // No nested chrome — Lightshot's bottom bar is flat, single surface.
                Cursor = Cursors.Default,
                BorderStyle = BorderStyle.None,
                Location = new Point(2, 2)
            };
            p.SuspendLayout();
            _actionFlow.SuspendLayout();
            Button saveBtn = IconButton("save", I18n.T("tip_save"), null, b, h);
            saveBtn.Click += delegate { if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift) SaveAs(); else Save(); };
            saveBtn.MouseUp += delegate(object s, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Right) return;
                Control anchor = (Control)s;
                SafeShowContextMenu(anchor, e.Location, delegate(ContextMenuStrip menu)
                {
                    menu.Items.Add(I18n.T("tip_save"), null, delegate { Save(); });
                    menu.Items.Add(I18n.T("editor_save_as"), null, delegate { SaveAs(); });
                });
            };
            _actionFlow.Controls.Add(saveBtn);
            _actionFlow.Controls.Add(IconButton("copy", I18n.T("tip_copy"), Copy, b, h));
            // Extract text (screen OCR)
            Button extractBtn = TextExtractBarButton(h);
            extractBtn.Tag = "ocr";
            _actionFlow.Controls.Add(extractBtn);
            {
                // Lightshot-style capture media from selection (imgur-class share uses the same upload path).
                Button gifBtn = IconButton("gif", I18n.T("group_media"), null, b, h);
                gifBtn.Click += delegate { ShowGifPresetMenu(gifBtn); };
                gifBtn.MouseUp += delegate(object s, MouseEventArgs e)
                {
                    if (e.Button != MouseButtons.Right) return;
                    Button anchor = (Button)s;
                    SafeShowContextMenu(anchor, new Point(0, anchor.Height), delegate(ContextMenuStrip menu)
                    {
                        menu.Items.Add(I18n.T("tray_gif_region"), null, delegate { ShowGifPresetMenu(anchor); });
                        if (!string.IsNullOrEmpty(ScreenRecordService.LastOutputPath) && System.IO.File.Exists(ScreenRecordService.LastOutputPath))
                        {
                            menu.Items.Add(I18n.T("tray_gif_from_last"), null, delegate { ActionGifFromLast(); });
                            menu.Items.Add(I18n.T("tray_f6_share_last_video"), null, delegate { ActionShareLastVideo(); });
                        }
                    });
                };
                _actionFlow.Controls.Add(gifBtn);

                _actionFlow.Controls.Add(ParentIconButton("record", I18n.T("group_record"), b, h, delegate(ContextMenuStrip menu)
                {
                    if (ScreenRecordService.IsRecording)
                        menu.Items.Add(I18n.T("tray_record_stop"), null, delegate { ActionRecordStop(); });
                    else
                    {
                        menu.Items.Add(I18n.T("tray_record_region"), null, delegate { ActionRecordRegion(); });
                        menu.Items.Add(I18n.T("tray_record_full"), null, delegate { ActionRecordFull(); });
                    }
                }));
                _actionFlow.Controls.Add(IconButton("print", I18n.T("tip_print"), Print, b, h));

                // Lightshot-style Share: one [Share] button that pops your saved destinations —
                // every enabled social target and the configured upload hosting service (imgur-class).
                _actionFlow.Controls.Add(ParentIconButton("share", I18n.T("group_share"), b, h, delegate(ContextMenuStrip menu)
                {
                    string upName = string.IsNullOrWhiteSpace(AppSettings.UploadName) ? I18n.T("tip_upload") : AppSettings.UploadName;
                    if (AppSettings.EnableUpload)
                    {
                        menu.Items.Add(upName, null, delegate { UploadShare(); });
                    }
                    int added = 0;
                    foreach (SnsTarget target in AppSettings.SnsTargets)
                    {
                        if (target == null || !target.Enabled) continue;
                        string label = CleanSnsDisplayName(target.Name, target.Id);
                        menu.Items.Add(label, null, delegate { ShareTo(target); });
                        added++;
                    }
                    if (added == 0)
                    {
                        menu.Items.Add(I18n.T("share_empty"), null, delegate { });
                    }
                    if (AppSettings.EnableGoogle)
                    {
                        menu.Items.Add(I18n.T("tip_google"), null, delegate { GoogleSearch(); });
                    }
                }));
                _actionFlow.Controls.Add(ParentIconButton("more", I18n.T("action_more"), b, h, delegate(ContextMenuStrip menu)
                {
                    ToolStripMenuItem psub = new ToolStripMenuItem(I18n.T("group_product"));
                    psub.DropDownItems.Add(I18n.T("tray_product_split_capture"), null, delegate { ActionProductSplitSel(); });
                    psub.DropDownItems.Add(I18n.T("tray_product_split_file"), null, delegate { ActionProductSplitFile(); });
                    psub.DropDownItems.Add(I18n.T("tray_f7_product_page"), null, delegate { ActionProductHandoff(); });
                    menu.Items.Add(psub);

                    ToolStripMenuItem fsub = new ToolStripMenuItem(I18n.T("group_folder"));
                    fsub.DropDownItems.Add(I18n.T("tray_open_save_folder"), null, delegate { ActionOpenSaveFolder(); });
                    fsub.DropDownItems.Add(I18n.T("tray_change_save_folder"), null, delegate { ActionChangeSaveFolder(); });
                    fsub.DropDownItems.Add(I18n.T("tray_history"), null, delegate { ActionOpenHistory(); });
                    menu.Items.Add(fsub);

                    ToolStripMenuItem ssub = new ToolStripMenuItem(I18n.T("group_system"));
                    ssub.DropDownItems.Add(I18n.T("tray_options"), null, delegate { ActionOpenOptions(); });
                    ssub.DropDownItems.Add(I18n.T("help_title"), null, delegate { ShowHelp(); });
                    ssub.DropDownItems.Add(I18n.T("tray_about"), null, delegate { ActionAbout(); });
                    menu.Items.Add(ssub);
                }));
            }
            // Single Close on the right — Cancel only, no standalone Edit button.
            _actionFlow.Controls.Add(IconButton("close", I18n.T("tip_close"), Cancel, b, h));
            p.Controls.Add(_actionFlow);
            _actionFlow.ResumeLayout(false);
            p.ResumeLayout(false);
            _actionFlow.PerformLayout();
            Size pref = _actionFlow.PreferredSize;
            p.Size = new Size(pref.Width + 8, pref.Height + 8);
            return p;
        }

        private Button ParentIconButton(string icon, string groupName, int width, int height, Action<ContextMenuStrip> buildChildren)
        {
            Button button = IconButton(icon, groupName, null, width, height);
            Action<Button> openMenu = delegate(Button anchor)
            {
                // Lightshot-style: one parent opens a child dropdown only (never Cancel/App chain).
                try
                {
                    EnsureOpaqueChromeForMenus();
                    SafeShowContextMenu(anchor, new Point(0, anchor.Height), buildChildren);
                }
                catch (Exception ex)
                {
                    Program.Log("parent-menu: " + ex.Message);
                }
            };
            // Click opens the group menu (hover-only drop-downs are unreliable in overlay).
            button.Click += delegate(object s, EventArgs e) { openMenu((Button)s); };
            return button;
        }

        private void SafeShowContextMenu(Control anchor, Point clientOffset, Action<ContextMenuStrip> build)
        {
            if (build == null) return;
            ContextMenuStrip menu = null;
            try
            {
                menu = new ContextMenuStrip();
                UiTheme.ApplyContextMenu(menu);
                build(menu);
                if (menu.Items.Count == 0)
                {
                    try { menu.Dispose(); } catch { }
                    return;
                }

                ContextMenuStrip captured = menu;
                menu.Closed += delegate(object s, ToolStripDropDownClosedEventArgs e)
                {
                    try
                    {
                        if (IsHandleCreated)
                        {
                            Action cleanup = null;
                            if (cleanup == null)
                            {
                                cleanup = delegate
                                {
                                    try
                                    {
                                        if (captured != null && !captured.IsDisposed) captured.Dispose();
                                    }
                                    catch
                                    {
                                    }
                                };
                            }

                            BeginInvoke((Delegate)cleanup);
                        }
                        else
                        {
                            try
                            {
                                if (!captured.IsDisposed) captured.Dispose();
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                };

                if (anchor != null && !anchor.IsDisposed && anchor.IsHandleCreated)
                {
                    menu.Show(anchor, clientOffset);
                }
                else
                {
                    menu.Show(Cursor.Position);
                }
            }
            catch (Exception ex)
            {
                Program.Log("SafeShowContextMenu: " + ex.Message);
                try
                {
                    if (menu != null && !menu.IsDisposed) menu.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>Screen OCR (텍스트 추출) button.</summary>
        private Button TextExtractBarButton(int height)
        {
            int h = height > 0 ? height : UiTheme.ActionBtnH;
            if (h < 22)
            {
                h = 22;
            }

            float pt = 9f;
            if (h <= 26) pt = 8f;
            else if (h >= 48) pt = 10f;

            Font uiFont = null;
            try
            {
                if (UiTheme.Ui != null && UiTheme.Ui.FontFamily != null)
                {
                    uiFont = new Font(UiTheme.Ui.FontFamily, pt, FontStyle.Bold, GraphicsUnit.Point);
                }
            }
            catch
            {
                uiFont = null;
            }

            if (uiFont == null)
            {
                try { uiFont = new Font("Segoe UI", pt, FontStyle.Bold, GraphicsUnit.Point); }
                catch { uiFont = SystemFonts.DefaultFont; }
            }

            Size label = TextRenderer.MeasureText("OCR", uiFont, new Size(int.MaxValue, h), TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            int w = Math.Max(92, label.Width + 22 + 8);

            Button b = new Button
            {
                Width = w,
                Height = h,
                MinimumSize = new Size(w, h),
                MaximumSize = new Size(0, h),
                Margin = new Padding(2, 1, 2, 1),
                Padding = new Padding(10, 0, 10, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(230, 240, 255),
                ForeColor = Color.FromArgb(20, 60, 140),
                Font = uiFont,
                Text = "OCR",
                Cursor = Cursors.Default,
                AccessibleName = "OCR",
                AutoSize = false,
                AutoEllipsis = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Image = null,
                UseVisualStyleBackColor = false,
                UseCompatibleTextRendering = false
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(120, 160, 220);
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(210, 228, 255);
            try
            {
                if (_tips != null)
                {
                    _tips.SetToolTip(b, "OCR");
                }
            }
            catch
            {
            }

            b.Click += delegate
            {
                try { ActionOcrMode(); }
                catch (Exception ex) { try { Program.Log("OCR btn: " + ex.Message); } catch { } }
            };
            return b;
        }

        private Panel BuildSharePanel()
        {
            Panel p = CreateRoundedChrome(240, 56, ChromeRadius);
            p.Visible = false;
            FlowLayoutPanel fp = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(6, 6, 6, 6),
                // Lightshot-style: plain share icons, no raised 3-D button chrome.
                Cursor = Cursors.Default,
                BackColor = ChromeBack,
                AutoSize = true,
                BorderStyle = BorderStyle.None
            };
            foreach (SnsTarget t in AppSettings.SnsTargets)
            {
                if (!t.Enabled) continue;
                string icon = t.Id;
                if (icon != "twitter" && icon != "facebook" && icon != "telegram" && icon != "kakao" && icon != "band")
                    icon = "share";
                Button b = IconButton(icon, t.Name, () => ShareTo(t), 32, 32);
                fp.Controls.Add(b);
            }
            if (fp.Controls.Count == 0)
            {
                fp.Controls.Add(new Label { Text = I18n.T("share_empty"), AutoSize = true, ForeColor = Color.DimGray, Cursor = Cursors.Default, Margin = new Padding(6), Font = UiTheme.Hint });
            }
            p.Controls.Add(fp);
            Size pref = fp.PreferredSize;
            p.Size = new Size(Math.Max(160, pref.Width + 12), Math.Max(44, pref.Height + 10));
            return p;
        }

        private void ShowThicknessPicker(Control anchor)
        {
            try
            {
                EnsureThicknessMenu();
                if (_thicknessMenu == null || _thicknessMenu.IsDisposed) return;
                foreach (ToolStripItem item in _thicknessMenu.Items)
                {
                    ToolStripMenuItem mi = item as ToolStripMenuItem;
                    if (mi == null) continue;
                    int w;
                    if (mi.Tag is int) w = (int)mi.Tag;
                    else if (!int.TryParse((mi.Text ?? "").Replace("px", ""), out w)) continue;
                    mi.Checked = w == _thickness;
                }
                if (anchor != null && !anchor.IsDisposed && anchor.IsHandleCreated)
                {
                    _thicknessMenu.Show(anchor, new Point(0, anchor.Height));
                }
                else
                {
                    _thicknessMenu.Show(Cursor.Position);
                }
            }
            catch (Exception ex)
            {
                Program.Log("thickness menu: " + ex.Message);
            }
        }

        private void EnsureThicknessMenu()
        {
            if (_thicknessMenu != null && !_thicknessMenu.IsDisposed && _thicknessMenuInk == _color)
            {
                return;
            }

            DisposeThicknessMenu();
            int[] widths = new int[] { 1, 2, 3, 5, 8 };
            ContextMenuStrip menu = new ContextMenuStrip();
            UiTheme.ApplyContextMenu(menu);
            menu.ImageScalingSize = new Size(UiTheme.ScalePx(48), UiTheme.ScalePx(16));
            for (int i = 0; i < widths.Length; i++)
            {
                int width = widths[i];
                Bitmap img = new Bitmap(48, 16);
                using (Graphics g = Graphics.FromImage(img))
                {
                    g.Clear(Color.FromArgb(250, 250, 250));
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (Pen p = new Pen(_color, width))
                    {
                        p.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                        p.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                        g.DrawLine(p, 4, 8, 44, 8);
                    }
                }
                _icons.Add(img);
                ToolStripMenuItem item = new ToolStripMenuItem(width + "px", img);
                item.Tag = width;
                item.Checked = width == _thickness;
                item.Click += delegate
                {
                    _thickness = width;
                    Program.Log("Thickness " + width);
                };
                menu.Items.Add(item);
            }
            _thicknessMenu = menu;
            _thicknessMenuInk = _color;
        }

        private void DisposeThicknessMenu()
        {
            try
            {
                if (_thicknessMenu != null && !_thicknessMenu.IsDisposed)
                {
                    foreach (ToolStripItem item in _thicknessMenu.Items)
                    {
                        try { item.Image = null; } catch { }
                    }
                    _thicknessMenu.Dispose();
                }
            }
            catch
            {
            }
            _thicknessMenu = null;
            _thicknessMenuInk = Color.Empty;
        }

        private void ResetMarkup()
        {
            if (_original == null || _canvas == null)
            {
                return;
            }
            try
            {
                PushUndo();
                if (_canvas != null) { try { _canvas.Dispose(); } catch { } }
                _canvas = (Bitmap)_original.Clone();
                _canvasDirty = false;
                _canvasSourceRect = _selection;
                _selectionFrozen = true;
                ClearProductBase();
                _productLevel = 0;
                _number = 1;
                Invalidate(SelectionVisualBounds(_selection));
            }
            catch (Exception ex)
            {
                Program.Log("ResetMarkup: " + ex.Message);
            }
        }

        private void ClearProductBase()
        {
            if (_productBase != null)
            {
                try { _productBase.Dispose(); } catch { }
                _productBase = null;
            }
        }

        private void CycleProductClarity()
        {
            if (!FreezeSelection() || _canvas == null) return;
            Cursor prev = Cursor;
            try
            {
                Cursor = Cursors.WaitCursor;
                if (_productBase == null || _productSeq != _editSeq)
                {
                    ClearProductBase();
                    _productBase = (Bitmap)_canvas.Clone();
                    _productLevel = 0;
                }

                int next = _productLevel >= 3 ? 0 : _productLevel + 1;
                PushUndo();
                if (_canvas != null) { try { _canvas.Dispose(); } catch { } }
                _canvas = (Bitmap)_productBase.Clone();
                if (next >= 1)
                {
                    if (!ImageProductEnhanceService.ApplyProductClarityInPlace(_canvas, next))
                    {
                        Undo();
                        return;
                    }
                }
                else
                {
                    ClearProductBase();
                }

                _productLevel = next;
                _productSeq = _editSeq;
                _canvasDirty = true;
                try
                {
                    if (_tips != null && _toolRail != null)
                    {
                        _tips.SetToolTip(_toolRail, next == 0 ? I18n.T("tip_product_clarity") : I18n.T("tip_product_clarity") + " (" + next + "/3)");
                    }
                }
                catch
                {
                }
                Invalidate(SelectionVisualBounds(_selection));
            }
            catch (Exception ex)
            {
                Program.Log("CycleProductClarity: " + ex.Message);
            }
            finally
            {
                Cursor = prev;
            }
        }

        private void ToggleSharePanel()
        {
            EnsureMenus();
            if (_sharePanel == null)
            {
                _sharePanel = BuildSharePanel();
                Controls.Add(_sharePanel);
            }
            else if (!_sharePanel.Visible)
            {
                // Rebuild in case settings changed since last open.
                Controls.Remove(_sharePanel);
                _sharePanel.Dispose();
                _sharePanel = BuildSharePanel();
                Controls.Add(_sharePanel);
            }
            _sharePanel.Visible = !_sharePanel.Visible;
            if (_sharePanel.Visible) PositionSharePanel();
        }
    }
}
