/*
 * Builds a full-screen, borderless, topmost overlay over the whole virtual screen. It captures
 * every monitor into bitmap tiles before the form is shown, so the overlay opens on real pixels.
 * The fields hold the state for selecting a region, drawing on it, OCR line and word picking, and
 * the floating tool and action chrome. Many of them are reset or read by members defined elsewhere
 * in the partial class. The public Test* members drive that chrome and selection state directly
 * and report on it through plain values, strings and booleans. They swallow exceptions and return
 * false, -1 or an empty string instead of throwing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

namespace CaptureToText
{
    internal sealed partial class LightshotOverlayForm : Form
    {
        internal const string GoogleLensUrl = "https://lens.google.com/upload";
        const int MenuGap = 6;
        const int MenuInsetInside = 10;
        const int ChromeRadius = 12;
        const float SelPenWidth = 1f;
        const DashStyle SelPenDash = DashStyle.Solid;
        const float SelOutlineWidth = 1f;
        const DashStyle SelOutlineDash = DashStyle.Solid;
        static readonly Color ChromeBack = Color.FromArgb(255, 244, 245, 247);
        static readonly Color ChromeInk = Color.FromArgb(255, 52, 56, 64);
        static readonly Color ChromeActive = Color.FromArgb(255, 206, 224, 255);
        static readonly Color SelPenColor = Color.FromArgb(255, 255, 255, 255);
        /// <summary>
        /// Semi-transparent black (alpha 170) drawn alongside the white selection pen.
        /// </summary>
        static readonly Color SelOutlineColor = Color.FromArgb(170, 0, 0, 0);
        static readonly Color ExtractPurple = Color.FromArgb(255, 140, 82, 255);
        static readonly Color ExtractFill = Color.FromArgb(40, 140, 82, 255);
        static readonly Color ExtractHover = Color.FromArgb(90, 140, 82, 255);
        static readonly Color ExtractSelected = Color.FromArgb(130, 140, 82, 255);
        static readonly Color GifRecBorder = Color.FromArgb(255, 235, 40, 40);
        static readonly Color GifRecAccent = Color.FromArgb(255, 255, 140, 140);
        /// <summary>
        /// Shared static brush with alpha 110, so it darkens whatever is under it without hiding
        /// it.
        /// </summary>
        static readonly SolidBrush TileDimBrush = new SolidBrush(Color.FromArgb(110, 0, 0, 0));
        static readonly Color LiveTransparentKey = Color.FromArgb(255, 255, 0, 255);

        /// <summary>
        /// Cleared at the end of every capture path below, so after construction no further tiles
        /// are awaited.
        /// </summary>
        bool _otherTilesPending;
        /// <summary>
        /// Starts false in the constructor; TestIsLiveGlass reports it only when there are no snap
        /// tiles.
        /// </summary>
        bool _liveGlass;
        /// <summary>
        /// Null-safe check; the constructor throws if this is false after capturing, so a
        /// constructed form always starts with at least one tile.
        /// </summary>
        bool HasSnapTiles { get { return _tiles != null && _tiles.Count > 0; } }
        Bitmap _original;
        Bitmap _canvas;
        /// <summary>
        /// One entry per captured monitor, in the order CaptureService.ResolveAllMonitorTiles
        /// returned them; owned and disposed by DisposeAllTiles.
        /// </summary>
        System.Collections.Generic.List<SnapTile> _tiles = new System.Collections.Generic.List<SnapTile>();
        Panel _toolRail;
        Panel _actionBar;
        Panel _sharePanel;
        Panel _extractBar;
        Label _extractStatus;
        OverlayChromeForm _toolChrome;
        OverlayChromeForm _actionChrome;
        bool _chromeDensityLocked;
        bool _chromeColorsSolid;
        int _restoreMenusBusy;
        int _lastRestoreMenusTick;
        readonly System.Windows.Forms.ToolTip _tips = new ToolTip();
        /// <summary>
        /// Bitmap snapshots pushed for undo; the stack holds the images themselves.
        /// </summary>
        readonly System.Collections.Generic.Stack<Bitmap> _undo = new System.Collections.Generic.Stack<Bitmap>();
        Rectangle _selection;
        Point _start;
        Point _last;
        Rectangle _startSelection;
        bool _selecting;
        bool _moving;
        readonly System.Collections.Generic.Dictionary<DrawTool, Button> _toolButtons = new System.Collections.Generic.Dictionary<DrawTool, Button>();
        readonly System.Collections.Generic.List<Bitmap> _icons = new System.Collections.Generic.List<Bitmap>();
        bool _drawing;
        Point _drawPreview;
        bool _selectionFrozen;
        bool _historySaved;
        bool _extractChromeBuilt;
        bool _markupChromeBuilt;
        bool _menusHiddenForGesture;
        Bitmap _cleanCache;
        Rectangle _cleanCacheSel;
        bool _cleanCacheBusy;
        bool _chromeHostsPrewarmed;
        bool _chromeZOrderPrimed;
        int _railBtnSize;
        int _actionBtnW;
        int _actionBtnH;
        int _iconPx;
        /// <summary>
        /// Handle indexes start at two different negative values, so "no resize handle" and "no
        /// hover handle" are distinct sentinels from the start.
        /// </summary>
        int _resizeHandle = -1;
        int _hoverHandle = -2;
        ContextMenuStrip _thicknessMenu;
        Rectangle _lastToolScreen;
        Rectangle _lastActionScreen;
        Rectangle _lastInFormTool;
        Rectangle _lastInFormAction;
        Size _cachedActionPrefer;
        Color _thicknessMenuInk;
        SelectionEditSurface _editSurface;
        readonly Font _sizeFont = UiTheme.Badge;
        FlowLayoutPanel _actionFlow;
        Button _btnCopyAll;
        Button _btnCopySel;
        Button _btnExtractNotepad;
        Button _btnToMarkup;
        Button _btnExtractClose;

        /// <summary>
        /// Default ink is an opaque red, and the default stroke thickness is 3.
        /// </summary>
        Color _color = Color.FromArgb(238, 45, 64);
        int _thickness = 3;
        DrawTool? _tool;
        int _textSizeLevel;
        int _productLevel;
        Bitmap _productBase;
        /// <summary>
        /// Starts at -1, unlike _editSeq, which starts at 0, so the two never begin equal.
        /// </summary>
        int _productSeq = -1;
        int _editSeq;
        /// <summary>
        /// Numbering starts at 1.
        /// </summary>
        int _number = 1;

        OverlayMode _mode;
        OcrResultDetail _ocr;
        /// <summary>
        /// For the hover and anchor indexes below, -1 means no line or word.
        /// </summary>
        int _hoverLine = -1;
        int _lineAnchor = -1;
        readonly System.Collections.Generic.HashSet<int> _selectedLines =
            new System.Collections.Generic.HashSet<int>();
        readonly System.Collections.Generic.HashSet<int> _selectedWords =
            new System.Collections.Generic.HashSet<int>();
        bool _wordDragging;
        Point _wordDragStart;
        int _wordAnchor = -1;
        int _hoverWord = -1;
        /// <summary>
        /// Volatile, so a write on one thread is seen by reads on another without a lock.
        /// </summary>
        volatile bool _ocrBusy;
        /// <summary>
        /// Cancellation source for the running OCR work; replaced per run by code elsewhere in the
        /// class.
        /// </summary>
        System.Threading.CancellationTokenSource _ocrCts;
        Button _btnMaskPii;
        /// <summary>
        /// Pens and brushes are created once per form and reused on every paint, rather than
        /// allocated inside paint handlers.
        /// </summary>
        readonly SolidBrush _extractSelectedBrush = new SolidBrush(ExtractSelected);
        readonly Pen _selectionPen = new Pen(SelPenColor, SelPenWidth) { DashStyle = SelPenDash };
        readonly Pen _selectionOutlinePen = new Pen(SelOutlineColor, SelOutlineWidth) { DashStyle = SelOutlineDash };
        readonly Pen _extractSelPen = new Pen(ExtractPurple, 2f) { DashStyle = DashStyle.Dash };
        readonly Pen _extractLinePen = new Pen(ExtractPurple, 1.5f);
        readonly SolidBrush _extractFill = new SolidBrush(ExtractFill);
        readonly SolidBrush _extractHoverBrush = new SolidBrush(ExtractHover);
        readonly Pen _handlePen = new Pen(Color.Black, 1.5f);
        readonly SolidBrush _handleBrush = new SolidBrush(Color.White);
        readonly SolidBrush _sizeBg = new SolidBrush(Color.FromArgb(220, 0, 0, 0));
        readonly SolidBrush _sizeFg = new SolidBrush(Color.White);
        Size _actionPreferred = Size.Empty;
        bool _canvasDirty;
        Rectangle _canvasSourceRect;
        bool _ocrFailShown;
        Rectangle _ocrFailedSelection;
        bool _wordCopyOnMouseUpOnly;
        int _ocrGeneration;
        Point _moveOrigin;
        bool _extractMovePending;
        string _extractedText;
        bool _gifRecording;
        string _gifStatusText = "";
        bool _softFreezeDim;

        public bool Completed { get; private set; }
        public string SavedPath { get; private set; }
        public string ExtractedText { get { return _extractedText; } }
        public string LastStatus { get; private set; }


        public OverlayMode Mode { get { return _mode; } }

        /// <summary>
        /// Widths under 2 collapse the selection to Rectangle.Empty, while height is not checked.
        /// Invalidate and Update are wrapped so that a repaint failure does not escape to the
        /// caller.
        /// </summary>
        public void TestSetSelection(Rectangle clientSelection)
        {
            _selection = clientSelection;
            if (_selection.Width < 2)
            {
                _selection = Rectangle.Empty;
            }
            SyncLiveGlassChrome();
            try
            {
                Invalidate();
                Update();
            }
            catch { }
        }

        public bool TestIsSelectionFrozen()
        {
            return _selectionFrozen;
        }

        public Rectangle TestSelectionRect()
        {
            return _selection;
        }

        public int TestHitHandleAt(Point p)
        {
            return HitHandle(p);
        }

        public void TestRestoreMenus()
        {
            RestoreMenusAfterGesture();
        }

        /// <summary>
        /// Seeds _startSelection with the current selection, so ResizeSelection works from the
        /// rectangle as it stands now.
        /// </summary>
        public void TestResizeFromHandle(int handle, Point to)
        {
            _startSelection = _selection;
            ResizeSelection(handle, to);
        }

        /// <summary>
        /// Forces the markup chrome into existence, makes it visible and positions it, then pumps
        /// messages so layout settles. Opacity is returned even if any of those steps threw.
        /// </summary>
        public double TestShowMenusAndGetOpacity()
        {
            try
            {
                EnsureMarkupChrome();
                EnsureOpaqueChromeForMenus();
                if (_toolRail != null) _toolRail.Visible = true;
                if (_actionBar != null) _actionBar.Visible = true;
                SolidifyChromeBackColors();
                PositionMenus();
                Application.DoEvents();
            }
            catch { }
            return Opacity;
        }

        /// <summary>
        /// Success needs the freeze to report true and the canvas to match the selection exactly.
        /// For example, a 300x200 selection must yield a 300x200 canvas. Opacity is forced to 1
        /// first, so the check sees a fully opaque overlay.
        /// </summary>
        public bool TestForceFreezeForSelftest()
        {
            try
            {
                if (!FreezeSelection()) return false;
                try { Opacity = 1d; } catch { }
                SolidifyChromeBackColors();
                try
                {
                    Invalidate();
                    Update();
                }
                catch { }
                Application.DoEvents();
                return _canvas != null && _selectionFrozen &&
                    _canvas.Width == _selection.Width && _canvas.Height == _selection.Height;
            }
            catch
            {
                return false;
            }
        }

        public bool TestSaveFrozenCanvas(string path)
        {
            try
            {
                // Refuses to save when there is no canvas or the selection is narrower than 2
                // pixels, the same width rule TestSetSelection applies.
                if (_canvas == null || _selection.Width < 2) return false;
                _canvas.Save(path, ImageFormat.Png);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Samples a 5x5 grid of 25 points that includes all four corners. With a width of 101,
        /// col*(100)/4 gives x = 0, 25, 50, 75, 100. Each sample's luma is the integer mean of R, G
        /// and B, and the result is the mean over the samples, or -1 when there is no canvas or
        /// reading fails.
        /// </summary>
        public int TestFrozenCanvasAvgLuma()
        {
            try
            {
                if (_canvas == null) return -1;
                long sum = 0;
                int samples = 0;
                for (int row = 0; row < 5; row++)
                {
                    for (int col = 0; col < 5; col++)
                    {
                        int x = Math.Min(_canvas.Width - 1, col * (_canvas.Width - 1) / 4);
                        int y = Math.Min(_canvas.Height - 1, row * (_canvas.Height - 1) / 4);
                        Color px = _canvas.GetPixel(x, y);
                        sum += (px.R + px.G + px.B) / 3;
                        samples++;
                    }
                }
                return samples > 0 ? (int)(sum / samples) : -1;
            }
            catch
            {
                return -1;
            }
        }

        public bool TestIsLiveGlass()
        {
            return _liveGlass && !HasSnapTiles;
        }

        /// <summary>
        /// Passes only if clicking the Pen tool button switches _tool to Pen. It returns false when
        /// the button does not exist, for example if the markup chrome was never built.
        /// </summary>
        public bool TestClickFirstActionButton()
        {
            try
            {
                EnsureMarkupChrome();
                EnsureOpaqueChromeForMenus();
                PositionMenus();
                Application.DoEvents();
                Button pen = null;
                if (_toolButtons != null && _toolButtons.ContainsKey(DrawTool.Pen))
                {
                    pen = _toolButtons[DrawTool.Pen];
                }
                if (pen == null) return false;
                pen.PerformClick();
                Application.DoEvents();
                bool ok = _tool.HasValue && _tool.Value == DrawTool.Pen;
                Program.Log("chrome-click-selftest: pen PerformClick ok=" + ok + " hosts=" + TestChromeHostsAlive());
                return ok;
            }
            catch (Exception ex)
            {
                Program.Log("chrome-click-selftest: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Has two modes. With no separate chrome host windows, both panels must be alive, parented
        /// directly to this form and visible. Otherwise both host windows must exist, be undisposed
        /// and be visible, and panel state is not checked.
        /// </summary>
        public bool TestChromeHostsAlive()
        {
            try
            {
                if (_toolChrome == null && _actionChrome == null)
                {
                    return _toolRail != null && !_toolRail.IsDisposed &&
                        _actionBar != null && !_actionBar.IsDisposed &&
                        _toolRail.Parent == this && _actionBar.Parent == this &&
                        _toolRail.Visible && _actionBar.Visible;
                }
                return _toolChrome != null && !_toolChrome.IsDisposed &&
                    _actionChrome != null && !_actionChrome.IsDisposed &&
                    _toolChrome.Visible && _actionChrome.Visible;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looser than TestChromeHostsAlive: either host window being visible, or both panels being
        /// visible, is enough.
        /// </summary>
        public bool TestChromePanelsVisible()
        {
            try
            {
                bool hosts = (_toolChrome != null && _toolChrome.Visible) || (_actionChrome != null && _actionChrome.Visible);
                bool panels = _actionBar != null && _actionBar.Visible && _toolRail != null && _toolRail.Visible;
                return panels || hosts;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lists the visible controls in the action flow, in layout order. Each one is named by its
        /// string Tag, or failing that by its trimmed, lowercased AccessibleName. For example, a
        /// visible button with Tag "ocr" contributes "ocr", and the names are joined with commas.
        /// </summary>
        public string TestActionBarLayout()
        {
            try
            {
                if (_actionFlow == null) return "";
                System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
                foreach (Control c in _actionFlow.Controls)
                {
                    if (c == null || !c.Visible) continue;
                    string name = c.Tag as string;
                    if (string.IsNullOrEmpty(name))
                    {
                        name = (c.AccessibleName ?? "").Trim().ToLowerInvariant();
                    }
                    names.Add(name ?? "");
                }
                return string.Join(",", names.ToArray());
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Finds the OCR button by Tag "ocr" or text "OCR", ignoring case, and checks that its
        /// label fits on one line. The height must equal the action button height exactly, the
        /// width must be at least the single-line text width plus horizontal padding plus 2, and
        /// AutoEllipsis must be off. For example, text 28 px wide with 8 px of horizontal padding
        /// needs width 38 or more.
        /// </summary>
        public bool TestOcrChipSingleLine(out string detail)
        {
            detail = "";
            try
            {
                if (_actionFlow == null)
                {
                    detail = "missing_flow";
                    return false;
                }
                Button ocr = null;
                foreach (Control c in _actionFlow.Controls)
                {
                    if (c == null) continue;
                    string tag = c.Tag as string;
                    if (string.Equals(tag, "ocr", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(c.Text, "OCR", StringComparison.OrdinalIgnoreCase))
                    {
                        ocr = c as Button;
                        if (ocr != null) break;
                    }
                }
                if (ocr == null)
                {
                    detail = "missing_ocr";
                    return false;
                }
                // When _actionBtnH has not been set (0 or less), the theme default is used as the
                // expected height.
                int btnH = _actionBtnH > 0 ? _actionBtnH : UiTheme.ActionBtnH;
                Size text = TextRenderer.MeasureText(ocr.Text ?? "OCR", ocr.Font, new Size(int.MaxValue, btnH),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                int minW = text.Width + ocr.Padding.Horizontal + 2;
                bool heightOk = ocr.Height == btnH;
                bool widthOk = ocr.Width >= text.Width && ocr.Width >= minW;
                bool noEllipsis = !ocr.AutoEllipsis;
                bool ok = heightOk && widthOk && noEllipsis;
                detail = (ok ? "ok" : "fail") + " h=" + ocr.Height + "/" + btnH + " w=" + ocr.Width +
                    " text=" + text.Width + " minw=" + minW + " ellipsis=" + ocr.AutoEllipsis;
                return ok;
            }
            catch (Exception ex)
            {
                detail = "err:" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Replays the chrome lifecycle in order: show, hide for a gesture, restore, release
        /// desktop focus, then reassert the host windows. Messages are pumped between steps so each
        /// one lands before the next, and the chrome must end up solidly visible.
        /// </summary>
        public bool TestChromeSurviveReleaseFocus()
        {
            try
            {
                EnsureMarkupChrome();
                EnsureOpaqueChromeForMenus();
                _menusHiddenForGesture = false;
                PositionMenus();
                Application.DoEvents();
                HideMenusForGesture();
                Application.DoEvents();
                RestoreMenusAfterGesture();
                Application.DoEvents();
                ReleaseDesktopFocus();
                ReassertChromeHosts();
                Application.DoEvents();
                bool solid = TestChromeSolidlyVisible();
                Program.Log("chrome-survive-selftest solid=" + solid + " hosts=" + TestChromeHostsAlive() + " panels=" + TestChromePanelsVisible());
                return solid;
            }
            catch (Exception ex)
            {
                Program.Log("chrome-survive-selftest: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Always false while menus are hidden for a gesture. Without host windows, the panels must
        /// be visible and the form at least 99% opaque. With hosts, both must report solidly
        /// visible, both panels must be visible, and neither host may have an Owner set.
        /// </summary>
        public bool TestChromeSolidlyVisible()
        {
            try
            {
                if (_menusHiddenForGesture) return false;
                bool panels = _toolRail != null && _toolRail.Visible && _actionBar != null && _actionBar.Visible;
                if (_toolChrome == null && _actionChrome == null)
                {
                    return panels && Opacity >= 0.99;
                }
                bool toolSolid = _toolChrome != null && !_toolChrome.IsDisposed && _toolChrome.IsSolidlyVisible();
                bool actionSolid = _actionChrome != null && !_actionChrome.IsDisposed && _actionChrome.IsSolidlyVisible();
                bool unowned = (_toolChrome == null || _toolChrome.Owner == null) &&
                    (_actionChrome == null || _actionChrome.Owner == null);
                return toolSolid && actionSolid && panels && unowned;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Samples every fourth pixel in both directions, so a 100x100 bitmap gives 25x25 = 625
        /// samples. It counts those with alpha above 10 and at least one channel above 40, and
        /// returns 0 for a null bitmap.
        /// </summary>
        static long CountInk(Bitmap bmp)
        {
            if (bmp == null) return 0;
            long ink = 0;
            for (int y = 0; y < bmp.Height; y += 4)
            {
                for (int x = 0; x < bmp.Width; x += 4)
                {
                    Color px = bmp.GetPixel(x, y);
                    if (px.A > 10 && (px.R > 40 || px.G > 40 || px.B > 40))
                    {
                        ink++;
                    }
                }
            }
            return ink;
        }

        /// <summary>
        /// The parameterless constructor opens in Markup mode.
        /// </summary>
        public LightshotOverlayForm() : this(OverlayMode.Markup)
        {
        }

        /// <summary>
        /// The desktop is captured before any window property is set, so the overlay itself is not
        /// yet on screen when the pixels are taken. Construction throws InvalidOperationException
        /// if no tile could be captured.
        /// </summary>
        public LightshotOverlayForm(OverlayMode mode)
        {
            _mode = mode;
            // The form later takes these bounds, spanning the virtual screen across all monitors.
            Rectangle bounds = CaptureService.VirtualScreen;
            _liveGlass = false;
            // Take the monitor tiles before Show() so the overlay first appears with
            // real pixels instead of a black frame.
            int sx0 = Environment.TickCount;
            CaptureAllMonitorTilesBeforeShow();
            if (!HasSnapTiles)
            {
                throw new InvalidOperationException("Unable to capture the desktop.");
            }
            _otherTilesPending = false;
            Program.Log("sharex-classic all-tiles-before-show tiles=" + _tiles.Count + " " + (Environment.TickCount - sx0) + "ms");

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            // Position and size are applied manually, because StartPosition is Manual and
            // auto-scaling is off. That keeps form pixels aligned one-to-one with virtual-screen
            // pixels.
            Bounds = bounds;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            KeyPreview = true;
            Cursor = CaptureCursors.SelectCross;
            ApplyShareXClassicDisplay();

            // UserPaint with Opaque leaves all drawing to the form's own paint code, with no
            // background erase. AllPaintingInWmPaint and OptimizedDoubleBuffer together reduce
            // flicker.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.Opaque |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
        }

        /// <summary>
        /// Each tile is disposed inside its own try, so one failing Dispose does not leave the rest
        /// undisposed. The list is then emptied.
        /// </summary>
        void DisposeAllTiles()
        {
            if (_tiles == null) return;
            foreach (SnapTile t in _tiles)
            {
                try { if (t != null) t.Dispose(); } catch { }
            }
            _tiles.Clear();
        }

        // Single-monitor fallback: capture just this form's monitor (freeze rect) before Show().
        void CaptureHostMonitorTileOnly()
        {
            DisposeAllTiles();
            if (_tiles == null) _tiles = new System.Collections.Generic.List<SnapTile>();
            Point origin;
            // The freeze rectangle is resolved from an empty hint, and its client-space origin
            // comes back through the out parameter.
            Rectangle freezeScreen = CaptureService.ResolveFreezeScreenRect(Rectangle.Empty, out origin);
            Bitmap bmp = CaptureService.CaptureRect(freezeScreen, false);
            // Capture is tried with the flag false and then true. If both return null, no tile is
            // added, and the constructor then throws.
            if (bmp == null)
            {
                bmp = CaptureService.CaptureRect(freezeScreen, true);
            }
            if (bmp == null) return;
            _tiles.Add(new SnapTile { Screen = bmp, Origin = origin });
            Program.Log("sharex-tile host " + bmp.Width + "x" + bmp.Height +
                " origin=" + origin.X + "," + origin.Y +
                " at=" + freezeScreen.X + "," + freezeScreen.Y);
        }

        // Captures one tile per monitor before Show(); several monitors are captured in parallel.
        void CaptureAllMonitorTilesBeforeShow()
        {
            DisposeAllTiles();
            if (_tiles == null) _tiles = new System.Collections.Generic.List<SnapTile>();
            System.Collections.Generic.List<MonitorTileRect> specs = null;
            // A throwing or empty monitor resolution falls back to the host-monitor-only capture
            // instead of failing outright.
            try
            {
                specs = CaptureService.ResolveAllMonitorTiles();
            }
            catch
            {
                specs = null;
            }
            if (specs == null || specs.Count == 0)
            {
                CaptureHostMonitorTileOnly();
                _otherTilesPending = false;
                return;
            }
            if (specs.Count == 1)
            {
                // Common single-monitor case: one GDI blit, no thread overhead.
                MonitorTileRect r = specs[0];
                // Uses the same false-then-true retry as the fallback. A failed capture here
                // leaves the tile list empty.
                Bitmap bmp = CaptureService.CaptureRect(r.ScreenAbs, false);
                if (bmp == null) bmp = CaptureService.CaptureRect(r.ScreenAbs, true);
                if (bmp != null)
                {
                    _tiles.Add(new SnapTile { Screen = bmp, Origin = r.ClientOrigin });
                }
                _otherTilesPending = false;
                return;
            }

            // Multi-monitor: parallel captures, preserve order via index slots.
            SnapTile[] pending = new SnapTile[specs.Count];
            int remaining = specs.Count;
            System.Threading.ManualResetEvent allDone = new System.Threading.ManualResetEvent(false);
            for (int i = 0; i < specs.Count; i++)
            {
                int idx = i;
                MonitorTileRect spec = specs[i];
                System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
                {
                    try
                    {
                        Bitmap bmp = null;
                        try
                        {
                            bmp = CaptureService.CaptureRect(spec.ScreenAbs, false);
                            if (bmp == null) bmp = CaptureService.CaptureRect(spec.ScreenAbs, true);
                        }
                        catch { bmp = null; }
                        if (bmp != null)
                        {
                            pending[idx] = new SnapTile { Screen = bmp, Origin = spec.ClientOrigin };
                        }
                    }
                    finally
                    {
                        if (System.Threading.Interlocked.Decrement(ref remaining) == 0)
                        {
                            // Set is wrapped in a try, so a worker that finishes after the wait
                            // has timed out and the event has been closed does not throw on the
                            // pool thread.
                            try { allDone.Set(); } catch { }
                        }
                    }
                });
            }
            // Waits up to 8 seconds in total. After that, whatever slots are filled are used, and
            // monitors whose capture failed or had not finished simply get no tile.
            try { allDone.WaitOne(8000); } catch { }
            try { allDone.Close(); } catch { }
            // Copies the filled slots in index order. If every slot is null, the list stays empty
            // and the constructor throws.
            for (int i = 0; i < pending.Length; i++)
            {
                if (pending[i] != null) _tiles.Add(pending[i]);
            }
            _otherTilesPending = false;
        }
    }
}
