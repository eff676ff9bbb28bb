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
                    Action reopen = delegate
                    {
                        try { EnsureMenus(); } catch { }
                    };

                    BeginInvoke(reopen);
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

        /// <summary>A panel in ChromeBack with rounded corners.</summary>
        private Panel CreateRoundedChrome(int width, int height, int radius)
        {
            Panel p = new Panel
            {
                Size = new Size(width, height),
                BackColor = ChromeBack,
                Cursor = Cursors.Default,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            EventHandler round = delegate
            {
                try
                {
                    int d = Math.Max(2, Math.Min(radius * 2, Math.Min(p.Width, p.Height)));
                    using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        path.AddArc(0, 0, d, d, 180, 90);
                        path.AddArc(p.Width - d, 0, d, d, 270, 90);
                        path.AddArc(p.Width - d, p.Height - d, d, d, 0, 90);
                        path.AddArc(0, p.Height - d, d, d, 90, 90);
                        path.CloseFigure();
                        Region old = p.Region;
                        p.Region = new Region(path);
                        if (old != null) old.Dispose();
                    }
                }
                catch
                {
                }
            };
            p.SizeChanged += round;
            round(p, EventArgs.Empty);
            return p;
        }

        /// <summary>A flat icon button; Tag = name, AccessibleName = tooltip.</summary>
        private Button IconButton(string name, string tooltip, Action click, int width, int height)
        {
            int iconPx = _iconPx > 0 ? _iconPx : UiTheme.IconPx;
            Bitmap icon = DrawIcon(name, Math.Min(iconPx, Math.Max(12, Math.Min(width, height) - 6)));
            _icons.Add(icon);
            Button b = new Button
            {
                Size = new Size(width, height),
                Margin = new Padding(1),
                Padding = Padding.Empty,
                FlatStyle = FlatStyle.Flat,
                BackColor = ChromeBack,
                Image = icon,
                ImageAlign = ContentAlignment.MiddleCenter,
                Text = "",
                Tag = name,
                AccessibleName = tooltip,
                Cursor = Cursors.Default,
                TabStop = false,
                UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = ChromeActive;
            try
            {
                if (_tips != null) _tips.SetToolTip(b, tooltip);
            }
            catch
            {
            }

            if (click != null)
                b.Click += delegate { click(); };
            return b;
        }

        private Button ToolButton(string name, string tooltip, DrawTool tool)
        {
            int size = _railBtnSize > 0 ? _railBtnSize : UiTheme.ToolBtn;
            Button b = IconButton(name, tooltip, delegate { SelectTool(tool); }, size, size);
            _toolButtons[tool] = b;
            return b;
        }

        /// <summary>A plain drawn glyph for each rail, action bar and share panel name.</summary>
        private Bitmap DrawIcon(string name, int px)
        {
            Bitmap bmp = new Bitmap(px, px);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Pen pen = new Pen(ChromeInk, Math.Max(1.5f, px / 14f)))
            using (SolidBrush ink = new SolidBrush(ChromeInk))
            using (Font font = new Font(FontFamily.GenericSansSerif, Math.Max(6f, px * 0.42f), FontStyle.Bold, GraphicsUnit.Pixel))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                int m = px / 5, e = px - m, c = px / 2;
                Rectangle box = new Rectangle(m, m, e - m, e - m);
                Action<string> letters = delegate(string text)
                {
                    using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString(text, font, ink, new RectangleF(0, 0, px, px), sf);
                };
                switch (name)
                {
                    case "pen": g.DrawBezier(pen, m, e, c - m, m, c + m, e, e, m); break;
                    case "line": g.DrawLine(pen, m, e, e, m); break;
                    case "arrow": DrawArrow(g, pen, new Point(m, e), new Point(e, m)); break;
                    case "rect": g.DrawRectangle(pen, box); break;
                    case "oval": g.DrawEllipse(pen, box); break;
                    case "marker":
                        using (Pen wide = new Pen(Color.FromArgb(150, 255, 200, 0), px / 4f))
                            g.DrawLine(wide, m, c, e, c);
                        break;
                    case "text": letters("T"); break;
                    case "number": g.DrawEllipse(pen, box); letters("1"); break;
                    case "blur":
                        for (int y = m; y < e; y += Math.Max(2, (e - m) / 3))
                            for (int x = m + ((y / Math.Max(2, (e - m) / 3)) % 2) * Math.Max(2, (e - m) / 3); x < e; x += 2 * Math.Max(2, (e - m) / 3))
                                g.FillRectangle(ink, x, y, Math.Max(2, (e - m) / 3), Math.Max(2, (e - m) / 3));
                        break;
                    case "color": g.DrawRectangle(pen, box); break;
                    case "thickness":
                        for (int i = 0; i < 3; i++)
                            using (Pen t = new Pen(ChromeInk, 1 + i * px / 12f))
                                g.DrawLine(t, m, m + i * (e - m) / 2, e, m + i * (e - m) / 2);
                        break;
                    case "undo": g.DrawArc(pen, box, 200, 250); DrawArrow(g, pen, new Point(m + 1, c + 1), new Point(m, c - 2)); break;
                    case "reset": g.DrawLine(pen, m, m, e, e); g.DrawLine(pen, e, m, m, e); break;
                    case "light":
                        g.DrawEllipse(pen, c - px / 6, c - px / 6, px / 3, px / 3);
                        for (int i = 0; i < 8; i++)
                        {
                            double a = i * Math.PI / 4;
                            g.DrawLine(pen, (float)(c + px / 4.0 * Math.Cos(a)), (float)(c + px / 4.0 * Math.Sin(a)), (float)(c + (c - 2) * Math.Cos(a)), (float)(c + (c - 2) * Math.Sin(a)));
                        }
                        break;
                    case "editor": g.DrawRectangle(pen, box); g.DrawLine(pen, c, e - 2, e - 2, c); break;
                    case "save": g.DrawRectangle(pen, box); g.FillRectangle(ink, c - m / 2, m, m, c - m); break;
                    case "copy": g.DrawRectangle(pen, m, m, c, c); g.DrawRectangle(pen, c - m / 2, c - m / 2, c, c); break;
                    case "gif": letters("GIF"); break;
                    case "record": g.DrawEllipse(pen, box); g.FillEllipse(Brushes.Red, c - px / 6, c - px / 6, px / 3, px / 3); break;
                    case "print": g.DrawRectangle(pen, m, c - m, e - m, c - m); g.DrawRectangle(pen, c - m, m, 2 * m, c - 2 * m + 1); break;
                    case "share": g.DrawLine(pen, m, c, e, m); g.DrawLine(pen, m, c, e, e); g.FillEllipse(ink, m - 2, c - 2, 5, 5); break;
                    case "more": for (int i = -1; i <= 1; i++) g.FillEllipse(ink, c + i * px / 4 - 2, c - 2, 4, 4); break;
                    case "close": g.DrawLine(pen, m, m, e, e); g.DrawLine(pen, e, m, m, e); break;
                    case "kakao": letters("K"); break;
                    case "twitter": letters("X"); break;
                    case "facebook": letters("f"); break;
                    case "telegram": DrawArrow(g, pen, new Point(m, e), new Point(e, m)); break;
                    case "band": letters("b"); break;
                    default: letters((name ?? "?").Substring(0, 1).ToUpperInvariant()); break;
                }
            }
            return bmp;
        }

        /// <summary>Builds the tool rail and the action bar once, each hosted in an OverlayChromeForm.</summary>
        private void EnsureMarkupChrome()
        {
            if (_markupChromeBuilt)
                return;
            ApplyAdaptiveChromeDensity();
            _toolRail = BuildToolRail();
            _actionBar = BuildActionBar();
            _toolRail.Visible = false;
            _actionBar.Visible = false;
            _toolChrome = new OverlayChromeForm(this, _toolRail);
            _actionChrome = new OverlayChromeForm(this, _actionBar);
            _markupChromeBuilt = true;
        }

        /// <summary>Builds the text-extract bar (status and buttons) once, inside the overlay.</summary>
        private void EnsureExtractChrome()
        {
            if (_extractChromeBuilt)
                return;
            int h = UiTheme.BtnH;
            _extractBar = CreateRoundedChrome(300, h + 40, ChromeRadius);
            _extractBar.Visible = false;
            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                MaximumSize = new Size(UiTheme.ScalePx(760), 0),
                Padding = new Padding(6),
                BackColor = ChromeBack,
                Location = Point.Empty
            };
            _extractStatus = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(UiTheme.ScalePx(740), 0),
                Margin = new Padding(4, 4, 4, 4),
                ForeColor = ChromeInk,
                Font = UiTheme.Ui,
                Text = I18n.T("textract_working")
            };
            flow.SetFlowBreak(_extractStatus, true);
            flow.Controls.Add(_extractStatus);
            Func<string, Action, Button> add = delegate(string key, Action click)
            {
                Button b = new Button { Text = I18n.T(key), Tag = key, AccessibleName = I18n.T(key), Cursor = Cursors.Default, TabStop = false };
                UiTheme.ApplyMenuButton(b);
                b.Click += delegate { click(); };
                flow.Controls.Add(b);
                return b;
            };
            _btnCopyAll = add("textract_copy_all", CopyAllExtracted);
            _btnCopySel = add("textract_copy_selected", delegate { CopySelectionToClipboard(true); });
            _btnMaskPii = add("textract_mask", CopyMaskedPii);
            _btnExtractNotepad = add("textract_notepad", OpenExtractNotepad);
            _btnToMarkup = add("session_to_markup", delegate { SetMode(OverlayMode.Markup); });
            _btnExtractClose = add("textract_close", Cancel);
            _extractBar.Controls.Add(flow);
            Controls.Add(_extractBar);
            _extractChromeBuilt = true;
            SetExtractBarBusy(_ocrBusy, _ocr != null);
            ResizeExtractBarToContent();
        }

        /// <summary>Shows the chrome for the mode once there is a selection.</summary>
        private void EnsureMenus()
        {
            if (IsExtractMode)
                EnsureExtractChrome();
            else
                EnsureMarkupChrome();
            if (_selection.Width >= 2 && _selection.Height >= 2)
                ApplyChromeForMode();
        }

        /// <summary>Markup: rail and action bar; text extract: the extract bar.</summary>
        private void ApplyChromeForMode()
        {
            bool show = _selection.Width >= 2 && _selection.Height >= 2 && !_menusHiddenForGesture;
            if (IsExtractMode)
            {
                SetMarkupChromeHidden();
                EnsureExtractChrome();
                if (show)
                    PositionExtractBar();
                else
                    _extractBar.Visible = false;
                return;
            }

            if (_extractBar != null)
                _extractBar.Visible = false;
            SetMenusVisible(show);
        }

        private void SetMarkupChromeHidden()
        {
            if (_toolRail != null) _toolRail.Visible = false;
            if (_actionBar != null) _actionBar.Visible = false;
            if (_sharePanel != null) _sharePanel.Visible = false;
            try { if (_toolChrome != null) _toolChrome.HideChrome(); } catch { }
            try { if (_actionChrome != null) _actionChrome.HideChrome(); } catch { }
        }

        private void SetExtractBarBusy(bool busy, bool hasResult)
        {
            bool ready = !busy && hasResult;
            foreach (Button b in new[] { _btnCopyAll, _btnCopySel, _btnMaskPii, _btnExtractNotepad })
                if (b != null) b.Enabled = ready;
            if (_btnToMarkup != null) _btnToMarkup.Enabled = true;
            if (_btnExtractClose != null) _btnExtractClose.Enabled = true;
        }

        private void ResizeExtractBarToContent()
        {
            if (_extractBar == null || _extractBar.Controls.Count == 0)
                return;
            Control flow = _extractBar.Controls[0];
            flow.PerformLayout();
            Size pref = flow.PreferredSize;
            _extractBar.Size = new Size(pref.Width + 4, pref.Height + 4);
        }

        /// <summary>Picks the chrome button and icon sizes from the selection's monitor, once.</summary>
        private void ApplyAdaptiveChromeDensity()
        {
            if (_chromeDensityLocked)
                return;
            Rectangle monitor = MonitorClientForSelection();
            float k = monitor.Height >= 2000 ? 1.25f : monitor.Height < 800 ? 0.85f : 1f;
            _railBtnSize = (int)(UiTheme.ToolBtn * k);
            _actionBtnW = (int)(UiTheme.ActionBtnW * k);
            _actionBtnH = (int)(UiTheme.ActionBtnH * k);
            _iconPx = (int)(UiTheme.IconPx * k);
            _chromeDensityLocked = true;
        }

        /// <summary>Places the host windows at the client rectangles (screen coordinates) and shows or hides them.</summary>
        private void PlaceChromeHosts(Rectangle toolRect, Rectangle actionRect, bool show)
        {
            Rectangle toolScreen = RectangleToScreen(toolRect);
            Rectangle actionScreen = RectangleToScreen(actionRect);
            if (!show)
            {
                if (_toolChrome != null) _toolChrome.HideChrome();
                if (_actionChrome != null) _actionChrome.HideChrome();
                return;
            }

            if (_toolRail != null) _toolRail.Visible = true;
            if (_actionBar != null) _actionBar.Visible = true;
            if (_toolChrome != null)
            {
                _toolChrome.Bounds = toolScreen;
                _toolChrome.EnsureSolidVisible(false);
            }

            if (_actionChrome != null)
            {
                _actionChrome.Bounds = actionScreen;
                _actionChrome.EnsureSolidVisible(false);
            }

            _lastToolScreen = toolScreen;
            _lastActionScreen = actionScreen;
        }

        /// <summary>Places a chrome panel inside the overlay (the path without host windows).</summary>
        private void PlaceInFormChromeFast(Panel panel, Rectangle rect, bool show)
        {
            if (panel == null)
                return;
            if (panel.Parent != this)
                Controls.Add(panel);
            panel.Bounds = rect;
            panel.Visible = show;
            if (show)
                panel.BringToFront();
        }

        /// <summary>Keeps visible host windows above the overlay.</summary>
        private void ReassertChromeHosts()
        {
            if (_menusHiddenForGesture)
                return;
            try
            {
                if (_toolChrome != null && _toolChrome.Visible) _toolChrome.EnsureSolidVisible(false);
                if (_actionChrome != null && _actionChrome.Visible) _actionChrome.EnsureSolidVisible(false);
            }
            catch
            {
            }
        }

        /// <summary>Places the share panel under the action bar (above it when there is no room).</summary>
        private void PositionSharePanel()
        {
            if (_sharePanel == null)
                return;
            Rectangle anchor = _actionChrome != null && _actionChrome.Visible
                ? RectangleToClient(_actionChrome.Bounds)
                : (_actionBar != null ? _actionBar.Bounds : _selection);
            int x = Clamp(anchor.Right - _sharePanel.Width, 0, Math.Max(0, ClientSize.Width - _sharePanel.Width));
            int y = anchor.Bottom + MenuGap;
            if (y + _sharePanel.Height > ClientSize.Height)
                y = Math.Max(0, anchor.Top - _sharePanel.Height - MenuGap);
            _sharePanel.Location = new Point(x, y);
            _sharePanel.BringToFront();
        }

        private Panel BuildToolRail()
        {
            int b = _railBtnSize > 0 ? _railBtnSize : UiTheme.ToolBtn;
            int pad = b <= 26 ? 2 : 3;
            int count = 15;
            // Portrait captures are narrow: stack icons vertically so the rail does not stick out left/right.
            bool horizontal = count > 10
                || (_selection.Height > 0 && _selection.Height < count * (b + 2));
            if (_selection.Height <= 0)
            {
                horizontal = count > 12;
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
                    menu.Items.Add(I18n.T("tray_f6_share_916"), null, delegate { ActionShare916(); });
                    menu.Items.Add(I18n.T("tray_f6_share_11"), null, delegate { ActionShare11(); });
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
                            Action cleanup = delegate
                            {
                                try
                                {
                                    if (captured != null && !captured.IsDisposed) captured.Dispose();
                                }
                                catch
                                {
                                }
                            };

                            BeginInvoke(cleanup);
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
                        foreach (Control c in _toolRail.Controls[0].Controls)
                            if ("light".Equals(c.Tag)) _tips.SetToolTip(c, next == 0 ? I18n.T("tip_product_clarity") : I18n.T("tip_product_clarity") + " (" + next + "/3)");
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
