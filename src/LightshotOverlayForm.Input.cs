/*
 * Handles mouse and keyboard input for the capture overlay. Mouse down, move and up drive a set of
 * gesture flags (_selecting, _moving, _resizeHandle, _drawing, _wordDragging) that decide whether
 * a press creates, moves or resizes the selection, paints markup onto _canvas, or picks OCR words
 * and lines in text-extract mode. Menus and chrome are hidden when a gesture starts and brought
 * back when it ends, and the restore step is also where the canvas is re-cropped and extract-mode
 * OCR starts. Any change to the selection's geometry discards OCR results and the cropped bitmaps
 * so they are rebuilt for the new rectangle. The separate edit surface replays its mouse events
 * through these same handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using Tesseract;

namespace CaptureToText
{
    internal sealed partial class LightshotOverlayForm : Form
    {
        /// <summary>
        /// Hides the share panel, extract bar and markup chrome when a gesture begins. It first
        /// invalidates the clean cache and hides the edit surface. _menusHiddenForGesture is set
        /// only when the extract bar or some piece of chrome was actually visible and got hidden.
        /// </summary>
        private void HideMenusForGesture()
        {
            InvalidateCleanCache();
            HideEditSurface();
            if (_sharePanel != null && _sharePanel.Visible)
                _sharePanel.Visible = false;
            if (_extractBar != null && _extractBar.Visible)
            {
                _extractBar.Visible = false;
                _menusHiddenForGesture = true;
            }
            // If the markup chrome was never built there is nothing more to hide. In that case the
            // flag is set only if the extract bar branch above ran.
            if (!_markupChromeBuilt || _toolRail == null)
                return;
            // Chrome counts as up if any one of the four hosts is visible. When none is, the
            // method returns without setting _menusHiddenForGesture.
            bool chromeUp = (_toolRail != null && _toolRail.Visible)
                || (_actionBar != null && _actionBar.Visible)
                || (_toolChrome != null && _toolChrome.Visible)
                || (_actionChrome != null && _actionChrome.Visible);
            if (!chromeUp)
                return;
            // Each host is hidden in its own try block, so an exception from one does not stop the
            // others from being hidden.
            try
            {
                _toolRail.Visible = false;
            }
            catch
            {
            }

            try
            {
                if (_actionBar != null)
                    _actionBar.Visible = false;
            }
            catch
            {
            }

            try
            {
                if (_toolChrome != null)
                    _toolChrome.HideChrome();
            }
            catch
            {
            }

            try
            {
                if (_actionChrome != null)
                    _actionChrome.HideChrome();
            }
            catch
            {
            }

            _menusHiddenForGesture = true;
        }

        // Called after resize / move / draw finishes. Re-show first, then expensive work.
        private void RestoreMenusAfterGesture()
        {
            // A selection narrower than 5 px counts as no selection, so there are no menus to show
            // for it.
            if (_selection.Width < 5)
                return;
            int t0 = Environment.TickCount;
            // _restoreMenusBusy is a reentrancy counter. A call made while another restore is
            // still running returns at once.
            if (_restoreMenusBusy > 0)
                return;

            // The chrome can take two layouts: the chrome hosts, or, when _toolChrome is null, the
            // plain tool rail and action bar. Both parts of the chosen layout must be visible for
            // the chrome to count as already up.
            bool chromeAlreadyUp =
                (_toolChrome != null && _toolChrome.Visible && _actionChrome != null && _actionChrome.Visible)
                || (_toolChrome == null && _toolRail != null && _toolRail.Visible && _actionBar != null && _actionBar.Visible);
            // Debounces repeat calls: the method skips when the chrome is up and the last restore
            // finished under 200 ms ago. Example: last=1000, now=1150 gives a difference of 150,
            // so it skips; at now=1250 it proceeds. The >= 0 test keeps a negative difference, as
            // after Environment.TickCount wraps, from counting as recent.
            if (chromeAlreadyUp && t0 - _lastRestoreMenusTick >= 0 && t0 - _lastRestoreMenusTick < 200)
                return;

            _restoreMenusBusy++;
            int tWorkStart = t0;
            try
            {
                _menusHiddenForGesture = false;
                // The markup chrome is built lazily on the first restore outside extract mode. A
                // failure is swallowed so the rest of the restore still runs.
                if (!_markupChromeBuilt && !IsExtractMode)
                {
                    try
                    {
                        EnsureMarkupChrome();
                    }
                    catch
                    {
                    }
                }

                EnsureOpaqueChromeForMenus();

                // In extract mode this method only reapplies chrome or starts OCR. It skips when
                // OCR is running or already has a result, and also when the last OCR failed for
                // exactly this rectangle, so a failing region is not retried in a loop. Otherwise
                // OCR starts with false. Menu placement, cropping and the TopMost change below do
                // not run in this mode.
                if (IsExtractMode)
                {
                    if (_ocrBusy || _ocr != null)
                    {
                        ApplyChromeForMode();
                        return;
                    }
                    if (!_ocrFailedSelection.IsEmpty && _ocrFailedSelection == _selection)
                    {
                        ApplyChromeForMode();
                        return;
                    }
                    RunRegionOcr(false);
                    return;
                }

                // In markup mode the extract bar has to be hidden.
                if (_extractBar != null)
                    _extractBar.Visible = false;

                // Back colors are made opaque only once, and _chromeColorsSolid records that this
                // has been done.
                if (!_chromeColorsSolid)
                {
                    SolidifyChromeBackColors();
                    _chromeColorsSolid = true;
                }
                // Only the time taken by PositionMenus is measured here, for the slow-run log
                // below.
                int tPlaceStart = Environment.TickCount;
                PositionMenus();
                int tPlaceMs = Environment.TickCount - tPlaceStart;

                // The canvas is re-cropped from the screen snapshot only when the selection is not
                // frozen and the canvas is missing or was cut from another rectangle. Example:
                // after a move from (10,10) to (40,10), _canvasSourceRect no longer matches and a
                // fresh crop is taken. Once frozen, the existing canvas and its markup are kept.
                if (!_selectionFrozen && (_canvas == null || _canvasSourceRect != _selection))
                {
                    try
                    {
                        CropCanvasFromScreenSnapshot(false);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // TopMost is dropped only when no gesture is in progress. When a handle
                    // exists, the change is queued with BeginInvoke so it runs after the current
                    // message finishes.
                    if (!_selecting && !_drawing && !_moving && TopMost && _selection.Width >= 5)
                    {
                        if (IsHandleCreated)
                            BeginInvoke(new Action(() =>
                            {
                                try { TopMost = false; } catch { }
                            }));
                        else
                            TopMost = false;
                    }
                }
                catch
                {
                }
                // This tick feeds the 200 ms debounce at the top of the method.
                _lastRestoreMenusTick = Environment.TickCount;
                int totalMs = Environment.TickCount - tWorkStart;
                // Only slow runs are logged: placement of 30 ms or more, or a total of 50 ms or
                // more.
                if (tPlaceMs >= 30 || totalMs >= 50)
                    Program.Log("RestoreMenus ms=" + totalMs + " place=" + tPlaceMs + " solid=" + TestChromeSolidlyVisible());
            }
            finally
            {
                // Running in finally keeps the counter balanced, including on the early returns in
                // the extract-mode branch.
                _restoreMenusBusy--;
            }
        }

        /// <summary>
        /// Shows the current canvas in a separate SelectionEditSurface placed over the selection's
        /// screen rectangle. The surface is created lazily and created again if it was disposed.
        /// With no canvas, or a selection narrower than 2 px, it hides the surface instead.
        /// </summary>
        private void ShowEditSurface()
        {
            try
            {
                if (_canvas == null || _selection.Width < 2)
                {
                    HideEditSurface();
                    return;
                }
                if (_editSurface == null || _editSurface.IsDisposed)
                    _editSurface = new SelectionEditSurface(this);
                Rectangle bounds = RectangleToScreen(_selection);
                _editSurface.ShowCanvas(bounds, _canvas);
                try
                {
                    // Once the surface is up, both chrome hosts are asked to stay visible.
                    // Failures here do not undo the surface display.
                    if (_toolChrome != null)
                        _toolChrome.EnsureSolidVisible(false);
                    if (_actionChrome != null)
                        _actionChrome.EnsureSolidVisible(false);
                }
                catch
                {
                }

                Program.Log("EditSurface show " + bounds.Width + "x" + bounds.Height);
            }
            catch (Exception ex)
            {
                Program.Log("EditSurface: " + ex.Message);
            }
        }

        /// <summary>
        /// Hides the edit surface only if one exists and is not disposed. Exceptions are swallowed
        /// because this runs at the start of every gesture.
        /// </summary>
        private void HideEditSurface()
        {
            try
            {
                if (_editSurface != null && !_editSurface.IsDisposed)
                    _editSurface.HideSurface();
            }
            catch
            {
            }
        }

        private void RefreshEditSurface()
        {
            try
            {
                if (_editSurface != null && !_editSurface.IsDisposed)
                    _editSurface.RefreshCanvas();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Edit-surface presses arrive in host client coordinates and are replayed through
        /// OnMouseDown, so drawing and selection logic stay in one place. Only the left button is
        /// forwarded, and desktop focus is claimed first.
        /// </summary>
        public void HandleEditSurfaceMouseDown(Point hostClient, MouseButtons button)
        {
            if (button != MouseButtons.Left)
                return;
            try
            {
                ClaimDesktopFocus();
            }
            catch
            {
            }

            OnMouseDown(new MouseEventArgs(button, 1, hostClient.X, hostClient.Y, 0));
        }

        public void HandleEditSurfaceMouseMove(Point hostClient, MouseButtons button)
        {
            // Moves always go through OnMouseMove. The surface is refreshed while drawing or while
            // the left button is held, so strokes show up on it as they are painted.
            OnMouseMove(new MouseEventArgs(button, 0, hostClient.X, hostClient.Y, 0));
            if (_drawing || button == MouseButtons.Left)
                RefreshEditSurface();
        }

        public void HandleEditSurfaceMouseUp(Point hostClient, MouseButtons button)
        {
            // The surface is refreshed after every release because shapes and blur are written to
            // the canvas on mouse up.
            OnMouseUp(new MouseEventArgs(button, 1, hostClient.X, hostClient.Y, 0));
            RefreshEditSurface();
        }

        /// <summary>
        /// Makes the overlay draw its menus solidly. It clears TransparencyKey and the live-glass
        /// region hole, then takes one of three paths: snap tiles switch to the classic display,
        /// live glass resyncs its chrome, and otherwise Opacity is forced to 1. Opacity is set only
        /// when it is more than 0.01 away from 1, which avoids needless assignments.
        /// </summary>
        private void EnsureOpaqueChromeForMenus()
        {
            if (_selection.Width < 2)
                return;
            try
            {
                if (HasSnapTiles)
                {
                    try { TransparencyKey = Color.Empty; } catch { }
                    ClearLiveGlassRegionHole();
                    ApplyShareXClassicDisplay();
                    return;
                }

                if (_liveGlass)
                {
                    try { TransparencyKey = Color.Empty; } catch { }
                    ClearLiveGlassRegionHole();
                    SyncLiveGlassChrome();
                    return;
                }

                try { TransparencyKey = Color.Empty; } catch { }
                ClearLiveGlassRegionHole();
                if (Math.Abs(Opacity - 1.0) > 0.01)
                    Opacity = 1.0;
            }
            catch (Exception ex)
            {
                Program.Log("opaque chrome: " + ex.Message);
            }
        }

        private void SolidifyChromeBackColors()
        {
            try
            {
                // ChromeBack is used as-is at alpha 250 or more. Below that its alpha is forced to
                // 255, so (200,30,30,30) becomes (255,30,30,30).
                Color bar = ChromeBack;
                if (bar.A < 250)
                    bar = Color.FromArgb(255, bar.R, bar.G, bar.B);
                if (_toolRail != null)
                {
                    _toolRail.BackColor = bar;
                    foreach (Control c in _toolRail.Controls)
                        ForceControlOpaqueBack(c, bar);
                }

                if (_actionBar != null)
                {
                    _actionBar.BackColor = bar;
                    foreach (Control c in _actionBar.Controls)
                        ForceControlOpaqueBack(c, bar);
                }

                if (_extractBar != null)
                {
                    _extractBar.BackColor = bar;
                    foreach (Control c in _extractBar.Controls)
                        ForceControlOpaqueBack(c, bar);
                }

                // For _actionFlow only its children are recolored; the panel's own BackColor is
                // left unchanged.
                if (_actionFlow != null)
                {
                    foreach (Control c in _actionFlow.Controls)
                        ForceControlOpaqueBack(c, bar);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks a control tree recursively. Only Panel and FlowLayoutPanel receive the solid
        /// color, while Button and Label backgrounds are left as they are. The children of every
        /// control are still visited, and a null control or an exception ends that branch quietly.
        /// </summary>
        private static void ForceControlOpaqueBack(Control c, Color solid)
        {
            if (c == null)
                return;
            try
            {
                if (c is Button || c is Panel || c is FlowLayoutPanel || c is Label)
                {
                    if (c is Panel || c is FlowLayoutPanel)
                        c.BackColor = solid;
                }

                foreach (Control child in c.Controls)
                    ForceControlOpaqueBack(child, solid);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Repaints only the union of the old and new visual bounds, grown by 4 px and clipped to
        /// the client area. Example: if the visual bounds equal (10,10,50,50) and then
        /// (20,10,50,50), the union is (10,10,60,50) and after inflation (6,6,68,58). An unchanged
        /// selection or an empty union repaints nothing.
        /// </summary>
        private void InvalidateSelectionChange(Rectangle beforeSelection)
        {
            if (beforeSelection == _selection)
                return;
            Rectangle u = Rectangle.Union(SelectionVisualBounds(beforeSelection), SelectionVisualBounds(_selection));
            if (u.IsEmpty)
                return;
            u.Inflate(4, 4);
            u.Intersect(ClientRectangle);
            if (!u.IsEmpty)
                Invalidate(u);
        }

        private void PickColor()
        {
            using (ColorDialog dlg = new ColorDialog { Color = _color, FullOpen = true })
            {
                // Cancelling the dialog leaves the color and the rail untouched.
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                _color = dlg.Color;
                try
                {
                    // After a color change the thickness menu is disposed and built again. A
                    // failure there is swallowed, so the rail swatch below is still updated.
                    DisposeThicknessMenu();
                    EnsureThicknessMenu();
                }
                catch
                {
                }

                ApplyColorSwatchToRail();
            }
        }

        /// <summary>
        /// Redraws the color button's icon on the tool rail with a square in the current color. It
        /// searches the FlowLayoutPanel rows of the rail for buttons tagged "color", or whose
        /// AccessibleName contains "Color" or the localized color tooltip. Every matching button
        /// gets the swatch.
        /// </summary>
        private void ApplyColorSwatchToRail()
        {
            if (_toolRail == null)
                return;
            string tip = null;
            // If the translation lookup throws, the English word is used so that matching by
            // AccessibleName still works.
            try
            {
                tip = I18n.T("tip_color");
            }
            catch
            {
                tip = "Color";
            }

            foreach (Control row in _toolRail.Controls)
            {
                FlowLayoutPanel flow = row as FlowLayoutPanel;
                if (flow == null)
                    continue;
                foreach (Control cc in flow.Controls)
                {
                    Button b = cc as Button;
                    if (b == null)
                        continue;
                    bool isColor = false;
                    try
                    {
                        if (b.Tag != null && string.Equals(b.Tag.ToString(), "color", StringComparison.OrdinalIgnoreCase))
                            isColor = true;
                        string name = b.AccessibleName ?? "";
                        if (!isColor && name.IndexOf("Color", StringComparison.OrdinalIgnoreCase) >= 0)
                            isColor = true;
                        if (!isColor && tip != null && name.IndexOf(tip, StringComparison.OrdinalIgnoreCase) >= 0)
                            isColor = true;
                    }
                    catch
                    {
                    }

                    if (!isColor)
                        continue;
                    try
                    {
                        int iconPx = _iconPx > 0 ? _iconPx : UiTheme.IconPx;
                        Bitmap baseBmp = DrawIcon("color", iconPx);
                        Bitmap bmp = new Bitmap(baseBmp.Width, baseBmp.Height);
                        using (Graphics gx = Graphics.FromImage(bmp))
                        {
                            gx.DrawImageUnscaled(baseBmp, 0, 0);
                            // The swatch size and offset scale with the icon width but have
                            // floors. Example: at width 24, inset = max(8,13) = 13 and off =
                            // max(2,5) = 5, giving a 13×13 square at (5,5). At width 12, the
                            // floors give 8 and 2.
                            int inset = Math.Max(8, baseBmp.Width * 13 / 24);
                            int off = Math.Max(2, baseBmp.Width * 5 / 24);
                            using (SolidBrush br = new SolidBrush(_color))
                                gx.FillRectangle(br, off, off, inset, inset);
                        }

                        b.Image = bmp;
                        // The new bitmap is stored in _icons together with the other rail icon
                        // bitmaps.
                        _icons.Add(bmp);

                        b.Invalidate();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Input is ignored entirely while a GIF is recording. A right click opens the context menu
        /// in extract mode and cancels the overlay otherwise. Only the left button continues past
        /// this point.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (_gifRecording)
                return;
            if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right)
                ClaimDesktopFocus();
            if (e.Button == MouseButtons.Right)
            {
                if (IsExtractMode)
                {
                    ShowExtractContextMenu(e.Location);
                    return;
                }

                Cancel();
                return;
            }

            if (e.Button != MouseButtons.Left)
                return;

            // When OCR results exist in extract mode and the press is not on chrome, the press is
            // handled in this order. A word hit starts word selection: with Shift or Ctrl it only
            // changes the picked set, otherwise it anchors a drag. Next comes a line hit. Last, a
            // press inside the selection but off the handles starts a move, which clears the
            // picked words and lines.
            if (IsExtractMode && _ocr != null && !IsOverChrome(e.Location))
            {
                int wordHit = HitExtractWord(e.Location);
                if (wordHit >= 0)
                {
                    Capture = true;
                    if ((ModifierKeys & (Keys.Shift | Keys.Control)) != 0)
                    {
                        SelectExtractWord(wordHit, ModifierKeys);
                        return;
                    }

                    _wordDragging = true;
                    _wordDragStart = e.Location;
                    _wordAnchor = wordHit;
                    SelectExtractWord(wordHit, Keys.None);
                    return;
                }

                int lineHit = HitExtractLine(e.Location);
                if (lineHit >= 0)
                {
                    Capture = true;
                    SelectExtractLine(lineHit, ModifierKeys);
                    return;
                }

                if (_selection.Contains(e.Location) && HitHandle(e.Location) < 0)
                {
                    Capture = true;
                    _moving = true;
                    _extractMovePending = true;
                    _moveOrigin = e.Location;
                    _startSelection = _selection;
                    _hoverHandle = -1;
                    SetOverlayCursor(Cursors.SizeAll);
                    HideMenusForGesture();
                    _selectedWords.Clear();
                    _selectedLines.Clear();
                    return;
                }
            }

            // Any other press captures the mouse and records _start and _last, which shape
            // previews and pen strokes use.
            Capture = true;
            _start = e.Location;
            _last = e.Location;

            // In extract mode, a press outside an existing selection, and not on chrome or a
            // handle, discards the old selection and its OCR state and starts a new rubber band.
            if (IsExtractMode && _selection.Width >= 2 && !IsOverChrome(e.Location)
                && !_selection.Contains(e.Location) && HitHandle(e.Location) < 0)
            {
                _selecting = true;
                _selection = new Rectangle(e.Location, Size.Empty);
                ClearOcrState();
                HideMenusForGesture();
                Invalidate();
                base.OnMouseDown(e);
                return;
            }

            // The branches are checked in this order: no selection starts a new one; a handle hit
            // starts a resize; a press inside with no tool starts a move; a press inside with a
            // tool in markup mode starts drawing. Resizing and moving are allowed in extract mode
            // or while the selection is not frozen. HitHandle is called only when resizing is
            // allowed, so otherwise _resizeHandle keeps its old value.
            if (_selection.Width < 2)
            {
                _selecting = true;
                _selection = new Rectangle(e.Location, Size.Empty);
                ClearOcrState();
                HideMenusForGesture();
            }
            else if ((IsExtractMode || !_selectionFrozen) && (_resizeHandle = HitHandle(e.Location)) >= 0)
            {
                _startSelection = _selection;
                _hoverHandle = _resizeHandle;
                SetOverlayCursor(CursorForHandle(_resizeHandle));
                HideMenusForGesture();
            }
            else if ((IsExtractMode || !_selectionFrozen)
                && !_tool.HasValue
                && _selection.Contains(e.Location))
            {
                _moving = true;
                _extractMovePending = IsExtractMode;
                _moveOrigin = e.Location;
                _startSelection = _selection;
                _hoverHandle = -1;
                SetOverlayCursor(Cursors.SizeAll);
                HideMenusForGesture();
            }
            else if (!IsExtractMode && _tool.HasValue && _selection.Contains(e.Location))
            {
                // Drawing first freezes the selection, and a false result aborts the press. Text
                // and Number place their item at once and release capture, so they never start a
                // drag.
                if (!FreezeSelection())
                    return;
                _start = e.Location;
                _last = e.Location;
                _drawPreview = e.Location;
                if (_tool.Value == DrawTool.Text)
                {
                    AddText(ToCanvas(e.Location), e.Location);
                    Capture = false;
                    return;
                }

                if (_tool.Value == DrawTool.Number)
                {
                    // Number pushes undo before it adds its item. Pen and Marker push undo here
                    // because they paint into the canvas during the move. The other shapes push
                    // undo on mouse up, when they are committed.
                    PushUndo();
                    AddNumber(ToCanvas(e.Location));
                    Capture = false;
                    return;
                }

                _drawing = true;
                if (_tool.Value == DrawTool.Pen || _tool.Value == DrawTool.Marker)
                    PushUndo();
            }

            // Only the selection's visual bounds are repainted, not the whole overlay.
            if (_selection.Width > 0)
                Invalidate(SelectionVisualBounds(_selection));
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // A gesture flag that is still set while the left button is no longer held means the
            // release was lost. The gesture is reset and the move is treated as a hover.
            if ((_selecting || _moving || _resizeHandle >= 0 || _drawing)
                && e.Button != MouseButtons.Left)
            {
                ResetPointerGesture();
                UpdateHoverCursor(e.Location);
                base.OnMouseMove(e);
                return;
            }

            if (_selecting)
            {
                Rectangle before = _selection;
                // The rubber band runs from the press point to the clamped pointer, normalized so
                // that dragging up or left still gives a positive size.
                _selection = Normalize(_start, Clamp(e.Location));
                SyncLiveGlassChrome();
                InvalidateSelectionChange(before);
            }
            else if (_moving)
            {
                // In extract mode a move discards the crop and OCR only after the pointer has
                // travelled more than 4 px on either axis. Example: a press at (100,100) with a
                // move to (103,104) keeps the results, while (105,100) discards them. The discard
                // clears _extractMovePending, so it runs once per move.
                if (IsExtractMode && _extractMovePending && e.Button == MouseButtons.Left
                    && (Math.Abs(e.X - _moveOrigin.X) > 4
                        || Math.Abs(e.Y - _moveOrigin.Y) > 4))
                    InvalidateCropForGeometryChange();
                Rectangle beforeMove = _selection;
                // The new position is the start position plus the pointer delta, clamped so the
                // whole selection stays inside the client area. Example: with a client 1920 wide
                // and a selection 400 wide, x stays within [0,1520].
                int x = _startSelection.X + e.X - _moveOrigin.X;
                int y = _startSelection.Y + e.Y - _moveOrigin.Y;
                x = Math.Max(0, Math.Min(ClientSize.Width - _startSelection.Width, x));
                y = Math.Max(0, Math.Min(ClientSize.Height - _startSelection.Height, y));
                _selection.Location = new Point(x, y);
                InvalidateSelectionChange(beforeMove);
            }
            else if (_resizeHandle >= 0)
            {
                Rectangle beforeResize = _selection;
                ResizeSelection(_resizeHandle, Clamp(e.Location));
                // During a resize in extract mode, OCR results or the canvas are dropped as soon
                // as the rectangle actually changes and there is something to drop.
                if (IsExtractMode && beforeResize != _selection
                    && (_ocr != null || _ocrBusy || _canvas != null))
                        InvalidateCropForGeometryChange();
                InvalidateSelectionChange(beforeResize);
            }
            else if (_drawing && e.Button == MouseButtons.Left && _canvas != null
                && _tool.HasValue
                && (_tool == DrawTool.Pen || _tool == DrawTool.Marker))
            {
                // Pen and Marker paint each segment from the previous point straight onto the
                // canvas, in canvas coordinates. Marker uses alpha 90 and three times the
                // thickness, so thickness 4 draws a 12 px translucent stroke.
                Point a = ToCanvas(_last);
                Point b = ToCanvas(e.Location);
                using (Graphics g = Graphics.FromImage(_canvas))
                using (Pen p = new Pen(_tool == DrawTool.Marker ? Color.FromArgb(90, _color) : _color,
                    _tool == DrawTool.Marker ? _thickness * 3 : _thickness))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    p.StartCap = LineCap.Round;
                    p.EndCap = LineCap.Round;
                    g.DrawLine(p, a, b);
                }

                _canvasDirty = true;
                _last = e.Location;
                _drawPreview = e.Location;
                Invalidate(_selection);
            }
            else if (_drawing && e.Button == MouseButtons.Left && _tool.HasValue
                && _tool != DrawTool.Pen && _tool != DrawTool.Marker
                && _tool != DrawTool.Text && _tool != DrawTool.Number)
            {
                // Other shapes draw nothing yet; they only update the preview point. The repaint
                // covers the union of the old and new preview rectangles, each grown by the
                // thickness plus 12 px, so that both the stale preview and the new one are
                // redrawn.
                Rectangle dirty = Normalize(_start, _drawPreview);
                dirty.Inflate(_thickness + 12, _thickness + 12);
                _last = e.Location;
                _drawPreview = e.Location;
                Rectangle next = Normalize(_start, _drawPreview);
                next.Inflate(_thickness + 12, _thickness + 12);
                Invalidate(Rectangle.Union(dirty, next));
            }
            else if (IsExtractMode && _ocr != null)
            {
                if (_wordDragging && e.Button == MouseButtons.Left)
                {
                    // While dragging over words, the end index is the word under the pointer, or
                    // else the nearest word. The anchor-to-end range is then picked. If no word
                    // can be found, every word inside the dragged band is picked instead.
                    int end = HitExtractWord(e.Location);
                    if (end < 0)
                        end = NearestWordIndex(e.Location);
                    if (end >= 0 && _wordAnchor >= 0)
                        SelectWordRange(_wordAnchor, end);
                    else
                    {
                        Rectangle band = NormalizeRect(_wordDragStart, e.Location);
                        SelectWordsInRect(band);
                    }
                }
                else if (!_wordDragging)
                {
                    // Hover cursor and hover highlight change only when the word or line under the
                    // pointer changes. Only the old and new word areas are repainted.
                    int hw = HitExtractWord(e.Location);
                    int hl = hw < 0 ? HitExtractLine(e.Location) : -1;
                    if (hw != _hoverWord || hl != _hoverLine)
                    {
                        int oldWord = _hoverWord;
                        _hoverWord = hw;
                        _hoverLine = hl;
                        SetOverlayCursor(hw >= 0 || hl >= 0 ? Cursors.Hand : CaptureCursors.SelectCross);
                        InvalidateWordHover(oldWord, hw);
                    }
                    else if (!IsOverChrome(e.Location))
                        UpdateHoverCursor(e.Location);
                }
            }
            else
            {
                UpdateHoverCursor(e.Location);
            }

            base.OnMouseMove(e);
        }

        /// <summary>
        /// Losing activation cancels any gesture in progress, since the mouse-up may never arrive.
        /// For a selection of at least 5×5, menus are restored and the chrome hosts are reasserted.
        /// </summary>
        protected override void OnDeactivate(EventArgs e)
        {
            ResetPointerGesture();
            if (_selection.Width >= 5 && _selection.Height >= 5)
            {
                RestoreMenusAfterGesture();
                ReassertChromeHosts();
            }
            base.OnDeactivate(e);
        }

        /// <summary>
        /// Clears every pointer gesture flag and releases capture. _wordDragging is not cleared
        /// here; OnMouseCaptureChanged clears it when capture drops. The cursor is then refreshed
        /// from the current pointer position.
        /// </summary>
        private void ResetPointerGesture()
        {
            _selecting = false;
            _moving = false;
            _drawing = false;
            _resizeHandle = -1;
            Capture = false;
            try
            {
                UpdateHoverCursor(PointToClient(Control.MousePosition));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a rectangle from two corners given in any order. Example: (50,20) and (10,40)
        /// give (10,20,40,20).
        /// </summary>
        private static Rectangle NormalizeRect(Point a, Point b)
        {
            return new Rectangle(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            // Losing capture, whether released here or taken by another window, ends a word drag.
            if (!Capture && _wordDragging)
                _wordDragging = false;
            base.OnMouseCaptureChanged(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Capture is released for every button, but only the left button finishes a gesture.
            Capture = false;
            if (e.Button != MouseButtons.Left)
                return;

            // A word drag, or a pending copy-on-release, ends here and returns before the other
            // gesture branches. A copy happens only if at least one word is picked.
            if (_wordDragging || _wordCopyOnMouseUpOnly)
            {
                _wordDragging = false;
                bool doCopy = _wordCopyOnMouseUpOnly || _selectedWords.Count > 0;
                _wordCopyOnMouseUpOnly = false;
                if (doCopy && _selectedWords.Count > 0)
                    CopySelectionToClipboard(true);
                return;
            }
            if (_selecting)
            {
                _selecting = false;
                // A rubber band smaller than 5 px in either dimension is discarded. Menus are then
                // restored for a real selection and hidden otherwise.
                if (_selection.Width < 5 || _selection.Height < 5)
                    _selection = Rectangle.Empty;
                if (_selection.Width >= 5)
                    RestoreMenusAfterGesture();
                else
                    SetMenusVisible(false);
            }
            else if (_moving)
            {
                _moving = false;
                _extractMovePending = false;
                // The crop is discarded only if the selection actually moved, so a click without
                // movement keeps the canvas and OCR results.
                if (_startSelection != _selection)
                    InvalidateCropForGeometryChange();
                RestoreMenusAfterGesture();
            }
            else if (_resizeHandle >= 0)
            {
                // Whether the rectangle changed is read before _resizeHandle is cleared. Crop and
                // OCR are discarded only when it changed.
                bool resizeChanged = _startSelection != _selection;
                _resizeHandle = -1;
                if (resizeChanged)
                {
                    if (_ocr != null || _ocrBusy || _canvasSourceRect != _selection || _canvas != null)
                        InvalidateCropForGeometryChange();
                }
                RestoreMenusAfterGesture();
            }
            else if (_drawing)
            {
                _drawing = false;
                // Shapes and blur are committed on release, after an undo push. Blur pixelates the
                // normalized rectangle between the press and release points in canvas coordinates.
                // Pen and Marker were already painted during the move.
                if (_tool != DrawTool.Pen && _tool != DrawTool.Marker)
                {
                    PushUndo();
                    Point a = ToCanvas(_start);
                    Point b = ToCanvas(e.Location);
                    if (_tool == DrawTool.Blur)
                        Pixelate(Normalize(a, b));
                    else
                        DrawShape(a, b);
                    _canvasDirty = true;
                }

                _drawPreview = e.Location;
            }

            if (_selection.Width > 0)
            {
                Rectangle repaintBounds = SelectionVisualBounds(_selection);
                Invalidate(repaintBounds);
            }
            else
            {
                Invalidate();
            }
            UpdateHoverCursor(e.Location);
            base.OnMouseUp(e);
        }

        /// <summary>Freezes the selection, makes the tool current, marks its rail button and sets the cursor.</summary>
        private void SelectTool(DrawTool tool)
        {
            // The original history is ensured before the selection is frozen. If freezing fails,
            // the current tool and rail highlight stay unchanged.
            EnsureOriginalHistory();
            if (!FreezeSelection())
                return;
            _tool = tool;
            foreach (KeyValuePair<DrawTool, Button> kv in _toolButtons)
            {
                try
                {
                    // Each rail button's highlight is set on its own, so a failure on one button
                    // does not stop the rest.
                    kv.Value.BackColor = kv.Key == tool ? ChromeActive : ChromeBack;
                }
                catch
                {
                }
            }

            SetOverlayCursor(CursorForActiveTool());
            Invalidate(SelectionVisualBounds(_selection));
        }

        /// <summary>Switches markup ↔ text extract in place; text extract reads the current selection.</summary>
        private void SetMode(OverlayMode mode)
        {
            // Choosing the mode that is already active does nothing. Otherwise the tool is cleared
            // and any running OCR is cancelled. _ocrGeneration is incremented so it no longer
            // matches the value used by any earlier run.
            if (_mode == mode)
                return;
            _mode = mode;
            _tool = null;
            try
            {
                if (_ocrCts != null)
                    _ocrCts.Cancel();
            }
            catch
            {
            }

            _ocrBusy = false;
            _ocrGeneration++;
            _ocr = null;
            _selectedWords.Clear();
            _selectedLines.Clear();
            _ocrFailedSelection = Rectangle.Empty;
            _menusHiddenForGesture = false;
            SetOverlayCursor(CaptureCursors.SelectCross);
            ApplyChromeForMode();
            // Entering text-extract mode with a selection of at least 5×5 starts OCR at once with
            // true, while RestoreMenusAfterGesture starts it with false.
            if (mode == OverlayMode.TextExtract && _selection.Width >= 5 && _selection.Height >= 5)
                RunRegionOcr(true);
            Invalidate();
        }

        /// <summary>Tab switches the mode (OnKeyDown) instead of moving the focus.</summary>
        protected override bool IsInputKey(Keys keyData)
        {
            return keyData == Keys.Tab || base.IsInputKey(keyData);
        }

        /// <summary>
        /// Lets chrome controls that hold focus pass their key presses to the same key handling as
        /// the overlay.
        /// </summary>
        public void ForwardKeyFromChrome(KeyEventArgs e)
        {
            OnKeyDown(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Tab, including Shift+Tab but not with Ctrl or Alt, toggles between markup and text
            // extract. It suppresses the key and returns before the other bindings.
            if (e.KeyCode == Keys.Tab && !e.Control && !e.Alt)
            {
                SetMode(IsExtractMode ? OverlayMode.Markup : OverlayMode.TextExtract);
                e.SuppressKeyPress = true;
                e.Handled = true;
                base.OnKeyDown(e);
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                // Escape cancels a running OCR first, then cancels the whole overlay.
                if (_ocrBusy)
                {
                    try
                    {
                        if (_ocrCts != null)
                            _ocrCts.Cancel();
                    }
                    catch
                    {
                    }
                }

                Cancel();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.F1)
            {
                ShowHelp();
            }
            else if (IsExtractMode)
            {
                // In extract mode, Ctrl+C copies the picked words or lines, or all extracted text
                // if none are picked. Enter copies all extracted text and closes with OK only when
                // Completed is set.
                if (e.Control && e.KeyCode == Keys.C)
                {
                        if (_selectedWords.Count > 0 || _selectedLines.Count > 0)
                            CopySelectionToClipboard(true);
                        else
                            CopyAllExtracted();
                }
                else if (e.Control && e.KeyCode == Keys.A)
                    SelectAllExtract();
                else if (e.Control && e.KeyCode == Keys.S)
                    Save();
                else if (e.KeyCode == Keys.Enter)
                {
                    CopyAllExtracted();
                    if (Completed)
                    {
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                }
            }
            else if (e.Control && e.KeyCode == Keys.Z)
                Undo();
            else if (e.Control && e.KeyCode == Keys.C)
                Copy();
            else if (e.Control && e.Shift && e.KeyCode == Keys.S)
                SaveAs();
            else if (e.Control && e.KeyCode == Keys.S)
                Save();
            else if (e.Control && e.KeyCode == Keys.O)
            {
                OpenOcrEditWindow();
                e.SuppressKeyPress = true;
            }
            else if (!e.Control && e.KeyCode == Keys.P)
                SelectTool(DrawTool.Pen);
            else if (!e.Control && e.KeyCode == Keys.L)
                SelectTool(DrawTool.Line);
            else if (!e.Control && e.KeyCode == Keys.H)
                SelectTool(DrawTool.Marker);
            else if (!e.Control && e.KeyCode == Keys.A)
                SelectTool(DrawTool.Arrow);
            else if (!e.Control && e.KeyCode == Keys.R)
                SelectTool(DrawTool.Rect);
            else if (!e.Control && e.KeyCode == Keys.T)
                SelectTool(DrawTool.Text);
            else if (!e.Control && e.KeyCode == Keys.N)
                SelectTool(DrawTool.Number);
            else if (!e.Control && e.KeyCode == Keys.B)
                SelectTool(DrawTool.Blur);

            // Every key that reaches this point has SuppressKeyPress set, so no KeyPress event
            // follows.
            e.SuppressKeyPress = true;
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Discards everything derived from the old rectangle: it cancels OCR, bumps the
        /// generation, and clears hover, picks, the failure mark, the frozen flag, the source
        /// rectangle and the history flag. It disposes both bitmaps, so any markup on the canvas is
        /// lost. With _canvas and _ocr null, the next RestoreMenusAfterGesture re-crops the canvas,
        /// and in extract mode it runs OCR again.
        /// </summary>
        private void InvalidateCropForGeometryChange()
        {
            try
            {
                if (_ocrCts != null)
                    _ocrCts.Cancel();
            }
            catch
            {
            }
            _ocrBusy = false;
            _ocrGeneration++;
            _ocr = null;
            _hoverLine = _hoverWord = -1;
            _selectedWords.Clear();
            _selectedLines.Clear();
            _ocrFailedSelection = Rectangle.Empty;
            _extractMovePending = false;
            _canvasDirty = false;
            _selectionFrozen = false;
            _canvasSourceRect = Rectangle.Empty;
            _historySaved = false;
            if (_canvas != null)
            {
                try
                {
                    _canvas.Dispose();
                }
                catch
                {
                }

                _canvas = null;
            }
            if (_original != null)
            {
                try
                {
                    _original.Dispose();
                }
                catch
                {
                }

                _original = null;
            }
        }
    }
}
