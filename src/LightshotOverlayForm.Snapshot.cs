/*
 * Builds the frozen screen image behind the capture overlay. Per-monitor screenshots are kept as
 * tiles in _tiles, each with a client-space origin. A selection is turned into _original and
 * _canvas either by cropping one tile that fully covers it or by stitching the overlaps from
 * several tiles. Capture methods hide the overlay and its tool chrome, flush the compositor, wait
 * briefly and retry when a grab looks uniformly black, then restore visibility in finally blocks.
 * Other-monitor tiles are grabbed on a thread-pool thread and merged back on the UI thread through
 * BeginInvoke, while the remaining members switch the form to an opaque black display, paint the
 * transparent-key selection view with its hint, and run self-checks that log and return a pass
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;

namespace CaptureToText
{
    internal sealed partial class LightshotOverlayForm : Form
    {
        private void CaptureOtherMonitorTiles()
        {
            // Runs at most once per pending flag: the flag is cleared before anything can fail, so
            // a later call returns early even if resolving monitors throws.
            if (!_otherTilesPending) return;
            _otherTilesPending = false;
            List<MonitorTileRect> specs = null;
            // Any exception while resolving monitor rectangles ends the call silently, with the
            // flag already cleared.
            try { specs = CaptureService.ResolveAllMonitorTiles(); } catch { return; }
            if (specs == null || specs.Count == 0) return;
            // Welke origins hebben we al (mouse-tile)
            List<Point> existing = new List<Point>();
            // Origins are copied on the UI thread into a local list, so the worker never reads
            // _tiles while the UI thread may be changing it.
            try { if (_tiles != null) foreach (var t in _tiles) if (t != null) existing.Add(t.Origin); } catch { }
            // Screen grabs happen off the UI thread; the bitmaps are collected in pending and only
            // handed to _tiles after marshaling back.
            ThreadPool.QueueUserWorkItem(delegate(object _unused)
            {
                int sw = Environment.TickCount;
                List<SnapTile> pending = new List<SnapTile>();
                try
                {
                    foreach (var spec in specs)
                    {
                        bool has = false;
                        // Skips monitors whose origin matches a tile that existed before queueing,
                        // such as the one already grabbed under the mouse.
                        foreach (var o in existing) if (o == spec.ClientOrigin) { has = true; break; }
                        if (has) continue;
                        Bitmap snap = null;
                        try
                        {
                            snap = CaptureService.CaptureRect(spec.ScreenAbs, false);
                            // A null result from the first mode triggers one retry with the other
                            // flag value; a throw leaves this monitor without a tile.
                            if (snap == null) snap = CaptureService.CaptureRect(spec.ScreenAbs, true);
                        }
                        catch { snap = null; }
                        if (snap != null) pending.Add(new SnapTile { Screen = snap, Origin = spec.ClientOrigin });
                    }
                }
                catch { }
                // added is the number of bitmaps grabbed before the duplicate check on the UI
                // thread, so it can exceed the number finally appended.
                int added = pending.Count;
                int ms = Environment.TickCount - sw;
                try
                {
                    // When the form is gone or has no handle, BeginInvoke cannot run, so the
                    // worker disposes every grabbed bitmap itself.
                    if (IsDisposed) { foreach (var p in pending) { try { p.Dispose(); } catch { } } return; }
                    if (!IsHandleCreated) { foreach (var p in pending) { try { p.Dispose(); } catch { } } return; }
                    BeginInvoke(new Action(delegate()
                    {
                        try
                        {
                            // Checked again on the UI thread because the form may close between
                            // queueing and running.
                            if (IsDisposed) { foreach (var p in pending) { try { p.Dispose(); } catch { } } return; }
                            if (_tiles == null) _tiles = new List<SnapTile>();
                            foreach (var snap in pending)
                            {
                                // Tiles added in the meantime, for example by a freeze capture,
                                // take precedence; a grabbed bitmap at an origin already present
                                // is disposed instead of appended.
                                if (TileExistsAt(snap.Origin, snap.Screen != null ? snap.Screen.Size : Size.Empty))
                                { try { snap.Dispose(); } catch { } continue; }
                                _tiles.Add(snap);
                            }
                            Program.Log("sharex-classic other-tiles +" + added + " total=" + _tiles.Count + " " + ms + "ms bg=1");
                            // Invalidate(false) repaints the form without its child controls so
                            // the new tiles show.
                            try { Invalidate(false); } catch { }
                        }
                        catch { foreach (var p in pending) { try { p.Dispose(); } catch { } } }
                    }));
                }
                catch { foreach (var p in pending) { try { p.Dispose(); } catch { } } }
            });
        }

        /// <summary>
        /// Returns true as soon as any non-null tile shares the origin; size does not change the
        /// answer, so equal-size monitors at (0,0) and (1280,0) still count as distinct.
        /// </summary>
        private bool TileExistsAt(Point origin, Size size)
        {
            if (!HasSnapTiles) return false;
            foreach (var t in _tiles)
            {
                if (t == null || t.Screen == null) continue;
                // Alleen hetzelfde monitor-ORIGIN = echt duplicaat. Niet width/height-only:
                // (1280,0) en (0,0) hebben op dual-scherm dezelfde 1280x1024 → ten onrechte overgeslagen.
                if (t.Origin == origin && t.Screen.Width == size.Width && t.Screen.Height == size.Height) return true;
                if (t.Origin == origin) return true;
            }
            return false;
        }

        /// <summary>
        /// Synchronous full rebuild: disposes all existing tiles, grabs every monitor on the
        /// calling thread, and clears _otherTilesPending so the background pass does not run
        /// afterwards.
        /// </summary>
        private void CaptureAllMonitorTiles()
        {
            DisposeAllTiles();
            if (_tiles == null) _tiles = new List<SnapTile>();
            var specs = CaptureService.ResolveAllMonitorTiles(); // TrueColor eerst (ShareX)
            foreach (var spec in specs)
            {
                var snap = CaptureService.CaptureRect(spec.ScreenAbs, false); // CopyFromScreen zelf: TrueColor
                if (snap == null) snap = CaptureService.CaptureRect(spec.ScreenAbs, true);
                // A monitor for which both attempts return null is simply left out.
                if (snap == null) continue;
                _tiles.Add(new SnapTile { Screen = snap, Origin = spec.ClientOrigin });
            }
            _otherTilesPending = false;
        }

        /// <summary>
        /// Returns the first tile in list order whose client bounds contain the whole selection;
        /// selections narrower than 2 pixels never match.
        /// </summary>
        private SnapTile FindTileFullyCovering(Rectangle clientSel)
        {
            if (!HasSnapTiles || clientSel.Width < 2) return null;
            foreach (var t in _tiles)
            {
                if (t == null || t.Screen == null) continue;
                if (t.ClientBounds.Contains(clientSel)) return t;
            }
            return null;
        }

        // ShareX CaptureHelpers.GetRectangleRegion: grootste overlap met het geselecteerde gebied
        private SnapTile FindTileForSelection(Rectangle clientSel)
        {
            // A tile that fully covers the selection is preferred; otherwise the tile with the
            // largest overlap area is chosen.
            var cover = FindTileFullyCovering(clientSel);
            if (cover != null) return cover;
            if (!HasSnapTiles || clientSel.Width < 2) return null;

            SnapTile best = null;
            long bestArea = 0;
            // Center of the selection, e.g. a selection at (100,50) sized 200x100 gives (200,100);
            // it is used for tiles that share no area with the selection.
            Point center = new Point(clientSel.Left + clientSel.Width / 2, clientSel.Top + clientSel.Height / 2);
            foreach (var t in _tiles)
            {
                if (t == null || t.Screen == null) continue;
                long a = IntersectionArea(t.ClientBounds, clientSel);
                // Only a strictly larger overlap replaces best, so ties keep the earlier tile; a
                // tile with zero overlap that still contains the center becomes best without
                // changing bestArea.
                if (a > bestArea) { bestArea = a; best = t; }
                else if (a == 0 && t.ClientBounds.Contains(center)) best = t;
            }
            return best;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // Once the handle exists, live-glass mode without tiles syncs its chrome, and a
            // non-extract session with tiles has its markup chrome built later through
            // BeginInvoke, after handle creation has finished.
            base.OnHandleCreated(e);
            // Alleen Live-glass padding; nooit Layered op snap (blackout).
            try { if (_liveGlass && !HasSnapTiles) SyncLiveGlassChrome(); }
            catch { }
            if (!IsExtractMode && HasSnapTiles && !_markupChromeBuilt)
            {
                try { BeginInvoke(new Action(delegate() { try { EnsureMarkupChrome(); } catch { } })); }
                catch { }
            }
        }

        /// <summary>
        /// Grabs a screen rectangle with the overlay and both chrome windows out of the way. It
        /// returns null for an empty size, for a grab that is still near-uniform black after one
        /// retry, or on an exception.
        /// </summary>
        private Bitmap CaptureCleanRect(Rectangle screenRect)
        {
            if (screenRect.Width < 1 || screenRect.Height < 1) return null;
            int t0 = Environment.TickCount;
            // Records which chrome windows were visible, so that only those are shown again in
            // finally.
            bool tb = _toolChrome != null && _toolChrome.Visible;
            bool ab = _actionChrome != null && _actionChrome.Visible;
            Bitmap snap = null;
            bool hid = false;
            // Opacity is saved and set to 0 before hiding, so restoring it in finally returns the
            // form to its previous look.
            double op = Opacity;
            try
            {
                try { if (_toolChrome != null) _toolChrome.HideChrome(); } catch { }
                try { if (_actionChrome != null) _actionChrome.HideChrome(); } catch { }
                // hid is set only after SW_HIDE, so the finally block re-shows only a window it
                // actually hid.
                try { if (IsHandleCreated) { try { Opacity = 0; } catch { } Native.ShowWindow(Handle, Native.SW_HIDE); hid = true; } }
                catch { }
                // DwmFlush plus a short sleep gives the compositor time to drop the hidden windows
                // before the pixels are copied.
                try { Native.DwmFlush(); } catch { }
                try { Thread.Sleep(8); } catch { }
                int r = 0;
                snap = CaptureService.CaptureRect(screenRect, false);
                // A near-black grab is retried once after a longer wait; r records for the log
                // whether that retry happened.
                if (snap != null && IsNearUniformBlack(snap))
                {
                    r = 1;
                    try { snap.Dispose(); } catch { }
                    snap = null;
                    try { Native.DwmFlush(); } catch { }
                    try { Thread.Sleep(16); } catch { }
                    snap = CaptureService.CaptureRect(screenRect, false);
                }
                // A still-black result is discarded, so callers get null instead of a black image.
                if (snap != null && IsNearUniformBlack(snap))
                {
                    Program.Log("CaptureCleanRect: REJECT pure-black " + screenRect.Width + "x" + screenRect.Height + " retry=" + r + " " + (Environment.TickCount - t0) + "ms");
                    try { snap.Dispose(); } catch { }
                    snap = null;
                }
                else if (snap != null)
                    Program.Log("CaptureCleanRect hide " + screenRect.Width + "x" + screenRect.Height + " avgLuma=" + SampleMeanLuma(snap) + " retry=" + r + " " + (Environment.TickCount - t0) + "ms");
            }
            catch (Exception ex) { Program.Log("CaptureCleanRect: " + ex.Message); try { if (snap != null) snap.Dispose(); } catch { } snap = null; }
            finally
            {
                if (hid) { try { if (IsHandleCreated) Native.ShowWindow(Handle, Native.SW_SHOW); } catch { } try { Opacity = op; } catch { } }
                try
                {
                    // Chrome is re-shown only if it was visible before and menus are not hidden
                    // for a gesture.
                    if (tb && !_menusHiddenForGesture && _toolChrome != null)
                        _toolChrome.EnsureSolidVisible(false);
                    if (ab && !_menusHiddenForGesture && _actionChrome != null)
                        _actionChrome.EnsureSolidVisible(false);
                }
                catch { }
            }
            return snap;
        }

        /// <summary>
        /// Average brightness from a 5x5 grid of pixels at 0, 1/4, 1/2, 3/4 and the last index of
        /// each axis, each sample being (R+G+B)/3 with integer division. For a 101-pixel-wide image
        /// the x positions are 0, 25, 50, 75 and 100. Returns 0 for images under 2x2 or on any
        /// error.
        /// </summary>
        private static int SampleMeanLuma(Bitmap bmp)
        {
            if (bmp == null || bmp.Width < 2 || bmp.Height < 2) return 0;
            try
            {
                long acc = 0; int n = 0;
                for (int iy = 0; iy < 5; iy++)
                {
                    int y = Math.Min(bmp.Height - 1, iy * (bmp.Height - 1) / 4);
                    for (int ix = 0; ix < 5; ix++)
                    {
                        int x = Math.Min(bmp.Width - 1, ix * (bmp.Width - 1) / 4);
                        Color c = bmp.GetPixel(x, y);
                        acc += (c.R + c.G + c.B) / 3;
                        n++;
                    }
                }
                return n > 0 ? (int)(acc / n) : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Produces the frozen canvas for the current selection: first by cropping an existing
        /// tile, otherwise by hiding the overlay, grabbing the area under the selection, storing it
        /// as a tile and cropping again.
        /// </summary>
        private void ExitLiveGlassToFreezePaint()
        {
            // Nothing to do when the canvas is already frozen for exactly this selection and has
            // its size.
            if (_canvas != null && _selectionFrozen &&
                _canvasSourceRect == _selection &&
                _canvas.Width == _selection.Width && _canvas.Height == _selection.Height)
                return;
            try
            {
                int t0 = Environment.TickCount;
                // Selections under 2x2 are left alone.
                if (_selection.Width < 2 || _selection.Height < 2) return;

                // Snapshot dekt de selectie al: direct bijsnijden.
                if (HasSnapTiles && FreezeCacheCoversSelection() && CropCanvasFromScreenSnapshot())
                {
                    Program.Log("sharex-freeze crop " + _canvas.Width + "x" + _canvas.Height +
                        " avgLuma=" + TestFrozenCanvasAvgLuma() + " " + (Environment.TickCount - t0) + "ms src=snapshot");
                    try { Invalidate(); Update(); } catch { }
                    return;
                }

                // Geen snapshot onder selectie: eerst onder overlay (ShareX).
                Rectangle screenRect;
                // If conversion to screen coordinates throws, the selection is taken as relative
                // to the virtual screen's top-left corner.
                try { screenRect = RectangleToScreen(_selection); }
                catch
                {
                    var vs = CaptureService.VirtualScreen;
                    screenRect = new Rectangle(vs.Left + _selection.Left, vs.Top + _selection.Top, _selection.Width, _selection.Height);
                }
                Point tileOffset;
                // The returned rectangle is what gets grabbed, and tileOffset becomes the origin
                // under which the grab is stored as a tile.
                var captureRect = CaptureService.ResolveFreezeScreenRect(screenRect, out tileOffset);
                // ShareX CaptureHelpers.CaptureRectangle: createOverlayWindow = false
                // (TransparencyKey/LWA overlay → niets / pure zwart; Snipping Tool fout).
                try
                {
                    Point sorigin = PointToScreen(Point.Empty);
                    Rectangle sv = CaptureService.VirtualScreen;
                    // When the client origin is not at the virtual-screen corner, the tile origin
                    // is recomputed relative to the client origin, e.g. a grab at (1280,0) with
                    // the client at (1280,0) gives (0,0).
                    if (sorigin.X != sv.X || sorigin.Y != sv.Y)
                        tileOffset = new Point(captureRect.X - sorigin.X, captureRect.Y - sorigin.Y);
                }
                catch { }
                bool hid = false;
                try
                {
                    if (IsHandleCreated)
                    {
                        // Unlike CaptureCleanRect, opacity is not touched here; the display is
                        // reset by ApplyShareXClassicDisplay once the window is shown again.
                        Native.ShowWindow(Handle, Native.SW_HIDE);
                        hid = true;
                    }
                    try { if (_toolChrome != null) _toolChrome.HideChrome(); } catch { }
                    try { if (_actionChrome != null) _actionChrome.HideChrome(); } catch { }
                    try { Native.DwmFlush(); } catch { }
                    try { Thread.Sleep(12); } catch { }
                    Bitmap snap = CaptureService.CaptureRect(captureRect, false);
                    // Same near-black retry as CaptureCleanRect with longer waits; after it, only
                    // a null grab falls back to the other capture mode, and a black-looking grab
                    // is kept.
                    if (snap != null && IsNearUniformBlack(snap))
                    {
                        try { snap.Dispose(); } catch { }
                        snap = null;
                        try { Native.DwmFlush(); } catch { }
                        try { Thread.Sleep(20); } catch { }
                        snap = CaptureService.CaptureRect(captureRect, false);
                    }
                    if (snap == null)
                        snap = CaptureService.CaptureRect(captureRect, true);
                    // The grab replaces any tile with the same origin, so the following crop reads
                    // fresh pixels.
                    if (snap != null) UpsertTile(snap, tileOffset);
                }
                finally
                {
                    if (hid)
                    {
                        try { Native.ShowWindow(Handle, Native.SW_SHOW); } catch { }
                        ApplyShareXClassicDisplay();
                    }
                    try { if (!_menusHiddenForGesture) { if (_toolChrome != null) _toolChrome.EnsureSolidVisible(false); if (_actionChrome != null) _actionChrome.EnsureSolidVisible(false); } } catch { }
                }

                // Succeeds only if some tile now fully contains the selection; otherwise the
                // failure is logged and the canvas is left as it was.
                if (CropCanvasFromScreenSnapshot())
                {
                    var cover2 = FindTileFullyCovering(_selection);
                    Program.Log("sharex-freeze resnap+crop " + _canvas.Width + "x" + _canvas.Height +
                        " avgLuma=" + TestFrozenCanvasAvgLuma() + " origin=" +
                        (cover2 != null ? cover2.Origin.X + "," + cover2.Origin.Y : "?") + " " + (Environment.TickCount - t0) + "ms");
                    try { Invalidate(); Update(); } catch { }
                    return;
                }
                Program.Log("sharex-freeze failed " + (Environment.TickCount - t0) + "ms");
            }
            catch (Exception ex) { Program.Log("sharex-freeze: " + ex.Message); }
        }

        /// <summary>
        /// Replaces the first tile at the same origin, disposing the old one, or else appends; the
        /// list takes over snap.
        /// </summary>
        private void UpsertTile(Bitmap snap, Point origin)
        {
            if (snap == null) return;
            if (_tiles == null) _tiles = new List<SnapTile>();
            for (int i = 0; i < _tiles.Count; i++)
            {
                var t = _tiles[i];
                if (t != null && t.Origin == origin)
                {
                    t.Dispose();
                    _tiles[i] = new SnapTile { Screen = snap, Origin = origin };
                    return;
                }
            }
            _tiles.Add(new SnapTile { Screen = snap, Origin = origin });
        }

        private bool CropCanvasFromScreenSnapshot() { return CropCanvasFromScreenSnapshot(true); }

        /// <summary>
        /// Copies the selection out of one tile that fully covers it into _original and _canvas and
        /// resets edit state; returns false without touching them if no tile covers it.
        /// </summary>
        private bool CropCanvasFromScreenSnapshot(bool lockGeometry)
        {
            if (_selection.Width < 2) return false;

            // ShareX: geselecteerd rechthoek kopieert van het onder gelegen beeld per monitor.
            SnapTile tile = FindTileFullyCovering(_selection);
            if (tile == null || tile.Screen == null) return false;

            Rectangle crop = _selection;
            // Client coordinates become tile pixel coordinates: a selection at (1300,100) on a
            // tile at origin (1280,0) crops from (20,100).
            crop.Offset(-tile.Origin.X, -tile.Origin.Y);
            crop.Intersect(new Rectangle(0, 0, tile.Screen.Width, tile.Screen.Height));
            // A crop clipped by the bitmap edge is rejected, rather than producing a canvas
            // smaller than the selection.
            if (crop.Width != _selection.Width || crop.Height != _selection.Height)
            {
                Program.Log("CropCanvas partial/miss crop=" + crop.Width + "x" + crop.Height +
                    " need=" + _selection.Width + "x" + _selection.Height +
                    " origin=" + tile.Origin.X + "," + tile.Origin.Y);
                return false;
            }

            try
            {
                if (_original != null) try { _original.Dispose(); } catch { }
                if (_canvas != null) try { _canvas.Dispose(); } catch { }
                // _original keeps the untouched crop, and _canvas is a separate clone that edits
                // draw on.
                _original = tile.Screen.Clone(crop, PixelFormat.Format32bppArgb);
                _canvas = (Bitmap)_original.Clone();
                _canvasSourceRect = _selection;
                // lockGeometry decides whether the selection counts as frozen; the parameterless
                // overload passes true.
                _selectionFrozen = lockGeometry;
                _canvasDirty = false;
                _editSeq++;
                ClearProductBase();
                _productLevel = 0;
                ApplyShareXClassicDisplay();
                return true;
            }
            catch (Exception ex)
            {
                Program.Log("CropCanvasFromScreenSnapshot: " + ex.Message);
                return false;
            }
        }

        // Selectie over meerdere tegels: stapel deels-overlappingen i.p.v. faken uit één deel.
        private bool CropCanvasFromTilesStitched()
        {
            // Builds the canvas from every tile that overlaps the selection, drawing each overlap
            // at its offset within a black bitmap the size of the selection; areas no tile covers
            // stay black.
            if (_selection.Width < 2 || !HasSnapTiles) return false;
            try
            {
                var outBmp = new Bitmap(_selection.Width, _selection.Height, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(outBmp))
                {
                    g.Clear(Color.Black);
                    // SourceCopy writes tile pixels as they are, alpha included, instead of
                    // blending them over the black fill.
                    g.CompositingMode = CompositingMode.SourceCopy;
                    int drew = 0;
                    foreach (var t in _tiles)
                    {
                        if (t == null || t.Screen == null) continue;
                        Rectangle ov = Rectangle.Intersect(t.ClientBounds, _selection);
                        if (ov.Width < 1 || ov.Height < 1) continue;
                        Rectangle crop = ov;
                        crop.Offset(-t.Origin.X, -t.Origin.Y);
                        crop.Intersect(new Rectangle(0, 0, t.Screen.Width, t.Screen.Height));
                        if (crop.Width < 1 || crop.Height < 1) continue;
                        // dest places each piece relative to the selection: an overlap starting at
                        // (1280,200) in a selection at (1200,150) lands at (80,50).
                        Rectangle dest = new Rectangle(ov.X - _selection.X, ov.Y - _selection.Y, crop.Width, crop.Height);
                        g.DrawImage(t.Screen, dest, crop, GraphicsUnit.Pixel);
                        drew++;
                    }
                    // If no tile overlapped, the bitmap is freed and the current canvas is kept.
                    if (drew == 0) { outBmp.Dispose(); return false; }
                }
                if (_original != null) try { _original.Dispose(); } catch { }
                if (_canvas != null) try { _canvas.Dispose(); } catch { }
                _original = outBmp;
                _canvas = (Bitmap)_original.Clone();
                _canvasSourceRect = _selection;
                // Stitched results are always marked frozen.
                _selectionFrozen = true;
                _canvasDirty = false;
                _editSeq++;
                ClearProductBase();
                _productLevel = 0;
                ApplyShareXClassicDisplay();
                return true;
            }
            catch (Exception ex) { Program.Log("CropCanvas stitch: " + ex.Message); return false; }
        }

        private void BuildDimmedCanvas()
        {
            // ShareX classic: canvas direct uit snapshot
        }

        /// <summary>ShareX CaptureForm.ShowForm: TransparencyKey=Empty, Opacity=1 (nooit blind-black chroma).</summary>
        private void ApplyShareXClassicDisplay()
        {
            _liveGlass = false;
            _softFreezeDim = false;
            try { TransparencyKey = Color.Empty; } catch { }
            BackColor = Color.Black;
            try { Opacity = 1; } catch { }
            // The Opaque style tells WinForms the form paints its whole area itself, so no
            // background erase runs before painting.
            try { SetStyle(ControlStyles.Opaque, true); UpdateStyles(); } catch { }
        }

        private void InvalidateCleanCache()
        {
            // Disposes the cached bitmap and clears the rectangle it was made for.
            if (_cleanCache != null) { try { _cleanCache.Dispose(); } catch { } _cleanCache = null; }
            _cleanCacheSel = Rectangle.Empty;
        }

        /// <summary>
        /// Prepares the frozen canvas ahead of time for selections of at least 5x5, skipping when
        /// the canvas already matches the selection; it only crops existing tiles and never grabs
        /// the screen, and any failure is ignored.
        /// </summary>
        private void ScheduleEagerCleanCache()
        {
            if (_selection.Width < 5 || _selection.Height < 5) return;
            if (_selectionFrozen && _canvas != null && _canvasSourceRect == _selection) return;
            try { CropCanvasFromScreenSnapshot(); }
            catch { }
        }

        private bool FreezeCacheCoversSelection()
        {
            return FindTileFullyCovering(_selection) != null;
        }

        private bool TryBuildCanvasFromSelectionUnderlay()
        {
            // Single-tile crop first, then stitching across tiles.
            if (CropCanvasFromScreenSnapshot()) return true;
            return CropCanvasFromTilesStitched();
        }

        /// <summary>
        /// Samples the same 5x5 grid as SampleMeanLuma and reports black only when all three tests
        /// hold: mean below 10, standard deviation below 3, and at least 95% of samples with every
        /// channel under 28. Images under 4x4 count as black, while a sampling error counts as not
        /// black.
        /// </summary>
        private static bool IsNearUniformBlack(Bitmap bmp)
        {
            if (bmp == null || bmp.Width < 4 || bmp.Height < 4) return true;
            try
            {
                int black = 0, n = 0;
                double sum = 0, sumSq = 0;
                for (int iy = 0; iy < 5; iy++)
                {
                    int y = Math.Min(bmp.Height - 1, iy * (bmp.Height - 1) / 4);
                    for (int ix = 0; ix < 5; ix++)
                    {
                        int x = Math.Min(bmp.Width - 1, ix * (bmp.Width - 1) / 4);
                        Color c = bmp.GetPixel(x, y);
                        double v = (c.R + c.G + c.B) / 3.0;
                        sum += v;
                        sumSq += v * v;
                        n++;
                        if (c.R < 28 && c.G < 28 && c.B < 28) black++;
                    }
                }
                if (n == 0) return true;
                double mean = sum / n;
                // Variance is the mean of squares minus the square of the mean; rounding can make
                // it slightly negative, hence the clamp.
                double var = sumSq / n - mean * mean;
                if (var < 0) var = 0;
                double sd = Math.Sqrt(var);
                // With 25 samples, the 95% test needs 24 or 25 black ones, since 24*100/25 = 96
                // and 23*100/25 = 92.
                return mean < 10 && sd < 3 && black * 100 / n >= 95;
            }
            catch { return false; }
        }

        /// <summary>
        /// Switches to the opaque black display and repaints while keeping existing tiles, then
        /// logs the reason and tile count.
        /// </summary>
        private void ForceOpaqueFallback(string why)
        {
            _liveGlass = false;
            try { TransparencyKey = Color.Empty; } catch { }
            ApplyShareXClassicDisplay();
            try { Invalidate(); } catch { }
            Program.Log("sharex fail-safe(" + why + "): classic display kept tiles=" + (_tiles != null ? _tiles.Count : 0) +
                " op=" + Opacity);
        }
        /// <summary>
        /// Self-check after forcing the fallback: passes if snapshot tiles exist and opacity is at
        /// least 0.99, or if there are no tiles and the background is not dark; because the
        /// fallback sets a black background, the no-tile case returns false.
        /// </summary>
        public bool TestFailSafeStaysLiveNotBlack() { try {
            bool hadSnapBefore = HasSnapTiles;
            ForceOpaqueFallback("selftest-r1");
            // DoEvents lets pending messages run before the state is read.
            Application.DoEvents();
            bool hasSnap = HasSnapTiles;
            bool opaque = Opacity >= 0.99;
            bool darkBg = this.BackColor.R < 20 && this.BackColor.G < 20 && this.BackColor.B < 20;
            bool noOrphan = hasSnap || !darkBg;
            bool stateOk = hasSnap ? opaque : !darkBg;
            Program.Log("fail-safe-selftest classic hadSnapBefore=" + hadSnapBefore + " hasSnap=" + hasSnap +
                " tiles=" + (_tiles != null ? _tiles.Count : 0) + " op=" + Opacity + " darkBg=" + darkBg + " noOrphan=" + noOrphan + " stateOk=" + stateOk);
            return noOrphan && stateOk;
        } catch (Exception ex) { Program.Log("fail-safe-selftest: " + ex.Message); return false; } }

        /// <summary>
        /// Self-check: ensures a selection exists, builds the menus, selects the pen tool, and
        /// passes only if a canvas exists, the pen is active, tiles exist and the form is opaque.
        /// </summary>
        public bool TestSelectToolNoBlackout() { try {
            if (_selection.Width < 5)
            {
                var wa = Screen.PrimaryScreen.WorkingArea;
                var vs = CaptureService.VirtualScreen;
                // A 400x280 box placed 80 pixels into the primary working area, converted to
                // virtual-screen-relative client coordinates and kept at least 40 pixels from the
                // client edge.
                TestSetSelection(new Rectangle(Math.Max(40, wa.Left - vs.Left + 80), Math.Max(40, wa.Top - vs.Top + 80), 400, 280));
            }
            EnsureMarkupChrome();
            EnsureOpaqueChromeForMenus();
            PositionMenus();
            Application.DoEvents();
            SelectTool(DrawTool.Pen);
            Application.DoEvents();
            bool ok = _canvas != null && _tool.HasValue && _tool.Value == DrawTool.Pen && HasSnapTiles && Opacity >= 0.99;
            Program.Log("select-tool-no-blackout ok=" + ok + " canvas=" + (_canvas != null) + " tool=" + _tool +
                " tiles=" + (_tiles != null ? _tiles.Count : 0) + " op=" + Opacity);
            return ok;
        } catch (Exception ex) { Program.Log("select-tool-no-blackout: " + ex.Message); return false; } }

        /// <summary>
        /// Passes only if snapshot tiles exist after pending messages have been processed.
        /// </summary>
        public bool TestOutsideNotPureBlack() { try {
            Application.DoEvents();
            bool ok = HasSnapTiles;
            Program.Log("outside-not-black classic tiles=" + (_tiles != null ? _tiles.Count : 0) + " ok=" + ok);
            return ok;
        } catch (Exception ex) { Program.Log("outside-not-black: " + ex.Message); return false; } }

        /// <summary>
        /// With tiles present it always ends live-glass mode by switching to the opaque display;
        /// otherwise it does nothing.
        /// </summary>
        private void SyncLiveGlassChrome()
        {
            // ShareX: geen chroma. Alleen tiles → classic display.
            if (HasSnapTiles) ApplyShareXClassicDisplay();
        }

        /// <summary>
        /// Detaches any window region so the whole form shows again, then disposes the old Region.
        /// </summary>
        private void ClearLiveGlassRegionHole()
        {
            try
            {
                if (Region != null)
                {
                    Region old = Region;
                    Region = null;
                    try { old.Dispose(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Paints the live view: the client area is cleared to the transparency-key color,
        /// everything outside the selection is filled black, and the border, handles or corners,
        /// size label and hint are drawn on top. Without a selection the whole area is black and
        /// only the hint is drawn.
        /// </summary>
        private void PaintLiveGlass(Graphics g)
        {
            SyncLiveGlassChrome();
            // SourceCopy makes the key color replace pixels exactly rather than blend with them.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.Clear(LiveTransparentKey);
            if (_selection.Width < 2)
            {
                using (var black = new SolidBrush(Color.Black))
                    g.FillRectangle(black, ClientRectangle);
                try { DrawCaptureHint(g); } catch { }
                return;
            }
            // Alleen buiten de selectie zwart; binnen blijft de chroma-key.
            using (var black = new SolidBrush(Color.Black))
            {
                int cw = ClientSize.Width;
                int ch = ClientSize.Height;
                Rectangle sel = _selection;
                // Four bands: full-width strips above and below, then left and right strips only
                // as tall as the selection, so no area is filled twice.
                if (sel.Top > 0) g.FillRectangle(black, 0, 0, cw, sel.Top);
                if (sel.Bottom < ch) g.FillRectangle(black, 0, sel.Bottom, cw, ch - sel.Bottom);
                if (sel.Left > 0 && sel.Height > 0) g.FillRectangle(black, 0, sel.Top, sel.Left, sel.Height);
                if (sel.Right < cw && sel.Height > 0) g.FillRectangle(black, sel.Right, sel.Top, cw - sel.Right, sel.Height);
            }
            // Overlays switch back to blending so borders and text draw anti-aliased.
            g.CompositingMode = CompositingMode.SourceOver;
            // During GIF recording a thick recording-colored border and its corners replace the
            // usual selection frame.
            if (_gifRecording)
            {
                using (var pen = new Pen(GifRecBorder, 3.5f))
                    g.DrawRectangle(pen, _selection);
                DrawLCorners(g, _selection, GifRecBorder, GifRecAccent);
            }
            else
            {
                DrawSelectionBorder(g);
                // Handles appear only once the selection is frozen; while the selection is not
                // frozen, corner marks are drawn instead.
                if (_selectionFrozen) DrawHandles(g);
                else DrawLCorners(g, _selection);
            }
            try { DrawSize(g); } catch { }
            try { if (_selecting) DrawCaptureHint(g); } catch { }
        }

        /// <summary>
        /// Draws a centered hint banner at 12% of a monitor's height, only when there is no
        /// selection or while selecting, and never during GIF recording.
        /// </summary>
        private void DrawCaptureHint(Graphics g)
        {
            if (g == null || _gifRecording) return;
            bool noSel = _selection.Width < 2 || _selection.Height < 2;
            if (!noSel && !_selecting) return;
            string line = I18n.T("capture_drag_hint");
            // An empty result or one equal to the key is treated as missing, and the next source
            // is tried, ending with a fixed English string.
            if (string.IsNullOrEmpty(line) || line == "capture_drag_hint") line = I18n.T("live_overlay_hint");
            if (string.IsNullOrEmpty(line) || line == "live_overlay_hint") line = "Drag to select · Esc cancel";
            Font f = null;
            // Font choice falls back from the pad font to the UI font and then to the system
            // default.
            try { if (UiTheme.IsFontUsable(UiTheme.OcrPad)) f = UiTheme.OcrPad; else if (UiTheme.IsFontUsable(UiTheme.Ui)) f = UiTheme.Ui; else f = SystemFonts.DefaultFont; }
            catch { f = SystemFonts.DefaultFont; }
            if (f == null) return;
            try { g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit; } catch { }
            Rectangle client = ClientRectangle;
            Screen scr;
            Point so;
            try
            {
                Screen cur = Screen.FromPoint(Control.MousePosition) ?? Screen.PrimaryScreen;
                Screen pri = Screen.PrimaryScreen;
                // With no selection the hint goes on the primary screen; otherwise it goes on the
                // screen under the mouse.
                scr = noSel ? pri : (cur != null ? cur : pri);
                if (scr == null) scr = Screen.PrimaryScreen;
                // Screen bounds are turned into client coordinates; a result under 80x40, or any
                // error, uses the whole client area instead.
                so = PointToClient(scr.Bounds.Location);
                client = new Rectangle(so, scr.Bounds.Size);
                if (client.Width < 80 || client.Height < 40)
                    client = ClientRectangle;
            }
            catch { client = ClientRectangle; }
            SizeF sz = g.MeasureString(line, f);
            // x centers the text and is clamped to 8 pixels inside the left edge, e.g. 900-wide
            // text on an 800-wide screen starts at 8 rather than -50.
            float x = client.Left + (client.Width - sz.Width) / 2f;
            float y = client.Top + client.Height * 0.12f;
            if (x < client.Left + 8) x = client.Left + 8;
            if (y < client.Top + 8) y = client.Top + 8;
            // The caller's compositing mode is saved and restored because PaintLiveGlass may call
            // this while still in SourceCopy.
            var prev = g.CompositingMode;
            g.CompositingMode = CompositingMode.SourceOver;
            using (var bg = new SolidBrush(Color.FromArgb(210, 20, 20, 24)))
            using (var fg = new SolidBrush(Color.FromArgb(240, 255, 255, 255)))
            {
                // A semi-transparent dark box, padded 8 pixels horizontally and 4 vertically, sits
                // behind the text.
                g.FillRectangle(bg, x - 8, y - 4, sz.Width + 16, sz.Height + 8);
                g.DrawString(line, f, fg, x, y);
            }
            g.CompositingMode = prev;
        }
    }
}
