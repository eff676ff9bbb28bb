/*
 * Adds the overlay's secondary actions, geometry helpers and painting. Most action methods either
 * freeze the current selection and pass _canvas, or a clone of it, to a share or product service,
 * or work from the last recording or a chosen file. Errors are reported in a message box or the
 * log rather than allowed to escape. PositionMenus places the tool rail and action bar around
 * _selection inside the monitor work area, either through the chrome hosts or directly inside the
 * form. OnPaint hands off to the tile painter when snapshot tiles exist, which draws dimmed
 * screens, the undimmed selection, then mode-specific overlays. HandlePoints fixes the
 * eight-handle order that HitHandle, DrawHandles and ResizeSelection all rely on.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace CaptureToText
{
    internal sealed partial class LightshotOverlayForm : Form
    {
        /// <summary>
        /// Undoes the recording look: it clears the recording flag and status so DrawSize goes back
        /// to showing dimensions, resets both selection pens to solid 1px, shows the window again,
        /// restores the menus and repaints at once. Each step has its own try block, so a failure
        /// in one step does not stop the later restores.
        /// </summary>
        private void EndGifRecordingVisual()
        {
            _gifRecording = false;
            _gifStatusText = "";
            try
            {
                _selectionPen.Color = SelPenColor;
                _selectionPen.Width = 1f;
                _selectionPen.DashStyle = DashStyle.Solid;
                _selectionOutlinePen.Color = SelOutlineColor;
                _selectionOutlinePen.Width = 1f;
                _selectionOutlinePen.DashStyle = DashStyle.Solid;
            }
            catch {}
            try
            {
                // Reading Handle before the window exists would create a handle, so the show call
                // is made only once one already exists.
                if (IsHandleCreated)
                    Native.ShowWindow(Handle, 5);
                ApplyShareXClassicDisplay();
            }
            catch {}
            try
            {
                // The gesture flag is cleared before PositionMenus runs because PositionMenus
                // reads it to decide whether the chrome is shown.
                _menusHiddenForGesture = false;
                if (_actionBar != null)
                    _actionBar.Visible = true;
                if (_toolRail != null)
                    _toolRail.Visible = true;
                PositionMenus();
            }
            catch {}
            try
            {
                Invalidate();
                // Update paints right away instead of waiting for the queued invalidation, so the
                // restored frame appears immediately.
                Update();
            }
            catch {}
            Program.Log("gif-rec end restore classic snap");
        }

        /// <summary>
        /// Uses the lossless recording as the GIF source when its file exists and falls back to the
        /// regular output; if neither file exists it does nothing. When TryFfmpegGif returns null,
        /// no GIF was produced and the source video is shared instead.
        /// </summary>
        private void ActionGifFromLast()
        {
            try
            {
                string path = ScreenRecordService.LastLosslessPath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    path = ScreenRecordService.LastOutputPath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return;
                string gif = GifExportService.TryFfmpegGif(path);
                if (gif != null)
                {
                    try { SaveToastForm.ShowGifDone(gif); } catch {}
                    return;
                }
                QuickShareService.ShareVideoOrFile(path, this);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, I18n.T("tray_gif_from_last"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shares the last recording only if its file still exists; any error goes to the log.
        /// </summary>
        private void ActionShareLastVideo()
        {
            try
            {
                string path = ScreenRecordService.LastOutputPath;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    QuickShareService.ShareVideoOrFile(path, this);
            }
            catch (Exception ex)
            {
                Program.Log("share video: " + ex.Message);
            }
        }

        /// <summary>
        /// Works only on a frozen selection that has a canvas. The canvas is cloned so the handoff
        /// service gets its own bitmap, which is disposed after the call. Opacity is set to 0
        /// before the service runs so the overlay is not visible during it, and Finish then closes
        /// the overlay with the service message as its status.
        /// </summary>
        private void ActionProductSplitSel()
        {
            if (!FreezeSelection() || _canvas == null) return;
            try
            {
                EnsureOriginalHistory();
                using (Bitmap snap = (Bitmap)_canvas.Clone())
                {
                    Opacity = 0;
                    string msg = ProductHandoffService.RunSplitHandoff(null, snap, 10);
                    Finish("Product split " + msg);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, I18n.T("tray_product_split_capture"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Lets the user pick an image file and runs the split on it without needing a selection.
        /// Cancelling the dialog returns quietly, and the service's message is shown in an
        /// information box.
        /// </summary>
        private void ActionProductSplitFile()
        {
            try
            {
                using (OpenFileDialog o = new OpenFileDialog())
                {
                    o.Title = I18n.T("tray_product_split_file");
                    o.Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All|*.*";
                    if (o.ShowDialog(this) != DialogResult.OK) return;
                    string msg = ProductHandoffService.RunSplitFromFile(null, o.FileName, 10);
                    MessageBox.Show(this, msg, I18n.T("tray_product_split_file"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, I18n.T("tray_product_split_file"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Runs the handoff with a snapshot when a selection can be frozen, and with null
        /// otherwise. Exceptions while freezing or cloning are swallowed so the handoff still runs
        /// without an image.
        /// </summary>
        private void ActionProductHandoff()
        {
            try
            {
                Bitmap snap = null;
                try
                {
                    if (FreezeSelection() && _canvas != null)
                        snap = (Bitmap)_canvas.Clone();
                }
                catch {}
                string msg;
                // A using statement on a null variable is legal in C# and skips disposal, so snap
                // may be null here.
                using (snap) msg = ProductHandoffService.RunHandoff(null, snap, null);
                MessageBox.Show(this, msg, I18n.T("tray_f7_product_page"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, I18n.T("tray_f7_product_page"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shares the frozen selection with the Story916 preset. When no selection can be frozen,
        /// the service is asked to share the latest capture with the same preset instead.
        /// </summary>
        private void ActionShare916()
        {
            try
            {
                if (FreezeSelection() && _canvas != null)
                    QuickShareService.QuickShareBitmap(_canvas, QuickShareService.AspectPreset.Story916, this);
                else
                    QuickShareService.QuickShareLatest(this, QuickShareService.AspectPreset.Story916);
            }
            catch (Exception ex)
            {
                Program.Log("share916: " + ex.Message);
            }
        }
        /// <summary>
        /// Same flow as ActionShare916, using the Square11 preset.
        /// </summary>
        private void ActionShare11()
        {
            try
            {
                if (FreezeSelection() && _canvas != null)
                    QuickShareService.QuickShareBitmap(_canvas, QuickShareService.AspectPreset.Square11, this);
                else
                    QuickShareService.QuickShareLatest(this, QuickShareService.AspectPreset.Square11);
            }
            catch (Exception ex)
            {
                Program.Log("share11: " + ex.Message);
            }
        }
        private void ActionOpenSaveFolder()
        {
            try { CaptureSaveService.OpenSaveFolder(); }
            catch (Exception ex) { Program.Log("folder: " + ex.Message); }
        }
        private void ActionChangeSaveFolder()
        {
            try { CaptureSaveService.ShowSaveFolderDialog(this); }
            catch (Exception ex) { Program.Log("folder: " + ex.Message); }
        }
        /// <summary>
        /// Creates the history folder if it does not exist so the shell has a folder to open; an
        /// empty folder setting does nothing.
        /// </summary>
        private void ActionOpenHistory()
        {
            try
            {
                string d = HistoryService.Folder;
                if (!string.IsNullOrEmpty(d))
                {
                    Directory.CreateDirectory(d);
                    ShareService.OpenShell(d);
                }
            }
            catch (Exception ex) { Program.Log("history: " + ex.Message); }
        }
        /// <summary>
        /// Opens the options dialog on the first live MainForm through BeginInvoke, so this
        /// overlay's handler returns before the modal dialog starts. The main form is the owner
        /// only while it is visible; otherwise the dialog has no owner. With no MainForm open, the
        /// dialog is shown modally here, centred on screen.
        /// </summary>
        private void ActionOpenOptions()
        {
            try
            {
                try { UiTheme.EnsureUsableFonts(); } catch {}
                foreach (Form f in Application.OpenForms)
                {
                    MainForm main = f as MainForm;
                    if (main == null || main.IsDisposed) continue;
                    main.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Fonts are checked again inside the queued call because it runs
                            // later, on the main form's message loop.
                            try { UiTheme.EnsureUsableFonts(); } catch {}
                            using (OptionsForm dlg = new OptionsForm())
                                dlg.ShowDialog(main.Visible && !main.IsDisposed ? (IWin32Window)main : null);
                        }
                        catch (Exception ex) { Program.Log("options invoke: " + ex.Message); }
                    }));
                    // Only the first live MainForm found is used.
                    return;
                }
                using (OptionsForm dlg = new OptionsForm())
                {
                    dlg.StartPosition = FormStartPosition.CenterScreen;
                    dlg.ShowDialog(null);
                }
            }
            catch (Exception ex) { Program.Log("options: " + ex.ToString()); }
        }
        /// <summary>
        /// If string.Format rejects the localized text, the catch shows a fixed fallback text
        /// instead.
        /// </summary>
        private void ActionAbout()
        {
            try
            {
                MessageBox.Show(this,
                    string.Format(I18n.T("about_text"), "1.20.32"),
                    I18n.T("tray_about"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch
            {
                MessageBox.Show(this, "CaptureToText  v1.20.32",
                    I18n.T("tray_about"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Marks the overlay as completed, stores a status for the caller to read and closes it
        /// with OK.
        /// </summary>
        private void Finish(string status)
        {
            Completed = true;
            LastStatus = status;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Cancels any running OCR through its token source, then clears the OCR state and closes
        /// with Cancel; Completed is left unchanged.
        /// </summary>
        private void Cancel()
        {
            try
            {
                if (_ocrCts != null) _ocrCts.Cancel();
            }
            catch {}
            ClearOcrState();
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// In extract mode only the extract bar is affected: showing builds the extract chrome, and
        /// hiding just hides the bar. In markup mode, showing builds the markup chrome before the
        /// rail and action bar become visible, then positions them and reasserts the hosts; hiding
        /// also hides both chrome hosts.
        /// </summary>
        private void SetMenusVisible(bool visible)
        {
            if (IsExtractMode)
            {
                if (visible)
                {
                    EnsureExtractChrome();
                    EnsureOpaqueChromeForMenus();
                }
                if (!visible && _extractBar != null) _extractBar.Visible = false;
                return;
            }
            if (visible)
            {
                EnsureMarkupChrome();
                EnsureOpaqueChromeForMenus();
            }
            if (_toolRail != null) _toolRail.Visible = visible;
            if (_actionBar != null) _actionBar.Visible = visible;
            if (visible)
            {
                try { PositionMenus(); } catch {}
                ReassertChromeHosts();
            }
            else
            {
                try { if (_toolChrome != null) _toolChrome.HideChrome(); } catch {}
                try { if (_actionChrome != null) _actionChrome.HideChrome(); } catch {}
            }
        }

        /// <summary>
        /// Caches the action bar size in _cachedActionPrefer after the first measurement, so
        /// clearing that field is the only way to measure again. From the flow panel it adds 8px
        /// and enforces a 200x40 minimum: a preferred 150x30 gives 200x40, and 300x36 gives 308x44.
        /// Without a flow panel the bar's current size is used with the same minimum. With neither,
        /// 260x44 is returned and not cached.
        /// </summary>
        private Size MeasureActionSize()
        {
            if (!_cachedActionPrefer.IsEmpty)
                return _cachedActionPrefer;
            if (_actionFlow != null)
            {
                _actionFlow.PerformLayout();
                Size pref = _actionFlow.PreferredSize;
                int w = Math.Max(200, pref.Width + 8);
                int h = Math.Max(40, pref.Height + 8);
                _cachedActionPrefer = new Size(w, h);
                return _cachedActionPrefer;
            }
            if (_actionBar != null)
            {
                _actionBar.PerformLayout();
                _cachedActionPrefer = new Size(
                    Math.Max(200, _actionBar.Width),
                    Math.Max(40, _actionBar.Height));
                return _cachedActionPrefer;
            }
            return new Size(260, 44);
        }

        /// <summary>
        /// Computes rectangles for the tool rail and action bar from the selection and the monitor
        /// work area in client coordinates, then applies them. Returns early before the markup
        /// chrome is built, for a selection under 2px wide, in extract mode, when either control is
        /// missing, or when the monitor area is under 8px.
        /// </summary>
        private void PositionMenus()
        {
            if (!_markupChromeBuilt || _selection.Width < 2) return;
            if (IsExtractMode) return;
            ApplyAdaptiveChromeDensity();
            if (_toolRail == null || _actionBar == null) return;
            Size action = MeasureActionSize();
            _actionPreferred = action;
            // The rail button size falls back to the theme size when no adaptive size is set;
            // buttons of 26px or less get 2px padding, larger ones 3px.
            int btnF = _railBtnSize > 0 ? _railBtnSize : UiTheme.ToolBtn;
            int pad = btnF <= 26 ? 2 : 3;
            int shapesCount = 14;
            try
            {
                // The rail's Tag may hold the button count; otherwise 14 is assumed, and the count
                // is never below 1.
                if (_toolRail.Tag is int) shapesCount = Math.Max(1, (int)_toolRail.Tag);
            }
            catch {}
            bool topRail = _toolRail.Name == "rail2";
            int cols = topRail ? 2 : 1;
            // A rail named rail2 gets two columns, and rows is a ceiling division: 13 shapes in
            // two columns give 7 rows.
            int rows = (shapesCount + cols - 1) / cols;
            // tool is the rail width and toolCol its height. For example, one column, 14 shapes,
            // 28px buttons and pad 3 give a width of 30+6+4=40 and a height of 14*30+6+4=430.
            int tool = cols * (btnF + 2) + pad * 2 + 4;
            int toolCol = rows * (btnF + 2) + pad * 2 + 4;

            Size bounds = ClientSize;
            // Caps the rail height at the larger of 70% of the client height and the selection
            // height plus 40, and never above the client height minus 8. If that cap is below 120,
            // it is raised to 120 as far as the client allows.
            int maxTool = Math.Min(bounds.Height - 8, Math.Max(_selection.Height + 40, ClientSize.Height * 70 / 100));
            if (maxTool < 120) maxTool = Math.Min(ClientSize.Height - 8, 120);
            int maxToolColEff = Math.Min(toolCol, maxTool);
            Rectangle monitor = MonitorClientForSelection();
            if (monitor.Width < 8 || monitor.Height < 8) return;
            // Each menu is shrunk to fit the monitor with a 4px margin. The max values are the
            // furthest top-left positions that keep a menu inside the monitor, and never lie left
            // of or above its origin.
            int outW = Math.Min(tool, monitor.Width - 4);
            int outH = Math.Min(maxToolColEff, monitor.Height - 4);
            int actionW = Math.Min(action.Width, monitor.Width - 4);
            int actionH = Math.Min(action.Height, monitor.Height - 4);
            int mLeft = monitor.Left;
            int mTop = monitor.Top;
            int maxOutX = Math.Max(mLeft, monitor.Right - outW);
            int maxOutY = Math.Max(mTop, monitor.Bottom - outH);
            int actionX = Math.Max(mLeft, monitor.Right - actionW);
            int actionY = Math.Max(mTop, monitor.Bottom - actionH);
            Rectangle sel = _selection;
            // Each fit test keeps a 6px gap from the selection and a 2px margin from the monitor
            // edge.
            bool fitsRight = sel.Right + 6 + outW <= monitor.Right - 2;
            bool fitsLeft = sel.Left - 6 - outW >= monitor.Left + 2;
            bool fitsBelow = sel.Bottom + 6 + actionH <= monitor.Bottom - 2;
            bool fitsAbove = sel.Top - 6 - actionH >= monitor.Top + 2;
            bool smallSel = sel.Width < 80 || sel.Height < 80;
            // largeSel means the selection covers more than 85% of the monitor in either
            // dimension.
            bool largeSel = sel.Width > monitor.Width * 0.85 || sel.Height > monitor.Height * 0.85;
            int outX;
            int outY;
            // The rail goes right of the selection, else left of it, else inside its top-right
            // corner inset by MenuInsetInside; a small selection in that last case puts it at the
            // right edge instead. Vertically it is centred when the selection is taller than the
            // rail, otherwise aligned to the selection top.
            if (fitsRight)
            {
                outX = sel.Right + 6;
                outY = Clamp(sel.Top + Math.Max(0, (sel.Height - outH) / 2), mTop, maxOutY);
            }
            else if (fitsLeft)
            {
                outX = sel.Left - outW - 6;
                outY = Clamp(sel.Top + Math.Max(0, (sel.Height - outH) / 2), mTop, maxOutY);
            }
            else
            {
                outX = Clamp(sel.Right - outW - MenuInsetInside, sel.Left + MenuInsetInside, maxOutX);
                outY = Clamp(sel.Top + MenuInsetInside, mTop, maxOutY);
                if (smallSel)
                {
                    outX = Clamp(sel.Right + 6, mLeft, maxOutX);
                    outY = Clamp(sel.Top, mTop, maxOutY);
                }
            }
            outX = Clamp(outX, mLeft, maxOutX);
            outY = Clamp(outY, mTop, maxOutY);
            int actionXFinal;
            int actionYFinal;
            // The action bar goes centred below the selection, else centred above it; a large
            // selection wider than the bar plus 40 gets the bar right-aligned inside its edge
            // instead. If neither fits, the bar sits inside the bottom of the selection, inset by
            // MenuInsetInside.
            if (fitsBelow)
            {
                actionXFinal = Clamp(sel.Left + (sel.Width - actionW) / 2, mLeft, actionX);
                if (largeSel && sel.Width > actionW + 40)
                    actionXFinal = Clamp(sel.Right - actionW - MenuInsetInside, sel.Left + MenuInsetInside, actionX);
                actionYFinal = sel.Bottom + 6;
            }
            else if (fitsAbove)
            {
                actionXFinal = Clamp(sel.Left + (sel.Width - actionW) / 2, mLeft, actionX);
                if (largeSel && sel.Width > actionW + 40)
                    actionXFinal = Clamp(sel.Right - actionW - MenuInsetInside, sel.Left + MenuInsetInside, actionX);
                actionYFinal = sel.Top - actionH - 6;
            }
            else
            {
                actionXFinal = Clamp(sel.Left + Math.Max(MenuInsetInside, (sel.Width - actionW) / 2), mLeft, actionX);
                if (largeSel)
                    actionXFinal = Clamp(sel.Right - actionW - MenuInsetInside, mLeft, actionX);
                actionYFinal = Clamp(sel.Bottom - actionH - MenuInsetInside,
                    Math.Max(mTop, sel.Top + MenuInsetInside), actionY);
            }
            actionXFinal = Clamp(actionXFinal, mLeft, actionX);
            actionYFinal = Clamp(actionYFinal, mTop, actionY);

            Rectangle toolRectCand = new Rectangle(outX, outY, outW, outH);
            Rectangle actionRectCand = new Rectangle(actionXFinal, actionYFinal, actionW, actionH);
            // If the two menus overlap, the bar moves below the rail, else above it, else to the
            // rail's left, and is then clamped to the monitor again.
            if (toolRectCand.IntersectsWith(actionRectCand))
            {
                int belowAction = toolRectCand.Bottom + 6;
                int aboveAction = toolRectCand.Top - actionH - 6;
                if (belowAction + actionH <= monitor.Bottom - 2)
                    actionYFinal = belowAction;
                else if (aboveAction >= monitor.Top + 2)
                    actionYFinal = aboveAction;
                else
                    actionXFinal = Clamp(toolRectCand.Left - actionW - 6, mLeft, actionX);
                actionXFinal = Clamp(actionXFinal, mLeft, actionX);
                actionYFinal = Clamp(actionYFinal, mTop, actionY);
                toolRectCand = new Rectangle(outX, outY, outW, outH);
                actionRectCand = new Rectangle(actionXFinal, actionYFinal, actionW, actionH);
            }
            // For small selections, a menu that still crosses the monitor's right or bottom edge
            // moves 2px in from the top-left corner (rail) or from the bottom-left corner (bar).
            if (smallSel)
            {
                if (toolRectCand.Right > monitor.Right - 1 || toolRectCand.Bottom > monitor.Bottom - 1)
                    toolRectCand = new Rectangle(Clamp(mLeft + 2, mLeft, maxOutX), Clamp(mTop + 2, mTop, maxOutY), outW, outH);
                if (actionRectCand.Right > monitor.Right - 1 || actionRectCand.Bottom > monitor.Bottom - 1)
                    actionRectCand = new Rectangle(Clamp(mLeft + 2, mLeft, actionX),
                        Clamp(monitor.Bottom - actionH - 2, mTop, actionY), actionW, actionH);
            }

            bool showChrome = !_menusHiddenForGesture;
            // When chrome host windows exist, the controls only take the new size and the hosts
            // are positioned; otherwise the controls are moved inside the form.
            if (_toolChrome != null || _actionChrome != null)
            {
                if (_toolRail != null)
                    _toolRail.Size = toolRectCand.Size;
                if (_actionBar != null)
                    _actionBar.Size = actionRectCand.Size;
                PlaceChromeHosts(toolRectCand, actionRectCand, showChrome);
            }
            else
            {
            int ct0 = Environment.TickCount;
            // Skips re-placing the in-form controls when both rectangles match the last shown
            // placement and both controls are visible. Hiding clears the cached rectangles, so the
            // next show always places them.
            bool sameInFormPos = toolRectCand == _lastInFormTool
                && actionRectCand == _lastInFormAction
                && showChrome != false
                && _toolRail != null && _toolRail.Visible
                && _actionBar != null && _actionBar.Visible;
            if (!sameInFormPos)
            {
                PlaceInFormChromeFast(_toolRail, toolRectCand, showChrome);
                PlaceInFormChromeFast(_actionBar, actionRectCand, showChrome);
                if (showChrome)
                {
                    _lastInFormTool = toolRectCand;
                    _lastInFormAction = actionRectCand;
                    _chromeZOrderPrimed = true;
                }
                else
                {
                    _lastInFormTool = Rectangle.Empty;
                    _lastInFormAction = Rectangle.Empty;
                }
            }
            int ct = Environment.TickCount - ct0;
            // Placements that take at least 16ms while the chrome is shown are logged.
            if (showChrome && ct >= 16)
                Program.Log("PositionMenus in-form ms=" + ct + " tool=" + toolRectCand
                    + " act=" + actionRectCand + " skip=" + (sameInFormPos ? 1 : 0) + " paint=solid");
            }
            // An open share panel is repositioned along with the menus.
            if (_sharePanel != null && _sharePanel.Visible)
                PositionSharePanel();
        }

        /// <summary>
        /// Tests min before max, so an inverted range gives mixed results: with min 10 and max 5,
        /// v=3 returns 10 and v=12 returns 5.
        /// </summary>
        private static int Clamp(int v, int min, int max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        /// <summary>
        /// Keeps a point inside the client area; an empty client size pins it to 0,0.
        /// </summary>
        private Point Clamp(Point p)
        {
            return new Point(Clamp(p.X, 0, Math.Max(0, ClientSize.Width - 1)), Clamp(p.Y, 0, Math.Max(0, ClientSize.Height - 1)));
        }

        /// <summary>
        /// Builds a rectangle from two corners given in any order; (50,40) and (10,20) give X=10,
        /// Y=20, 40x20.
        /// </summary>
        private static Rectangle Normalize(Point a, Point b)
        {
            return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }

        /// <summary>Overlay client point → canvas (selection-relative) point.</summary>
        private Point ToCanvas(Point client)
        {
            return new Point(client.X - _selection.X, client.Y - _selection.Y);
        }

        /// <summary>Moves the edges that handle (0–7, as HandlePoints orders them) holds, from _startSelection.</summary>
        private void ResizeSelection(int handle, Point p)
        {
            // Starts from the rectangle at the start of the drag, so changes do not accumulate.
            // Corner handles 0, 2, 4 and 6 move two edges, and edge handles 1, 3, 5 and 7 move
            // one.
            int l = _startSelection.Left, t = _startSelection.Top, r = _startSelection.Right, b = _startSelection.Bottom;
            if (handle == 0 || handle == 6 || handle == 7) l = p.X;
            if (handle == 2 || handle == 3 || handle == 4) r = p.X;
            if (handle == 0 || handle == 1 || handle == 2) t = p.Y;
            if (handle == 4 || handle == 5 || handle == 6) b = p.Y;
            // Edges are re-sorted, so dragging past the opposite edge flips the selection, and
            // each side stays at least 1px: l=100 and r=100 give a right edge of 101.
            _selection = Rectangle.FromLTRB(Math.Min(l, r), Math.Min(t, b), Math.Max(Math.Max(l, r), Math.Min(l, r) + 1), Math.Max(Math.Max(t, b), Math.Min(t, b) + 1));
        }

        /// <summary>
        /// Draws the shaft, then a filled triangle at the end point whose wings lie 0.45 rad on
        /// either side of the reversed direction. Wing length is four times the pen width but at
        /// least 10px, so a 3px pen gives 12px.
        /// </summary>
        private static void DrawArrow(Graphics g, Pen pen, Point from, Point to)
        {
            g.DrawLine(pen, from, to);
            double angle = Math.Atan2(to.Y - from.Y, to.X - from.X);
            double head = Math.Max(10, pen.Width * 4);
            PointF[] tip =
            {
                to,
                new PointF((float)(to.X - head * Math.Cos(angle - 0.45)), (float)(to.Y - head * Math.Sin(angle - 0.45))),
                new PointF((float)(to.X - head * Math.Cos(angle + 0.45)), (float)(to.Y - head * Math.Sin(angle + 0.45)))
            };
            using (SolidBrush fill = new SolidBrush(pen.Color))
                g.FillPolygon(fill, tip);
        }

        /// <summary>
        /// Takes the screen under the selection's centre and returns its working area converted to
        /// client coordinates and clipped to the client. Falls back to the whole client area for a
        /// selection under 2px wide, on any exception, or when the clipped area is under 64px in
        /// either direction.
        /// </summary>
        private Rectangle MonitorClientForSelection()
        {
            Rectangle client = ClientRectangle;
            if (_selection.Width < 2) return client;
            try
            {
                Point selScreenMid = new Point(
                    _selection.Left + _selection.Width / 2,
                    _selection.Top + _selection.Height / 2);
                Point midScreen = PointToScreen(selScreenMid);
                Screen screen = Screen.FromPoint(midScreen);
                if (screen == null) return client;
                Rectangle work = RectangleToClient(screen.WorkingArea);
                work.Intersect(client);
                if (work.Width >= 64 && work.Height >= 64)
                    return work;
            }
            catch {}
            return client;
        }

        /// <summary>
        /// Uses long so large overlaps do not overflow int; returns 0 when the rectangles do not
        /// overlap.
        /// </summary>
        private static long IntersectionArea(Rectangle a, Rectangle b)
        {
            Rectangle inter = Rectangle.Intersect(a, b);
            return inter.IsEmpty ? 0L : (long)inter.Width * inter.Height;
        }

        /// <summary>
        /// Grows the selection 14px on the left and right and 32px on the top and bottom, then
        /// clips it to the client: a 100x50 selection at (200,200) becomes 128x114 at (186,168).
        /// </summary>
        private Rectangle SelectionVisualBounds(Rectangle selection)
        {
            if (selection.IsEmpty) return Rectangle.Empty;
            Rectangle vis = Rectangle.Inflate(selection, 14, 32);
            vis.Intersect(ClientRectangle);
            return vis;
        }

        /// <summary>
        /// With snapshot tiles, painting is left to the tile painter; otherwise it fills a dark
        /// background and draws only the selection border and size label.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            if (HasSnapTiles)
            {
                PaintShareXClassic(g);
                return;
            }
            g.Clear(Color.FromArgb(255, 30, 32, 38));
            if (_selection.Width > 1)
            {
                DrawSelectionBorder(g);
                try { DrawSize(g); } catch { }
            }
        }

        /// <summary>
        /// Paints every tile dimmed, redraws the selection undimmed on top, then adds the mode
        /// overlays. The settings favour speed and exact pixels: nearest-neighbour sampling and no
        /// antialiasing.
        /// </summary>
        private void PaintShareXClassic(Graphics g)
        {
            g.CompositingMode = CompositingMode.SourceOver;
            g.CompositingQuality = CompositingQuality.HighSpeed;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.SmoothingMode = SmoothingMode.None;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.Clear(Color.FromArgb(255, 24, 26, 32));
            if (_tiles != null)
            {
                foreach (SnapTile tile in _tiles)
                {
                    if (tile == null || tile.Screen == null) continue;
                    try
                    {
                        // Each tile is drawn unscaled at its origin, then covered by the dim brush
                        // over its client bounds; a tile that throws is skipped.
                        g.DrawImageUnscaled(tile.Screen, tile.Origin);
                        g.CompositingMode = CompositingMode.SourceOver;
                        g.FillRectangle(TileDimBrush, tile.ClientBounds);
                        g.CompositingMode = CompositingMode.SourceOver;
                    }
                    catch { }
                }
            }
            // Without a selection at least 2px each way, only the capture hint is drawn.
            if (_selection.Width < 2 || _selection.Height < 2)
            {
                try { DrawCaptureHint(g); } catch { }
                return;
            }
            g.CompositingMode = CompositingMode.SourceOver;
            try
            {
                // The frozen canvas is used only while its source rectangle and size still match
                // the selection. Otherwise the pixels come from the tile that FindTileForSelection
                // returns, cropped to that tile's bitmap: a selection at (1930,100) on a tile
                // whose origin is (1920,0) reads from (10,100).
                if (_canvas != null && _selectionFrozen
                    && _canvasSourceRect == _selection
                    && _canvas.Width == _selection.Width
                    && _canvas.Height == _selection.Height)
                {
                    g.DrawImage(_canvas, _selection);
                }
                else
                {
                    SnapTile tile = FindTileForSelection(_selection);
                    if (tile != null && tile.Screen != null)
                    {
                        Rectangle src = new Rectangle(
                            _selection.X - tile.Origin.X,
                            _selection.Y - tile.Origin.Y,
                            _selection.Width, _selection.Height);
                        src.Intersect(new Rectangle(0, 0, tile.Screen.Width, tile.Screen.Height));
                        if (src.Width >= 1 && src.Height >= 1)
                        {
                            Rectangle dest = new Rectangle(
                                tile.Origin.X + src.X, tile.Origin.Y + src.Y,
                                src.Width, src.Height);
                            g.DrawImage(tile.Screen, dest, src, GraphicsUnit.Pixel);
                        }
                    }
                    else if (_canvas != null)
                    {
                        // With no tile found, the canvas is drawn scaled to the selection even if
                        // their sizes differ.
                        g.DrawImage(_canvas, _selection);
                    }
                }
            }
            catch { }
            g.CompositingMode = CompositingMode.SourceOver;
            if (IsExtractMode)
            {
                try
                {
                    g.DrawRectangle(_extractSelPen, _selection);
                }
                catch { }
                try
                {
                    DrawLCorners(g, _selection);
                }
                catch { }
                if (_ocr != null && _ocr.Words != null && _ocr.Words.Count > 0)
                {
                    for (int i = 0; i < _ocr.Words.Count; i++)
                    {
                        Rectangle wr = _ocr.Words[i].Bounds;
                        // Words no larger than 1px in both directions are skipped.
                        if (wr.Width <= 1 && wr.Height <= 1) continue;
                        wr.Inflate(1, 1);
                        Brush fill = _extractFill;
                        if (_selectedWords.Contains(i)) fill = _extractSelectedBrush;
                        else if (i == _hoverWord) fill = _extractHoverBrush;
                        g.FillRectangle(fill, wr);
                        g.DrawRectangle(_extractLinePen, wr);
                    }
                }
                else if (_ocr != null && _ocr.Lines != null)
                {
                    for (int i = 0; i < _ocr.Lines.Count; i++)
                    {
                        Rectangle r = _ocr.Lines[i].Bounds;
                        r.Inflate(2, 1);
                        Brush fill = _extractFill;
                        if (_selectedLines.Contains(i)) fill = _extractSelectedBrush;
                        else if (i == _hoverLine) fill = _extractHoverBrush;
                        g.FillRectangle(fill, r);
                        g.DrawRectangle(_extractLinePen, r);
                    }
                }
                // The size label appears only before any OCR result exists.
                if (_ocr == null)
                {
                    try { DrawSize(g); } catch { }
                }
                return;
            }
            try
            {
                // While recording, a 3.5px frame and recording-coloured corners replace the normal
                // border and handles, and shape previews are left out.
                if (_gifRecording)
                {
                    using (Pen gifPen = new Pen(GifRecBorder, 3.5f))
                        g.DrawRectangle(gifPen, _selection);
                    DrawLCorners(g, _selection, GifRecBorder, GifRecAccent);
                }
                else
                {
                    DrawSelectionBorder(g);
                    DrawHandles(g);
                }
                DrawSize(g);
                if (!_gifRecording)
                    DrawLiveShapePreview(g);
                if (_selecting)
                    DrawCaptureHint(g);
            }
            catch { }
        }

        /// <summary>
        /// Corners get L marks, and square 12px handles are drawn only at the edge midpoints 1, 3,
        /// 5 and 7, although HitHandle accepts all eight positions.
        /// </summary>
        private void DrawHandles(Graphics g)
        {
            DrawLCorners(g, _selection);
            Point[] pts = HandlePoints();
            int[] showIdx = { 1, 3, 5, 7 };
            foreach (int i in showIdx)
            {
                Point hp = pts[i];
                Rectangle r = new Rectangle(hp.X - 6, hp.Y - 6, 12, 12);
                g.FillRectangle(_handleBrush, r);
                g.DrawRectangle(_handlePen, r);
            }
        }

        private static void DrawLCorners(Graphics g, Rectangle r)
        {
            DrawLCorners(g, r, Color.White, Color.FromArgb(200, 0, 0, 0));
        }

        /// <summary>
        /// Each corner arm is 22px long and drawn twice, first with a wider 6.5px shadow pen and
        /// then with the 4.5px colour pen, so the colour has a darker outline.
        /// </summary>
        private static void DrawLCorners(Graphics g, Rectangle r, Color color, Color shadowColor)
        {
            using (Pen pen = new Pen(color, 4.5f))
            using (Pen shadow = new Pen(shadowColor, 6.5f))
            {
                Action<int, int, int, int> seg = (x1, y1, x2, y2) =>
                {
                    g.DrawLine(shadow, x1, y1, x2, y2);
                    g.DrawLine(pen, x1, y1, x2, y2);
                };
                seg(r.Left, r.Top, r.Left + 22, r.Top); seg(r.Left, r.Top, r.Left, r.Top + 22);
                seg(r.Right, r.Top, r.Right - 22, r.Top); seg(r.Right, r.Top, r.Right, r.Top + 22);
                seg(r.Right, r.Bottom, r.Right - 22, r.Bottom); seg(r.Right, r.Bottom, r.Right, r.Bottom - 22);
                seg(r.Left, r.Bottom, r.Left + 22, r.Bottom); seg(r.Left, r.Bottom, r.Left, r.Bottom - 22);
            }
        }

        /// <summary>
        /// Shows the recording status text while recording when one is set, otherwise WxH. The
        /// label sits 8px above the selection and moves 6px inside it when it would go above the
        /// client top; recording uses red colours.
        /// </summary>
        private void DrawSize(Graphics g)
        {
            string text = _gifRecording && !string.IsNullOrEmpty(_gifStatusText)
                ? _gifStatusText
                : (_selection.Width + "x" + _selection.Height);
            SizeF size = g.MeasureString(text, _sizeFont);
            int x = _selection.Left;
            int y = _selection.Top - (int)size.Height - 8;
            if (y < 0) y = _selection.Top + 6;
            if (_gifRecording)
            {
                using (SolidBrush recBg = new SolidBrush(Color.FromArgb(230, 40, 12, 12)))
                using (SolidBrush recFg = new SolidBrush(Color.FromArgb(255, 255, 80, 80)))
                {
                    g.FillRectangle(recBg, x, y, size.Width + 10, size.Height + 4);
                    g.DrawString(text, _sizeFont, recFg, x + 5, y + 2);
                }
            }
            else
            {
                g.FillRectangle(_sizeBg, x, y, size.Width + 10, size.Height + 4);
                g.DrawString(text, _sizeFont, _sizeFg, x + 5, y + 2);
            }
        }

        /// <summary>
        /// The order is clockwise from top-left: 0 top-left, 1 top-middle, 2 top-right, 3
        /// right-middle, 4 bottom-right, 5 bottom-middle, 6 bottom-left, 7 left-middle.
        /// ResizeSelection maps edges using these indices.
        /// </summary>
        private Point[] HandlePoints()
        {
            int midX = _selection.Left + _selection.Width / 2;
            int midY = _selection.Top + _selection.Height / 2;
            return new Point[]
            {
                new Point(_selection.Left, _selection.Top),
                new Point(midX, _selection.Top),
                new Point(_selection.Right, _selection.Top),
                new Point(_selection.Right, midY),
                new Point(_selection.Right, _selection.Bottom),
                new Point(midX, _selection.Bottom),
                new Point(_selection.Left, _selection.Bottom),
                new Point(_selection.Left, midY)
            };
        }

        /// <summary>
        /// First tests 20x20 boxes around each handle in index order. Then, for selections at least
        /// 2px each way, it tests 8px bands along each edge that reach 8px past the corners, where
        /// a corner beats an edge. Returns -1 when nothing is hit.
        /// </summary>
        private int HitHandle(Point point)
        {
            Point[] pts = HandlePoints();
            for (int i = 0; i < pts.Length; i++)
            {
                Rectangle r = new Rectangle(pts[i].X - 10, pts[i].Y - 10, 20, 20);
                if (r.Contains(point)) return i;
            }
            if (_selection.Width < 2 || _selection.Height < 2) return -1;
            bool onL = Math.Abs(point.X - _selection.Left) <= 8 && point.Y >= _selection.Top - 8 && point.Y <= _selection.Bottom + 8;
            bool onR = Math.Abs(point.X - _selection.Right) <= 8 && point.Y >= _selection.Top - 8 && point.Y <= _selection.Bottom + 8;
            bool onT = Math.Abs(point.Y - _selection.Top) <= 8 && point.X >= _selection.Left - 8 && point.X <= _selection.Right + 8;
            bool onB = Math.Abs(point.Y - _selection.Bottom) <= 8 && point.X >= _selection.Left - 8 && point.X <= _selection.Right + 8;
            if (onT && onL) return 0;
            if (onT && onR) return 2;
            if (onB && onR) return 4;
            if (onB && onL) return 6;
            if (onT) return 1;
            if (onR) return 3;
            if (onB) return 5;
            if (onL) return 7;
            return -1;
        }
    }
}
