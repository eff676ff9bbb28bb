/*
 * Turns a selected screen region into a frozen bitmap (_canvas), lets the user draw on it with
 * undo, and then copies, saves, shares, searches, prints, opens it in OCR or the editor, or
 * records the region as video or GIF. Almost every output path first calls FreezeSelection or
 * EnsureCanvasReady. It then calls EnsureOriginalHistory, which writes the first frozen image to
 * history and to last-capture.png once per overlay, before acting on _canvas and calling Finish.
 * The fields _selection, _canvas, _canvasSourceRect, _selectionFrozen and _canvasDirty together
 * decide whether the canvas still matches the selection or must be cropped again. The recording
 * actions hide the overlay before handing a screen rectangle to the recorder, and then close the
 * form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace CaptureToText;

internal sealed partial class LightshotOverlayForm : Form
{
    /// <summary>캔버스 동결 — 원본·스킨 우선, 없으면 ShareX 스냅샷/병합 타일.</summary>
    private bool EnsureCanvasReady(bool toastOnFail = true)
    {
        // Selections narrower or shorter than 2 px are rejected outright, and the toast is shown
        // only when toastOnFail is set.
        if (_selection.Width < 2 || _selection.Height < 2)
        {
            if (toastOnFail)
                try { SaveToastForm.ShowMessage(this, I18n.T("record_region_small")); } catch { }
            return false;
        }

        // Fast path: the canvas is already frozen for exactly this rectangle and its bitmap size
        // matches, so nothing is captured again.
        if (_selectionFrozen && _canvas != null
            && _canvasSourceRect == _selection
            && _canvas.Width == _selection.Width && _canvas.Height == _selection.Height)
            return true;

        // A fresh freeze counts only if the resulting bitmap matches the selection, e.g. a 300x200
        // selection needs a 300x200 canvas.
        if (FreezeSelection() && _canvas != null
            && _canvas.Width == _selection.Width && _canvas.Height == _selection.Height)
            return true;

        // Reached when freezing failed or produced a canvas of the wrong size.
        if (toastOnFail)
            try { SaveToastForm.ShowMessage(this, "캡처 실패 — 영역을 다시 선택해 주세요"); } catch { }

        return false;
    }

    /// <summary>
    /// 원본/선택 동결.
    /// Shot 모드: 영역 ⊥ 타일(ShareX WM_PAINT/스냅샷) — 점선·타일 겹침 없음.
    /// </summary>
    private bool FreezeSelection()
    {
        // Same 2 px minimum as EnsureCanvasReady, so a direct caller cannot freeze a degenerate
        // rectangle.
        if (_selection.Width < 2 || _selection.Height < 2)
            return false;

        // Same test as the fast path in EnsureCanvasReady: this exact rectangle is already frozen
        // at the right size.
        bool alreadyFrozen = _selectionFrozen && _canvas != null
            && _canvasSourceRect == _selection
            && _canvas.Width == _selection.Width && _canvas.Height == _selection.Height;
        if (alreadyFrozen)
            return true;

        // 타일은 BMP[]에서 _selection만 잘라 _canvas 갱신됨 — 재선택 후 프로덕트/OCR 오류 방지
        if (_canvasDirty && _canvas != null && _original != null
            && _canvasSourceRect == _selection
            && _canvas.Width == _selection.Width && _canvas.Height == _selection.Height)
        {
            // An edited canvas that still matches the selection is kept and only marked frozen, so
            // cropping again does not throw away annotations.
            _selectionFrozen = true;
            return true;
        }

        // ShareX 모드 — 오버레이 배경과 같은 DPI물리 스냅샷 우선 (타일 점선/경계 불일치 방지)
        if (HasSnapTiles)
        {
            // The snapshot crop is tried first; stitching tiles is the fallback when the snapshot
            // crop fails.
            if (CropCanvasFromScreenSnapshot())
            {
                // The log records size and average luma of the frozen canvas, which helps spot
                // black or blank captures.
                Program.Log($"sharex-freeze crop {_canvas!.Width}x{_canvas.Height} avgLuma={TestFrozenCanvasAvgLuma()} src=snapshot");
                // Invalidate plus Update repaints at once so the frozen image is on screen before
                // the caller continues; paint errors are swallowed.
                try { Invalidate(); Update(); } catch { }
                return true;
            }
            if (CropCanvasFromTilesStitched())
            {
                Program.Log($"sharex-freeze stitch {_canvas!.Width}x{_canvas.Height} avgLuma={TestFrozenCanvasAvgLuma()} src=snapshot");
                try { Invalidate(); Update(); } catch { }
                return true;
            }
        }

        // Reached when there are no snapshot tiles or both crops failed; every caller treats false
        // as "abort this action".
        Program.Log("sharex-freeze FAIL no snapshot crop");
        return false;
    }

    /// <summary>최초 동결 직후 디스크에 원본 저장(synthesize 이전). 이미 저장된 경우 no-op.</summary>
    private void EnsureOriginalHistory()
    {
        // Runs at most once per overlay session because of _historySaved.
        if (_historySaved) return;
        if (!FreezeSelection()) return;
        // The edited canvas is preferred when dirty; otherwise _original is written.
        Bitmap? src = _canvasDirty && _canvas is not null ? _canvas : _original;
        if (src is null) return;

        // Two files are written: a history copy and a fixed last-capture.png in the app data
        // folder that each capture overwrites.
        string historyPath = HistoryService.SaveOriginal(src);
        string lastPath = Path.Combine(Program.AppDataDir, "last-capture.png");
        src.Save(lastPath, ImageFormat.Png);
        // The flag is set only after both writes succeed, so an exception from either write
        // reaches the caller and a later action retries.
        _historySaved = true;
        LastStatus = $"Original history: {historyPath}";
    }

    /// <summary>저장 버튼 — 타일/동결 직후 실패해도 여기서 최종 레이어로 기록.</summary>
    private void EnsureHistoryBeforePersist()
    {
        // Only skips the call when history already exists, since EnsureOriginalHistory checks the
        // same flag itself.
        if (!_historySaved)
            EnsureOriginalHistory();
    }

    /// <summary>
    /// Snapshots the canvas before an edit; callers such as AddText and ApplyProductOnCanvas call
    /// it before they draw, so the pushed clone is the state to go back to.
    /// </summary>
    private void PushUndo()
    {
        if (_canvas is null) return;
        // Marking the canvas dirty and frozen makes FreezeSelection keep this edited bitmap
        // instead of cropping it again.
        _canvasDirty = true;
        _selectionFrozen = true;
        _editSeq++;
        _undo.Push((Bitmap)_canvas.Clone());
        // The stack is capped at 30. With 31 entries, ToArray gives items[0] as newest and
        // items[30] as oldest; items[29]..items[0] are pushed back so the newest is on top again,
        // and items[30] is disposed.
        while (_undo.Count > 30)
        {
            Bitmap[] items = _undo.ToArray();
            _undo.Clear();
            for (int i = Math.Min(29, items.Length - 1); i >= 0; i--)
                _undo.Push(items[i]);
            for (int i = 30; i < items.Length; i++)
                items[i].Dispose();
        }
    }

    private void Undo()
    {
        // No-op with an empty stack or no canvas.
        if (_undo.Count == 0 || _canvas is null) return;
        // The current canvas is disposed and the popped clone becomes the form-owned canvas.
        _canvas.Dispose();
        _canvas = _undo.Pop();
        _canvasDirty = true;
        _selectionFrozen = true;
        // Resetting the source rect lets the freeze fast paths accept the restored bitmap as
        // matching the selection.
        _canvasSourceRect = _selection;
        try
        {
            // Only the selection's visual bounds are repainted; if that throws, a full Invalidate
            // is the fallback.
            Invalidate(SelectionVisualBounds(_selection));
            Update();
        }
        catch
        {
            try { Invalidate(); } catch { }
        }
    }

    /// <summary>
    /// Commits the finished Line, Arrow, Rect or Oval to the canvas bitmap; any other tool draws
    /// nothing here.
    /// </summary>
    private void DrawShape(Point from, Point to)
    {
        if (_canvas is null || _tool is null) return;
        using Graphics g = Graphics.FromImage(_canvas);
        using Pen pen = new(_color, _thickness);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Rect and Oval go through Normalize so dragging in any direction works, and zero-width or
        // zero-height boxes are skipped.
        if (_tool == DrawTool.Line) g.DrawLine(pen, from, to);
        else if (_tool == DrawTool.Arrow) DrawArrow(g, pen, from, to);
        else if (_tool == DrawTool.Rect) { Rectangle r = Normalize(from, to); if (r.Width > 0 && r.Height > 0) g.DrawRectangle(pen, r); }
        else if (_tool == DrawTool.Oval) { Rectangle r = Normalize(from, to); if (r.Width > 0 && r.Height > 0) g.DrawEllipse(pen, r); }
    }

    /// <summary>
    /// Draws the shape being dragged onto the paint Graphics only, leaving _canvas untouched until
    /// the drag is committed.
    /// </summary>
    private void DrawLiveShapePreview(Graphics g)
    {
        if (!_drawing || _tool is null) return;
        // Freehand, text and number tools have no drag preview.
        if (_tool == DrawTool.Pen || _tool == DrawTool.Marker || _tool == DrawTool.Text || _tool == DrawTool.Number) return;

        Point from = _start;
        Point to = _drawPreview;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Blur shows a translucent grey box with a dashed outline, and only once the drag is
        // larger than 1 px on each side.
        if (_tool == DrawTool.Blur)
        {
            Rectangle r = Normalize(from, to);
            if (r.Width > 1 && r.Height > 1)
            {
                using var fill = new SolidBrush(Color.FromArgb(90, 100, 100, 110));
                g.FillRectangle(fill, r);
                using var pen = new Pen(Color.FromArgb(180, 200, 200, 210), 1f) { DashStyle = DashStyle.Dash };
                g.DrawRectangle(pen, r);
            }
        }
        else
        {
            // Preview pens are at least 1 px wide and use round caps.
            using var pen = new Pen(_color, Math.Max(1, _thickness)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            if (_tool == DrawTool.Line) g.DrawLine(pen, from, to);
            else if (_tool == DrawTool.Arrow) DrawArrow(g, pen, from, to);
            else if (_tool == DrawTool.Rect) { Rectangle r = Normalize(from, to); if (r.Width > 0 && r.Height > 0) g.DrawRectangle(pen, r); }
            else if (_tool == DrawTool.Oval) { Rectangle r = Normalize(from, to); if (r.Width > 0 && r.Height > 0) g.DrawEllipse(pen, r); }
        }
    }

    private void AddText(Point canvasPoint, Point clientClick)
    {
        Point screenAt;
        // If client-to-screen conversion throws, the dialog is placed at the cursor.
        try { screenAt = PointToScreen(clientClick); }
        catch { screenAt = Cursor.Position; }

        // The dialog can change _textSizeLevel by ref, so the next text starts at the size chosen
        // last.
        string? text = TextAnnotDialog.Prompt(this, screenAt, ref _textSizeLevel);
        // Cancelled or blank input leaves the canvas and the undo stack untouched.
        if (string.IsNullOrWhiteSpace(text)) return;

        float fontPt = TextAnnotDialog.PtForLevel(_textSizeLevel);
        // The undo entry is pushed before drawing, so Undo removes exactly this text.
        PushUndo();
        using Graphics g = Graphics.FromImage(_canvas!);
        using Font f = new("Segoe UI", fontPt, FontStyle.Bold);
        using SolidBrush b = new(_color);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        g.DrawString(text, f, b, canvasPoint);
        _canvasDirty = true;
        // Only the selection rectangle is repainted.
        Invalidate(_selection);
    }

    /// <summary>OCR 캔버스 편집 — 캡처창에서 바로 열기</summary>
    private void OpenOcrEditWindow()
    {
        // Selections under 5 px on a side switch to TextExtract mode instead of opening the OCR
        // window.
        if (_selection.Width < 5 || _selection.Height < 5)
        {
            SetMode(OverlayMode.TextExtract);
            return;
        }
        if (!FreezeSelection() || _canvas == null)
            return;
        try
        {
            // The overlay drops TopMost so the OCR window can sit above it; TopMost comes back
            // when that window closes, or at once if none was returned.
            TopMost = false;
            using Bitmap snap = (Bitmap)_canvas.Clone();
            var ocrWin = OcrEditForm.ShowForBitmap(null, snap);
            if (ocrWin != null)
            {
                ocrWin.TopMost = true;
                ocrWin.FormClosed += (_, _) =>
                {
                    // The IsDisposed check covers the overlay having closed before the OCR window.
                    try { if (!IsDisposed) TopMost = true; } catch { }
                };
            }
            else
                TopMost = true;
        }
        catch (Exception ex)
        {
            try { TopMost = true; } catch { }
            // Any failure restores TopMost first and then shows the message owned by the overlay.
            MessageBox.Show(this, ex.Message, I18n.T("editor_textract_btn"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void AddNumber(Point point)
    {
        // The badge radius is at least 14 px; e.g. thickness 3 gives 18, a 36 px circle.
        int r = Math.Max(14, _thickness * 6);
        using Graphics g = Graphics.FromImage(_canvas!);
        using SolidBrush b = new(_color);
        using SolidBrush w = new(Color.White);
        using Font f = new("Segoe UI", 11, FontStyle.Bold);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.FillEllipse(b, point.X - r, point.Y - r, r * 2, r * 2);
        // The post-increment numbers badges consecutively, starting from the current _number.
        string text = _number++.ToString();
        SizeF size = g.MeasureString(text, f);
        // The measured string size centres the digits on the click point.
        g.DrawString(text, f, w, point.X - size.Width / 2, point.Y - size.Height / 2);
        Invalidate(_selection);
    }

    private void Pixelate(Rectangle area)
    {
        // The area is clipped to the canvas; anything under 3 px on a side after clipping is
        // ignored.
        area.Intersect(new Rectangle(Point.Empty, _canvas!.Size));
        if (area.Width < 3 || area.Height < 3) return;
        using Bitmap part = _canvas.Clone(area, _canvas.PixelFormat);
        using Bitmap small = new(Math.Max(1, area.Width / 10), Math.Max(1, area.Height / 10));
        using Graphics g = Graphics.FromImage(small);
        // Shrinking to a tenth and then stretching back makes the blocks, e.g. 200x80 becomes 20x8
        // and returns as 10 px squares.
        g.DrawImage(part, new Rectangle(Point.Empty, small.Size));
        using Graphics canvas = Graphics.FromImage(_canvas);
        canvas.InterpolationMode = InterpolationMode.NearestNeighbor;
        // NearestNeighbor keeps the blocks hard-edged, and Half pixel offset stops them shifting
        // by half a pixel at the edges.
        canvas.PixelOffsetMode = PixelOffsetMode.Half;
        canvas.DrawImage(small, area);
    }

    private void Copy()
    {
        if (!FreezeSelection()) return;
        EnsureOriginalHistory();
        using Bitmap output = new(_canvas!.Width, _canvas.Height, PixelFormat.Format24bppRgb);
        using Graphics g = Graphics.FromImage(output);
        // Redrawing into a 24bpp bitmap drops the alpha channel before the image reaches the
        // clipboard.
        g.DrawImageUnscaled(_canvas, 0, 0);
        // A separate copy goes to the clipboard because output is disposed when the method
        // returns.
        Clipboard.SetImage(new Bitmap(output));
        Finish("Copied selected image");
    }

    private void Save()
    {
        if (!FreezeSelection()) return;
        EnsureOriginalHistory();
        try
        {
            // History is already written by the call above, so this only rechecks the flag.
            EnsureHistoryBeforePersist();
            // 빠른저장 — 다이얼로그 없음, 설정 폴더에 조용히 기록
            string path = CaptureSaveService.QuickSave(_canvas!, "screenshot");
            FinishSaved(path);
        }
        catch (Exception ex)
        {
            // The message includes the save folder because the failure is reported as a folder
            // problem.
            MessageBox.Show(this, I18n.T("folder_create_fail") + "\n" + AppSettings.GetSaveFolder() + "\n" + ex.Message, I18n.T("tip_save"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void SaveAs()
    {
        if (!FreezeSelection()) return;
        // The folder is created first so the dialog opens in an existing directory; failure aborts
        // before any dialog.
        string initialDir = AppSettings.GetSaveFolder();
        try { Directory.CreateDirectory(initialDir); }
        catch (Exception ex)
        {
            MessageBox.Show(this, I18n.T("folder_create_fail") + "\n" + initialDir + "\n" + ex.Message, I18n.T("tip_save"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        using SaveFileDialog dialog = new()
        {
            InitialDirectory = initialDir,
            FileName = "screenshot-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + AppSettings.Ext,
            Filter = "PNG image|*.png|JPEG image|*.jpg;*.jpeg|All files|*.*",
            AddExtension = true,
            OverwritePrompt = true,
            Title = I18n.T("editor_save_as")
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            EnsureOriginalHistory();
            EnsureHistoryBeforePersist();
            // Only .jpg and .jpeg choose JPEG; every other extension, including unknown ones, is
            // written as PNG.
            string savedExt = Path.GetExtension(dialog.FileName).ToLowerInvariant();
            ImageFormat fmt = savedExt is ".jpg" or ".jpeg" ? ImageFormat.Jpeg : ImageFormat.Png;
            _canvas!.Save(dialog.FileName, fmt);
            try
            {
                // The folder the user picked becomes the new default; errors here are ignored so
                // the save still counts as done.
                string? dir = Path.GetDirectoryName(dialog.FileName);
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                    AppSettings.TrySetSaveFolder(dir, out _, out _);
            }
            catch { }
            FinishSaved(dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, I18n.T("tip_save"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void FinishSaved(string path)
    {
        // SavedPath is set before Finish so it is available once the overlay finishes.
        SavedPath = path;
        Finish(string.Format(I18n.T("status_saved_path"), path));
    }

    private void GoogleSearch()
    {
        // With the feature disabled, an explanatory message is shown and nothing is sent.
        if (!AppSettings.EnableGoogle)
        {
            MessageBox.Show(this, I18n.T("adv_google"), I18n.T("tip_google"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!FreezeSelection() || _canvas is null)
        {
            MessageBox.Show(this, I18n.T("record_region_small"), I18n.T("tip_google"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            // The wait cursor is reset in finally on both success and failure.
            Cursor = Cursors.WaitCursor;
            EnsureOriginalHistory();
            using Bitmap copy = (Bitmap)_canvas.Clone();
            ShareService.OpenGoogleLens(copy);
            Finish(I18n.T("tip_google"));
        }
        catch (Exception ex)
        {
            Program.Log("google-lens: " + ex.Message);
            MessageBox.Show(this, ex.Message, I18n.T("tip_google"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            try { Cursor = Cursors.Default; } catch { }
        }
    }

    /// <summary>Uploads the canvas (consent first), puts the URL on the clipboard and finishes.</summary>
    private void UploadShare()
    {
        // Falls back to the localized label when no upload name is configured.
        string name = string.IsNullOrWhiteSpace(AppSettings.UploadName) ? I18n.T("tip_upload") : AppSettings.UploadName;
        CompleteExternal(name, () =>
        {
            // Runs inside CompleteExternal, after the selection is frozen and history saved, so
            // _canvas is set.
            string url = ShareService.Upload(_canvas!);
            Clipboard.SetText(url);
            return url;
        });
    }

    /// <summary>A {url} target uploads first and gets the URL; a {file} target gets the saved capture.</summary>
    private void ShareTo(SnsTarget target)
    {
        // A null path counts as empty and shows an information message instead of launching
        // anything.
        string template = target.Path ?? "";
        string name = CleanSnsDisplayName(target.Name, target.Id);
        if (string.IsNullOrWhiteSpace(template))
        {
            MessageBox.Show(this, I18n.T("share_empty"), name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        CompleteExternal(name, () =>
        {
            // The {url} check ignores case; a URL target gets an empty file argument and a file
            // target gets an empty URL.
            if (template.IndexOf("{url}", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string url = ShareService.Upload(_canvas!);
                ShareService.LaunchSns(template, url, "");
                return url;
            }
            string file = CaptureSaveService.QuickSave(_canvas!, "screenshot");
            ShareService.LaunchSns(template, "", file);
            // The returned URL or path is appended to the finish status by CompleteExternal.
            return file;
        });
    }

    /// <summary>
    /// Strips a leading number prefix from a display name, e.g. "3. Share" becomes "Share": the
    /// name must be longer than 2 characters, start with a digit and have its first dot at index 1
    /// to 3.
    /// </summary>
    private static string CleanSnsDisplayName(string? name, string id)
    {
        string s = (name ?? "").Trim();
        if (s.Length > 2)
        {
            int dot = s.IndexOf('.');
            if (char.IsDigit(s[0]) && dot > 0 && dot < 4)
                s = s.Substring(dot + 1).Trim();
        }
        // An empty result falls back to the id, and to "SNS" when the id is null.
        return string.IsNullOrEmpty(s) ? (id ?? "SNS") : s;
    }

    /// <summary>
    /// Returns an empty string, so the status is just "Print".
    /// </summary>
    private void Print() => CompleteExternal("Print", () => { ShareService.Print(_canvas!); return ""; });
    private void OpenUrl(string url, string name)
    {
        try { ShareService.OpenShell(url); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, name, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    private void Ocr() => OpenOcrEditWindow();

    /// <summary>
    /// Shared runner for external actions: freeze, save history, run the action, then finish with
    /// "name: result" or just the name when the result is blank.
    /// </summary>
    private void CompleteExternal(string name, Func<string> action)
    {
        if (!FreezeSelection()) return;
        try
        {
            // The wait cursor is replaced in finally by recomputing the hover cursor at the
            // current mouse position.
            Cursor = Cursors.WaitCursor;
            EnsureOriginalHistory();
            // If history or the action throws, Finish is skipped and only a warning is shown.
            string extra = action();
            Finish(name + (string.IsNullOrWhiteSpace(extra) ? "" : ": " + extra));
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, name, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { UpdateHoverCursor(PointToClient(Control.MousePosition)); }
    }

    private void ShowHelp()
    {
        using HelpForm help = new();
        help.ShowDialog(this);
    }

    private void ActionOcrMode() => OpenOcrEditWindow();

    private void ActionProductPhotoMenu()
    {
        CycleProductClarity();
    }

    private void ApplyProductOnCanvas(bool trim, bool whiten, int light)
    {
        if (_canvas is null)
            return;
        try
        {
            // The undo entry is pushed before enhancing, so it stays on the stack even if the
            // service throws.
            PushUndo();
            Bitmap? nextCanvas = ImageProductEnhanceService.EnhanceProductCut(_canvas, trim, whiten, light);
            // The service may return null, the same bitmap or a new one; only a distinct new
            // bitmap replaces the canvas, and the old one is disposed.
            if (nextCanvas is not null && !ReferenceEquals(nextCanvas, _canvas))
            {
                _canvas.Dispose();
                _canvas = nextCanvas;
            }
            _canvasDirty = true;
            // The product base is cleared and the level reset to 0, so clarity cycling starts over
            // from the enhanced result.
            ClearProductBase();
            _productLevel = 0;
            Invalidate(SelectionVisualBounds(_selection));
        }
        catch (Exception ex)
        {
            Program.Log("product photo: " + ex.Message);
        }
    }

    private void ActionOpenEditor()
    {
        // When no canvas can be prepared, the classic display is restored and the editor is not
        // opened.
        if (!EnsureCanvasReady())
        {
            try { ApplyShareXClassicDisplay(); } catch { }
            return;
        }
        try
        {
            EnsureOriginalHistory();
            // 도구/액션바: Hide→다시 Show없이 컨트롤 유지, 본체만 숨김
            try { _toolChrome?.HideChrome(); } catch { }
            try { _actionChrome?.HideChrome(); } catch { }
            // The overlay is fully hidden, not just moved back, while the modal editor runs.
            TopMost = false;
            Opacity = 0;
            Visible = false;
            using Bitmap main = (Bitmap)_canvas!.Clone();
            using var ed = new EditorForm(main);
            ed.TopMost = AppSettings.TopMostEditor;
            ed.Shown += (_, _) => { try { ed.Activate(); ed.BringToFront(); } catch { } };
            // ShowDialog has no owner and blocks until the editor closes; the overlay then closes
            // with OK whatever the editor did.
            ed.ShowDialog();
            Completed = true;
            LastStatus = I18n.T("editor_title");
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            Program.Log("ActionOpenEditor: " + ex.Message);
            try
            {
                // On failure the overlay becomes visible and topmost again so the user can retry.
                Visible = true;
                TopMost = true;
                if (_canvas is not null || HasSnapTiles)
                    ApplyShareXClassicDisplay();
            }
            catch { }
            MessageBox.Show(this, ex.Message, I18n.T("editor_title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ReleaseDesktopFocus()
    {
        try
        {
            // TopMost is released only with a selection of at least 5 px and no select, draw or
            // move drag in progress.
            if (_selection.Width >= 5 && _selection.Height >= 5 && !_selecting && !_drawing && !_moving)
                TopMost = false;
        }
        catch { }
    }

    private void ClaimDesktopFocus()
    {
        try
        {
            // Acts only when not already topmost, so Activate is not repeated on every call.
            if (!TopMost)
            {
                TopMost = true;
                Activate();
            }
        }
        catch { }
    }

    private void ActionRecordRegion()
    {
        // Recording needs at least 16 px on each side; smaller selections return silently.
        if (_selection.Width < 16 || _selection.Height < 16) return;
        // The rectangle is converted to screen coordinates while the form is still valid, before
        // it is hidden.
        Rectangle screenRect = RectangleToScreen(_selection);
        try
        {
            Opacity = 0;
            Visible = false;
            ScreenRecordService.StartRegion(null, screenRect); // null = 오버레이 Close 후 캡처창에 외곽선 표시(루프 방지)
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, I18n.T("tray_record_region"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // The overlay closes with Cancel on success and failure alike.
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    private void ActionRecordFull()
    {
        try
        {
            Opacity = 0;
            Visible = false;
            ScreenRecordService.StartFull();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, I18n.T("tray_record_full"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // As with region recording, the overlay always closes with Cancel.
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    private void ActionRecordStop()
    {
        // Stop errors are only logged, so the tool rail is still rebuilt.
        try { ScreenRecordService.Stop(); } catch (Exception ex) { Program.Log("record stop: " + ex.Message); }
        try
        {
            ApplyAdaptiveChromeDensity();
            int size = _railBtnSize;
            _railBtnSize = 0;
            _railBtnSize = size;
            // The old rail is removed and disposed and the button list emptied, so no entries from
            // the disposed rail remain before BuildToolRail runs.
            if (_toolRail is not null)
            {
                Controls.Remove(_toolRail);
                _toolRail.Dispose();
                _toolRail = null;
            }
            _toolButtons.Clear();
            _toolRail = BuildToolRail();
            Controls.Add(_toolRail);
            PositionMenus();
        }
        catch { }
    }

    private void ShowGifPresetMenu(Control? anchor)
    {
        // Same 16 px minimum as recording; a message box is the fallback when the toast fails.
        if (_selection.Width < 16 || _selection.Height < 16)
        {
            try { SaveToastForm.ShowMessage(this, I18n.T("record_region_small")); }
            catch { MessageBox.Show(this, I18n.T("record_region_small"), I18n.T("tray_gif_region"), MessageBoxButtons.OK, MessageBoxIcon.Information); }
            return;
        }

        EnsureOpaqueChromeForMenus();
        // Picking a preset starts ActionGifOnCurrentSelection with that preset.
        ContextMenuStrip menu = GifPresetPickForm.BuildPresetMenu(preset => ActionGifOnCurrentSelection(preset));
        // The menu lives until the form is disposed, not until the menu closes.
        Disposed += delegate { menu.Dispose(); };
        // The anchor falls back to the action bar and then the form itself; the menu opens under
        // its bottom-left corner when it has a handle, otherwise at the cursor.
        Control? holder = anchor ?? _actionBar ?? (Control)this;
        try
        {
            if (holder is not null && holder.IsHandleCreated)
                menu.Show(holder, new Point(0, holder.Height));
            else
                menu.Show(Cursor.Position);
        }
        catch
        {
            menu.Show(Cursor.Position);
        }
    }

    /// <summary>툴바 GIF → 프리셋 메뉴 → 현재 사각형 그대로 녹화.</summary>
    private void ActionGifRegion() => ShowGifPresetMenu(_actionFlow);

    /// <summary>
    /// 스크린샷과 동일 철학 — 녹화 시작 시에만 오버레이(dim) 완전 해제, 끝나면 SaveToast 후 정리.
    /// 패널만 숨기고 Visible=true면 WDA_EXCLUDEFROMCAPTURE 창이 남아 검게 저장됨.
    /// </summary>
    private void ActionGifOnCurrentSelection(GifPreset preset)
    {
        if (_selection.Width < 16 || _selection.Height < 16) return;
        Rectangle screenRect;
        try { screenRect = RectangleToScreen(_selection); }
        catch
        {
            // If conversion throws, the screen rectangle is rebuilt by offsetting the selection by
            // the virtual screen origin.
            Rectangle vs = CaptureService.VirtualScreen;
            screenRect = new Rectangle(vs.Left + _selection.Left, vs.Top + _selection.Top, _selection.Width, _selection.Height);
        }
        try
        {
            // 밝은 LIVE underlayBmp만으로 프레임 — 스킨 무관
            try { _toolChrome?.HideChrome(); } catch { }
            try { _actionChrome?.HideChrome(); } catch { }
            try { HideEditSurface(); } catch { }
            try { Opacity = 0d; } catch { }
            try { Visible = false; } catch { }
            if (IsHandleCreated)
            {
                try { Native.ShowWindow(Handle, Native.SW_HIDE); } catch { }
            }
        }
        catch { }
        // Pumping messages, flushing DWM twice around an 80 ms pause gives the compositor time to
        // drop the hidden overlay before the first frame.
        try { Application.DoEvents(); } catch { }
        try { Native.DwmFlush(); } catch { }
        try { Thread.Sleep(80); } catch { }
        try { Native.DwmFlush(); } catch { }
        Program.Log($"gif G1 teardown sel={screenRect.Width}x{screenRect.Height} @{screenRect.X},{screenRect.Y} preset={preset.Id}");
        string? saved = null;
        try { saved = GifExportService.CaptureRectGif(null, screenRect, preset); }
        catch (Exception ex)
        {
            Program.Log("gif G1: " + ex.Message);
            try { MessageBox.Show(ex.Message, I18n.T("tray_gif_region"), MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
        }

        // Either path ends the overlay: success shows the GIF toast and finishes, while a null or
        // empty result closes with Cancel.
        if (!string.IsNullOrEmpty(saved))
        {
            try { SaveToastForm.ShowGifDone(saved!); } catch { }
            Finish("GIF " + saved);
        }
        else
        {
            try { DialogResult = DialogResult.Cancel; } catch { }
            try { Close(); } catch { }
        }
    }
    private void BeginGifRecordingVisual(GifPreset preset)
    {
        // 라이브 mirror(WinForms UpdateLayeredWindow) = 내용 검정 → GIF도 검정. 녹화 중엔 필름 없이
        // 상태 라벨만(canvas 무엇이든 정상). 레이어드 오버레이가 라이브를 막아 DXGI/블릿도 빈화면 → hide.
        _gifRecording = true;
        // Total frames are seconds times fps, at least 1; e.g. 5 s at 10 fps reads "0/50 5s".
        _gifStatusText = $"● GIF  0/{Math.Max(1, preset.Seconds * preset.Fps)}  {preset.Seconds}s";
        try
        {
            // 밝은 live underlayBmp 프레임 정지 — 캡처 루프가 알파·스킨 변경 즉시 진행 프레임 방출
            _toolChrome?.HideChrome();
            _actionChrome?.HideChrome();
            if (_actionBar is not null) _actionBar.Visible = false;
            if (_toolRail is not null) _toolRail.Visible = false;
            if (_extractBar is not null) _extractBar.Visible = false;
            if (_sharePanel is not null) _sharePanel.Visible = false;
        }
        catch { }
        try
        {
            try { Opacity = 0d; } catch { }
            if (IsHandleCreated) Native.ShowWindow(Handle, Native.SW_HIDE);
        }
        catch { }

        // A shorter 20 ms pause than the region path, followed by message pumping so the hide
        // takes effect.
        try { Native.DwmFlush(); } catch { }
        try { Thread.Sleep(20); } catch { }
        Application.DoEvents();
        Program.Log($"gif-rec begin LIVE underlay hide overlay {Math.Max(1, preset.Seconds * preset.Fps)}f @{preset.Fps}fps");
    }

    private void UpdateGifRecordingVisual(int current, int total, GifPreset preset)
    {
        // Ignored unless a GIF recording was started through BeginGifRecordingVisual.
        if (!_gifRecording) return;
        // Remaining time is frames left divided by fps; e.g. 20 of 50 at 10 fps shows ~3.0s, never
        // negative, and fps 0 counts as 1.
        double left = Math.Max(0, (total - current) / (double)Math.Max(1, preset.Fps));
        _gifStatusText = $"● GIF  {current}/{total}  ~{left:0.0}s";
    }
}
