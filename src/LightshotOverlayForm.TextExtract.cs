/*
 * Runs OCR on the frozen capture region and lets the user pick and copy the recognized lines and
 * words. It can also copy the text with PII masked, or pixelate PII words on the canvas.
 * RunRegionOcr hands a clone of the bitmap to OcrService and marshals the outcome back through
 * BeginInvoke to ApplyOcrSuccess or ApplyOcrFailure. A generation counter drops results from runs
 * that were superseded or cleared. Selection lives in _selectedLines and _selectedWords plus two
 * anchors, and BuildSelectedExtractText turns it into clipboard text. ClearOcrState cancels
 * pending work and resets that state together with the bitmaps and the undo stack, and the helpers
 * at the end pick the pointer shape from the hover position, tool and freeze state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CaptureToText
{
    internal sealed partial class LightshotOverlayForm : Form
    {
        /// <summary>
        /// Puts the extract bar centered just below the selection, falls back to just above it, and
        /// otherwise places it inside the selection's top edge. The result is then clamped into the
        /// monitor client area. Example: selection Left 100, Width 300, bar width 200 gives x = 100
        /// + (300 - 200) / 2 = 150, and y = selection Bottom + 6.
        /// </summary>
        private void PositionExtractBar()
        {
            // Does nothing without a bar or with a selection narrower than 2 px.
            if (_extractBar == null || _selection.Width < 2) return;
            // The bar is resized to its content first, so the shrink-to-monitor step below works
            // on its current natural size.
            ResizeExtractBarToContent();
            Rectangle mon = MonitorClientForSelection();
            // Shrinks the bar to at most the monitor size minus 4 px, but never below 40 x 28. On
            // a tiny monitor the floor wins, even if the bar then overflows.
            int w = Math.Min(_extractBar.Width, Math.Max(40, mon.Width - 4));
            int h = Math.Min(_extractBar.Height, Math.Max(28, mon.Height - 4));
            if (_extractBar.Size.Width != w || _extractBar.Size.Height != h)
                _extractBar.Size = new Size(w, h);
            const int gap = 6;
            int x = _selection.Left + (_selection.Width - w) / 2;
            int y = _selection.Bottom + gap;
            // Below the selection counts as placed only if the bar's bottom stays at least 2 px
            // above the monitor bottom.
            bool placed = y + h <= mon.Bottom - 2;
            if (!placed)
            {
                y = _selection.Top - h - gap;
                // Above the selection counts as placed only if the bar's top stays at least 2 px
                // from the top.
                placed = y >= 2;
            }
            if (!placed)
            {
                // Neither outside spot fits, so the bar overlaps the selection, inset by
                // MenuInsetInside from its top and left. For a selection narrower than the bar,
                // the left inset replaces the negative centering offset.
                y = _selection.Top + MenuInsetInside;
                x = _selection.Left + Math.Max(MenuInsetInside, (_selection.Width - w) / 2);
            }
            // Keeps a 2 px margin on every side. Math.Max(2, ...) keeps the upper bound at or
            // above the lower one when the bar is as wide or tall as the monitor, so Clamp still
            // yields 2.
            x = Clamp(x, 2, Math.Max(2, mon.Width - w - 2));
            y = Clamp(y, 2, Math.Max(2, mon.Height - h - 2));
            _extractBar.Location = new Point(x, y);
            _extractBar.Visible = true;
            // BringToFront keeps the bar above any other child controls once it is shown.
            _extractBar.BringToFront();
        }

        private void ShowExtractContextMenu(Point clientPt)
        {
            // The menu is filled inside the callback passed to SafeShowContextMenu. Each item's
            // handler runs only when that item is clicked.
            SafeShowContextMenu(this, clientPt, menu =>
            {
                menu.Items.Add(I18n.T("textract_copy_selected"), null, (s, e) =>
                {
                    // Copy-selected falls back to the full extracted text when nothing is
                    // selected, and silently does nothing when both are empty.
                    string t = BuildSelectedExtractText();
                    if (string.IsNullOrEmpty(t)) t = _extractedText ?? "";
                    if (string.IsNullOrEmpty(t)) return;
                    try
                    {
                        Clipboard.SetText(t);
                        TextEditorService.SaveWorking(t);
                        // Completed is set only after the clipboard write and the working-copy
                        // save have both succeeded. A clipboard exception skips it and shows a
                        // warning instead.
                        Completed = true;
                        if (_extractStatus != null)
                            _extractStatus.Text = I18n.T("textract_copied") + " (" + t.Length + ")";
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, ex.Message, I18n.T("textract_title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                });
                menu.Items.Add(I18n.T("textract_copy_all"), null, (s, e) => CopyAllExtracted());
                menu.Items.Add(I18n.T("textract_mask"), null, (s, e) => CopyMaskedPii());
                menu.Items.Add(I18n.T("textract_mask_blur"), null, (s, e) => BlurPiiWordsOnCanvas());
                menu.Items.Add(I18n.T("textract_notepad"), null, (s, e) => OpenExtractNotepad());
                menu.Items.Add(I18n.T("session_to_markup"), null, (s, e) => SetMode(OverlayMode.Markup));
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(I18n.T("textract_close"), null, (s, e) => Cancel());
            });
        }

        /// <summary>
        /// Starts OCR on the current selection unless the selection is smaller than 5 x 5 or a run
        /// is already busy. When showErrors is false, failures show a dialog only in extract mode.
        /// </summary>
        private void RunRegionOcr(bool showErrors)
        {
            if (_selection.Width < 5 || _selection.Height < 5) return;
            if (_ocrBusy) return;
            // If the last failure was for exactly this rectangle and no result exists, silent
            // calls give up so they don't loop on a failing region. An explicit call clears the
            // marker and retries.
            if (!_ocrFailedSelection.IsEmpty
                && _ocrFailedSelection == _selection
                && _ocr == null)
            {
                if (!showErrors) return;
                _ocrFailedSelection = Rectangle.Empty;
            }
            try
            {
                // Outside extract mode the original image is recorded in history before the
                // selection is frozen.
                if (!IsExtractMode) EnsureOriginalHistory();
                // Freezing must succeed before there is a bitmap to read. A false return aborts
                // without touching the busy state.
                if (!FreezeSelection()) return;
                Bitmap src = _original ?? _canvas;
                if (src == null) return;
                // Cancels the token of any earlier run. Exceptions from Cancel are swallowed.
                try { if (_ocrCts != null) _ocrCts.Cancel(); } catch { }
                _ocrCts = new System.Threading.CancellationTokenSource();
                var token = _ocrCts.Token;
                _ocrBusy = true;
                // The captured gen is compared inside both callbacks. If another run or
                // ClearOcrState has bumped _ocrGeneration meanwhile, the stale result is dropped.
                int gen = ++_ocrGeneration;
                Cursor = System.Windows.Forms.Cursors.AppStarting;
                if (_extractStatus != null) _extractStatus.Text = I18n.T("textract_working");
                SetExtractBarBusy(true, false);
                // ApplyChromeForMode runs after SetExtractBarBusy, so the chrome reflects the busy
                // state.
                ApplyChromeForMode();
                // OCR receives its own clone of the source. Both callbacks dispose it, whatever
                // the outcome.
                Bitmap clone = (Bitmap)src.Clone();
                bool showErr = showErrors;
                OcrService.RecognizeDetailedAsync(clone, detail =>
                {
                    try { clone.Dispose(); } catch { }
                    // Once the form is disposed or has no handle, BeginInvoke cannot be used, so
                    // the result is discarded. Any exception from BeginInvoke itself is swallowed.
                    if (IsDisposed || !IsHandleCreated) return;
                    // BeginInvoke runs the handling on the form's UI thread, where the controls
                    // and selection state may be touched.
                    try { BeginInvoke(new Action(() =>
                    {
                        if (gen != _ocrGeneration) return;
                        ApplyOcrSuccess(detail);
                    })); } catch { }
                }, ex =>
                {
                    try { clone.Dispose(); } catch { }
                    if (IsDisposed || !IsHandleCreated) return;
                    try { BeginInvoke(new Action(() =>
                    {
                        if (gen != _ocrGeneration) return;
                        ApplyOcrFailure(ex, showErr);
                    })); } catch { }
                }, token);
            }
            catch (Exception ex)
            {
                // Exceptions thrown before or while starting recognition take the same failure
                // path as asynchronous ones.
                ApplyOcrFailure(ex, showErrors);
            }
        }

        /// <summary>
        /// Stores a finished OCR result, converts its boxes to overlay coordinates, resets the
        /// selection, updates the status, and applies the auto-copy and open-in-editor settings. A
        /// null detail is handled as a failure with errors shown.
        /// </summary>
        private void ApplyOcrSuccess(OcrResultDetail detail)
        {
            _ocrBusy = false;
            _ocrFailedSelection = Rectangle.Empty;
            Cursor = CaptureCursors.SelectCross;
            if (detail == null)
            {
                ApplyOcrFailure(new InvalidOperationException(I18n.T("textract_empty")), true);
                return;
            }
            _ocr = detail;
            _extractedText = detail.FullText ?? "";

            // OCR boxes are relative to the selection bitmap, so each is shifted by the selection
            // origin. Example: selection at (200,150) and a word at (10,4,30,12) gives
            // (210,154,30,12). A box is dropped only when both sides are at most 1 px. A 0 x 20
            // box is kept with its width raised to 1.
            if (_ocr.Lines != null)
            {
                var filteredLines = new List<OcrLineBox>();
                var flatWords = new List<OcrWordBox>();
                for (int li = 0; li < _ocr.Lines.Count; li++)
                {
                    OcrLineBox ln = _ocr.Lines[li];
                    if (ln.Bounds.Width <= 1 && ln.Bounds.Height <= 1) continue;
                    ln.Bounds = new Rectangle(
                        _selection.X + ln.Bounds.X,
                        _selection.Y + ln.Bounds.Y,
                        Math.Max(1, ln.Bounds.Width),
                        Math.Max(1, ln.Bounds.Height));
                    if (ln.Words != null)
                    {
                        var filteredWords = new List<OcrWordBox>();
                        for (int wi = 0; wi < ln.Words.Count; wi++)
                        {
                            OcrWordBox w = ln.Words[wi];
                            if (w.Bounds.Width <= 1 && w.Bounds.Height <= 1) continue;
                            w.Bounds = new Rectangle(
                                _selection.X + w.Bounds.X,
                                _selection.Y + w.Bounds.Y,
                                Math.Max(1, w.Bounds.Width),
                                Math.Max(1, w.Bounds.Height));
                            // LineIndex is the line's position in filteredLines and WordIndex its
                            // position among that line's kept words. This keeps the indexes
                            // consistent after boxes are dropped. Words of a line whose Words list
                            // is null never enter the flat list.
                            w.LineIndex = filteredLines.Count;
                            w.WordIndex = filteredWords.Count;
                            filteredWords.Add(w);
                            flatWords.Add(w);
                        }
                        ln.Words = filteredWords;
                    }
                    filteredLines.Add(ln);
                }
                // The filtered lists replace the originals on _ocr. From here on, indexes used for
                // selection and hit-testing refer to them.
                _ocr.Lines = filteredLines;
                _ocr.Words = flatWords;
            }

            // Old selection indexes and anchors point into the previous result, so they are reset.
            _selectedLines.Clear();
            _selectedWords.Clear();
            _lineAnchor = -1;
            _wordAnchor = -1;

            int wordCount = _ocr.Words != null ? _ocr.Words.Count : 0;
            int lineCount = _ocr.Lines != null ? _ocr.Lines.Count : 0;
            int textLen = (_extractedText ?? "").Length;
            // A result counts when it has any line or any non-blank full text.
            bool hasResult = lineCount > 0 || !string.IsNullOrWhiteSpace(_extractedText);
            if (_extractStatus != null)
            {
                if (!hasResult)
                {
                    _extractStatus.Text = I18n.T("textract_empty") + " — " + I18n.T("textract_empty_hint");
                }
                else
                {
                    _extractStatus.Text = string.Format(I18n.T("textract_done"), textLen, lineCount)
                        + (wordCount > 0 ? " · " + wordCount + " " + I18n.T("textract_words") : "")
                        + " · " + I18n.T("textract_select_hint");
                }
            }
            if (hasResult)
            {
                // The text is saved as the working copy before the optional clipboard copy. A
                // clipboard failure there is ignored and leaves Completed unchanged.
                TextEditorService.SaveWorking(_extractedText);
                if (AppSettings.AutoCopyText)
                {
                    try { Clipboard.SetText(_extractedText); Completed = true; }
                    catch { }
                }
                if (AppSettings.OpenNotepadAfterOcr)
                {
                    try
                    {
                        // Opening the editor replaces the status with a done message. If opening
                        // throws, the status shows the failure text with the exception message.
                        TextEditorService.SaveAndOpen(_extractedText);
                        if (_extractStatus != null)
                            _extractStatus.Text = string.Format(I18n.T("textract_done"), textLen, lineCount)
                                + " · " + I18n.T("status_notepad_opened");
                    }
                    catch (Exception ex)
                    {
                        if (_extractStatus != null)
                            _extractStatus.Text = I18n.T("textract_fail") + " Notepad: " + ex.Message;
                    }
                }
                else if (_extractStatus != null)
                {
                    // Without the editor option, this overwrites the status set just above with
                    // one that omits the word count.
                    _extractStatus.Text = string.Format(I18n.T("textract_done"), textLen, lineCount)
                        + " · " + I18n.T("textract_select_hint");
                }
            }

            // The bar leaves its busy state; hasResult is passed so it can reflect whether text is
            // available. The Copy All label is reset, which re-lays the bar, before the chrome and
            // focus are updated.
            SetExtractBarBusy(false, hasResult);
            ResetCopyAllButtonLabel();
            ApplyChromeForMode();
            ReleaseDesktopFocus();
            Invalidate();
        }

        /// <summary>
        /// Clears any result and selection and marks the current selection as failed so that silent
        /// retries are skipped. The status shows the exception message, or the empty hint when
        /// there is none.
        /// </summary>
        private void ApplyOcrFailure(Exception ex, bool showErrors)
        {
            _ocrBusy = false;
            Cursor = CaptureCursors.SelectCross;
            _ocr = null;
            _extractedText = "";
            _selectedLines.Clear();
            _selectedWords.Clear();
            _ocrFailedSelection = _selection;
            string msg = ex != null ? ex.Message : "";
            if (string.IsNullOrWhiteSpace(msg)) msg = I18n.T("textract_empty_hint");
            if (_extractStatus != null)
                _extractStatus.Text = I18n.T("textract_fail") + " — " + msg;
            SetExtractBarBusy(false, false);
            // Chrome updates are best-effort here; an exception there does not stop the dialog or
            // the repaint.
            try { ApplyChromeForMode(); } catch { }
            // A dialog appears only for the first failure that asks for one; it asks when
            // showErrors is set or in extract mode. After _ocrFailShown is set, later failures
            // only update the status.
            if (!_ocrFailShown && (showErrors || IsExtractMode))
            {
                _ocrFailShown = true;
                try
                {
                    MessageBox.Show(this,
                        msg + Environment.NewLine + Environment.NewLine + I18n.T("textract_fail_hint"),
                        I18n.T("textract_title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch { }
            }
            Invalidate();
        }

        /// <summary>
        /// Restores the Copy All caption and re-sizes and re-places the bar, since the caption's
        /// width changes the bar's width.
        /// </summary>
        private void ResetCopyAllButtonLabel()
        {
            if (_btnCopyAll == null) return;
            _btnCopyAll.Text = I18n.T("textract_copy_all");
            ResizeExtractBarToContent();
            PositionExtractBar();
        }

        /// <summary>
        /// Click selection for lines. A plain click selects only that line and sets the anchor.
        /// Ctrl toggles one line and moves the anchor. Shift selects the range from the anchor,
        /// replacing the selection unless Ctrl is also held, and leaves the anchor in place.
        /// Example: anchor 2 and a shift-click on 5 selects 2, 3, 4 and 5. Every accepted click
        /// copies with a toast.
        /// </summary>
        private void SelectExtractLine(int index, Keys modifiers)
        {
            if (_ocr == null || _ocr.Lines == null || index < 0 || index >= _ocr.Lines.Count) return;
            bool ctrl = (modifiers & Keys.Control) == Keys.Control;
            bool shift = (modifiers & Keys.Shift) == Keys.Shift;
            if (shift && _lineAnchor >= 0)
            {
                int a = Math.Min(_lineAnchor, index);
                int b = Math.Max(_lineAnchor, index);
                // Line selection clears word selection too, because BuildSelectedExtractText
                // prefers words whenever any are selected.
                if (!ctrl) { _selectedLines.Clear(); _selectedWords.Clear(); }
                for (int i = a; i <= b; i++) _selectedLines.Add(i);
            }
            else if (ctrl)
            {
                if (_selectedLines.Contains(index)) _selectedLines.Remove(index);
                else _selectedLines.Add(index);
                _lineAnchor = index;
            }
            else
            {
                _selectedLines.Clear();
                _selectedWords.Clear();
                _selectedLines.Add(index);
                _lineAnchor = index;
            }
            CopySelectionToClipboard(showToast: true);
        }

        /// <summary>
        /// Same click rules as SelectExtractLine, applied to indexes in the flat word list. The
        /// only difference is when the copy happens.
        /// </summary>
        private void SelectExtractWord(int wordIndex, Keys modifiers)
        {
            if (_ocr == null || _ocr.Words == null || wordIndex < 0 || wordIndex >= _ocr.Words.Count) return;
            bool ctrl = (modifiers & Keys.Control) == Keys.Control;
            bool shift = (modifiers & Keys.Shift) == Keys.Shift;
            if (shift && _wordAnchor >= 0)
            {
                int a = Math.Min(_wordAnchor, wordIndex);
                int b = Math.Max(_wordAnchor, wordIndex);
                if (!ctrl) { _selectedWords.Clear(); _selectedLines.Clear(); }
                for (int i = a; i <= b; i++) _selectedWords.Add(i);
            }
            else if (ctrl)
            {
                if (_selectedWords.Contains(wordIndex)) _selectedWords.Remove(wordIndex);
                else _selectedWords.Add(wordIndex);
                _wordAnchor = wordIndex;
            }
            else
            {
                _selectedWords.Clear();
                _selectedLines.Clear();
                _selectedWords.Add(wordIndex);
                _wordAnchor = wordIndex;
            }
            // The line anchor follows the clicked word's line, so a later shift-click on a line
            // ranges from there.
            _lineAnchor = _ocr.Words[wordIndex].LineIndex;
            // Clicks with Shift or Ctrl copy at once. A plain click only sets
            // _wordCopyOnMouseUpOnly and refreshes the status, without copying here.
            if ((modifiers & (Keys.Shift | Keys.Control)) != 0)
            {
                CopySelectionToClipboard(showToast: true);
            }
            else
            {
                _wordCopyOnMouseUpOnly = true;
                UpdateExtractSelectionStatus();
            }
            InvalidateSelectionRegion();
        }

        /// <summary>
        /// Shows the overall result counts when nothing is selected. Otherwise it shows the
        /// selected word count with its character length, or the selected line count; word
        /// selection takes precedence.
        /// </summary>
        private void UpdateExtractSelectionStatus()
        {
            if (_extractStatus == null || _ocr == null) return;
            int wc = _selectedWords.Count;
            int lc = _selectedLines.Count;
            if (wc == 0 && lc == 0)
            {
                int total = _ocr.Words != null ? _ocr.Words.Count : 0;
                int nlines = _ocr.Lines != null ? _ocr.Lines.Count : 0;
                int nchars = (_extractedText ?? "").Length;
                _extractStatus.Text = string.Format(I18n.T("textract_done"), nchars, nlines)
                    + (total > 0 ? " · " + total + " " + I18n.T("textract_words") : "")
                    + " · " + I18n.T("textract_select_hint");
                return;
            }
            if (wc > 0)
            {
                string st = BuildSelectedExtractText();
                _extractStatus.Text = string.Format(I18n.T("textract_n_words_selected"), wc)
                    + (string.IsNullOrEmpty(st) ? "" : " · " + st.Length + "자")
                    + " · " + I18n.T("textract_select_hint");
            }
            else
            {
                _extractStatus.Text = string.Format(I18n.T("textract_n_selected"), lc)
                    + " · " + I18n.T("textract_select_hint");
            }
            // A status color whose red channel is above 100 is replaced by a fixed dark green.
            // Colors with red at or below 100 are kept.
            if (_extractStatus.ForeColor.R > 100)
                _extractStatus.ForeColor = Color.FromArgb(40, 90, 55);
        }

        /// <summary>
        /// Selects every word, or every line when there are no words. It then copies without a
        /// toast and replaces the copy status with the all-selected message.
        /// </summary>
        private void SelectAllExtract()
        {
            if (_ocr == null) return;
            _selectedLines.Clear();
            _selectedWords.Clear();
            if (_ocr.Words != null && _ocr.Words.Count > 0)
            {
                for (int i = 0; i < _ocr.Words.Count; i++) _selectedWords.Add(i);
            }
            else if (_ocr.Lines != null)
            {
                for (int i = 0; i < _ocr.Lines.Count; i++) _selectedLines.Add(i);
            }
            CopySelectionToClipboard(showToast: false);
            if (_extractStatus != null)
                _extractStatus.Text = I18n.T("textract_all_selected") + " · " + I18n.T("textract_select_hint");
            Invalidate();
        }

        /// <summary>
        /// Replaces the selection with every word whose box intersects r. Boxes that only touch at
        /// an edge don't count as intersecting.
        /// </summary>
        private void SelectWordsInRect(Rectangle r)
        {
            if (_ocr == null || _ocr.Words == null) return;
            _selectedWords.Clear();
            _selectedLines.Clear();
            for (int i = 0; i < _ocr.Words.Count; i++)
            {
                if (r.IntersectsWith(_ocr.Words[i].Bounds))
                    _selectedWords.Add(i);
            }
            InvalidateSelectionRegion();
        }

        /// <summary>
        /// Selects the inclusive index range in either direction. Indexes below 0 or past the end
        /// are skipped rather than rejected.
        /// </summary>
        private void SelectWordRange(int from, int to)
        {
            if (_ocr == null || _ocr.Words == null) return;
            int a = Math.Min(from, to);
            int b = Math.Max(from, to);
            _selectedWords.Clear();
            _selectedLines.Clear();
            for (int i = a; i <= b && i < _ocr.Words.Count; i++)
                if (i >= 0) _selectedWords.Add(i);
            InvalidateSelectionRegion();
        }

        /// <summary>
        /// Returns the word whose box center is closest to p by squared distance, or -1 when there
        /// are no words. Products are computed in long so large offsets cannot overflow int. On a
        /// tie the lower index wins, because only a strictly smaller distance replaces the best.
        /// </summary>
        private int NearestWordIndex(Point p)
        {
            if (_ocr == null || _ocr.Words == null || _ocr.Words.Count == 0) return -1;
            int best = -1;
            long bestD = long.MaxValue;
            for (int i = 0; i < _ocr.Words.Count; i++)
            {
                Rectangle b = _ocr.Words[i].Bounds;
                int cx = b.X + b.Width / 2;
                int cy = b.Y + b.Height / 2;
                long dx = p.X - cx;
                long dy = p.Y - cy;
                long d = dx * dx + dy * dy;
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Repaints the selection grown by 8 px and clipped to the client area, and falls back to a
        /// full repaint when nothing is left.
        /// </summary>
        private void InvalidateSelectionRegion()
        {
            if (_selection.Width > 0)
            {
                Rectangle r = _selection;
                r.Inflate(8, 8);
                r.Intersect(ClientRectangle);
                if (!r.IsEmpty) Invalidate(r);
                else Invalidate();
            }
            else
                Invalidate();
        }

        /// <summary>
        /// Repaints the union of the old and new hover word boxes, grown by 6 px. Out-of-range
        /// indexes such as -1 contribute nothing. If neither box is valid, the whole selection
        /// region is repainted.
        /// </summary>
        private void InvalidateWordHover(int prev, int next)
        {
            Rectangle dirty = Rectangle.Empty;
            if (_ocr != null && _ocr.Words != null)
            {
                if (prev >= 0 && prev < _ocr.Words.Count)
                    dirty = _ocr.Words[prev].Bounds;
                if (next >= 0 && next < _ocr.Words.Count)
                    dirty = dirty.IsEmpty ? _ocr.Words[next].Bounds : Rectangle.Union(dirty, _ocr.Words[next].Bounds);
            }
            if (!dirty.IsEmpty)
            {
                dirty.Inflate(6, 6);
                dirty.Intersect(ClientRectangle);
                if (!dirty.IsEmpty)
                {
                    Invalidate(dirty);
                    return;
                }
            }
            InvalidateSelectionRegion();
        }

        /// <summary>
        /// Copies the selected text and saves it as the working copy. The status label is chosen
        /// as: more than one word gives the word count; exactly one word gives the line-copied
        /// text; otherwise more than one line gives the line count, and anything else gives the
        /// line-copied text. Clipboard exceptions are swallowed silently. An empty selection only
        /// shows the hint.
        /// </summary>
        private void CopySelectionToClipboard(bool showToast)
        {
            string txt = BuildSelectedExtractText();
            if (!string.IsNullOrEmpty(txt))
            {
                try
                {
                    Clipboard.SetText(txt);
                    TextEditorService.SaveWorking(txt);
                    Completed = true;
                    LastStatus = string.Format(I18n.T("textract_copied_n"), txt.Length);
                    if (_extractStatus != null)
                    {
                        string baseLbl = _selectedWords.Count > 1
                            ? string.Format(I18n.T("textract_n_words_selected"), _selectedWords.Count)
                            : (_selectedWords.Count == 1
                                ? I18n.T("textract_line_copied")
                                : (_selectedLines.Count > 1
                                    ? string.Format(I18n.T("textract_n_selected"), _selectedLines.Count)
                                    : I18n.T("textract_line_copied")));
                        _extractStatus.Text = baseLbl + " · " + I18n.T("textract_copied");
                    }
                    ResetCopyAllButtonLabel();
                    if (showToast)
                    {
                        try { SaveToastForm.ShowMessage(this, I18n.T("textract_copied") + " (" + txt.Length + ")"); }
                        catch { }
                    }
                }
                catch { }
            }
            else
            {
                if (_extractStatus != null)
                    _extractStatus.Text = I18n.T("textract_select_hint");
            }
            Invalidate();
        }

        private string BuildSelectedExtractText()
        {
            if (_ocr == null) return "";
            if (_selectedWords.Count > 0 && _ocr.Words != null)
            {
                var idx = new List<int>(_selectedWords);
                idx.Sort();
                var sb = new List<string>();
                int lastLine = -1;
                for (int i = 0; i < idx.Count; i++)
                {
                    int p = idx[i];
                    if (p < 0 || p >= _ocr.Words.Count) continue;
                    OcrWordBox w = _ocr.Words[p];
                    if (lastLine >= 0 && w.LineIndex != lastLine)
                        sb.Add(Environment.NewLine);
                    else if (sb.Count > 0 && !sb[sb.Count - 1].EndsWith(Environment.NewLine))
                        sb.Add(" ");
                    sb.Add(w.Text ?? "");
                    lastLine = w.LineIndex;
                }
                return string.Concat(sb).Trim();
            }
            // Line selection joins the selected lines in line order with NewLine, keeping empty
            // text as empty lines.
            if (_ocr.Lines == null || _ocr.Lines.Count == 0) return "";
            if (_selectedLines.Count == 0) return "";
            var lines = new List<string>();
            for (int i = 0; i < _ocr.Lines.Count; i++)
            {
                if (_selectedLines.Contains(i))
                    lines.Add(_ocr.Lines[i].Text ?? "");
            }
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Copies the full extracted text, and only reports emptiness when it is blank. After a
        /// success the button briefly shows a check caption.
        /// </summary>
        private void CopyAllExtracted()
        {
            string txt = _extractedText ?? "";
            if (string.IsNullOrWhiteSpace(txt))
            {
                if (_extractStatus != null)
                    _extractStatus.Text = I18n.T("textract_empty") + " — " + I18n.T("textract_empty_hint");
                return;
            }
            try
            {
                Clipboard.SetText(txt);
                TextEditorService.SaveWorking(txt);
                Completed = true;
                LastStatus = string.Format(I18n.T("textract_copied_n"), txt.Length);
                if (_extractStatus != null)
                    _extractStatus.Text = "✓ " + I18n.T("textract_copy_all") + " (" + txt.Length + ")";

                if (_btnCopyAll != null)
                {
                    _btnCopyAll.Text = "✓ " + I18n.T("textract_copied");
                    ResizeExtractBarToContent();
                    PositionExtractBar();
                    // The one-shot timer restores the caption after 1500 ms. It stops and disposes
                    // itself on its first tick.
                    var restore = new Timer { Interval = 1500 };
                    restore.Tick += (s, e) =>
                    {
                        restore.Stop();
                        restore.Dispose();
                        ResetCopyAllButtonLabel();
                    };
                    restore.Start();
                }
                try { SaveToastForm.ShowMessage(this, I18n.T("textract_copy_all") + " (" + txt.Length + ")"); }
                catch { }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, I18n.T("textract_title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Masks PII in the selected text, or in the full text when the selection is blank, then
        /// copies the result and saves it as the working copy.
        /// </summary>
        private void CopyMaskedPii()
        {
            string raw = BuildSelectedExtractText();
            if (string.IsNullOrWhiteSpace(raw)) raw = _extractedText ?? "";
            if (string.IsNullOrWhiteSpace(raw))
            {
                if (_extractStatus != null) _extractStatus.Text = I18n.T("textract_empty");
                return;
            }
            string masked = OcrService.MaskPiiInText(raw);
            try
            {
                Clipboard.SetText(masked);
                TextEditorService.SaveWorking(masked);
                Completed = true;
                if (_extractStatus != null)
                    _extractStatus.Text = "✓ " + I18n.T("textract_mask_copied");
                try { SaveToastForm.ShowMessage(this, I18n.T("textract_mask_copied")); } catch { }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, I18n.T("textract_title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Pixelates every word OcrService flags as PII directly on the canvas. Overlay boxes are
        /// shifted back by the selection origin into canvas coordinates, grown by 2 px and clipped
        /// to the canvas. Boxes with 2 px or less left on a side are dropped. Example: word
        /// (210,154,30,12) with selection at (200,150) becomes (10,4,30,12), then (8,2,34,16).
        /// </summary>
        private void BlurPiiWordsOnCanvas()
        {
            if (_ocr == null || _ocr.Words == null || _canvas == null) return;
            var rects = new List<Rectangle>();
            for (int i = 0; i < _ocr.Words.Count; i++)
            {
                OcrWordBox w = _ocr.Words[i];
                if (!OcrService.LooksLikePii(w.Text)) continue;
                Rectangle rr = new Rectangle(
                    w.Bounds.X - _selection.X,
                    w.Bounds.Y - _selection.Y,
                    w.Bounds.Width, w.Bounds.Height);
                rr.Inflate(2, 2);
                rr.Intersect(new Rectangle(0, 0, _canvas.Width, _canvas.Height));
                if (rr.Width > 2 && rr.Height > 2) rects.Add(rr);
            }
            if (rects.Count == 0)
            {
                if (_extractStatus != null) _extractStatus.Text = I18n.T("textract_mask_none");
                return;
            }
            // A single undo entry is pushed before all the rectangles are pixelated, so one undo
            // reverts the whole batch.
            PushUndo();
            for (int i = 0; i < rects.Count; i++) Pixelate(rects[i]);
            _canvasDirty = true;
            _selectionFrozen = true;
            // _historySaved is cleared before EnsureOriginalHistory runs.
            _historySaved = false;
            EnsureOriginalHistory();
            if (_extractStatus != null)
                _extractStatus.Text = I18n.T("textract_mask_blurred") + " (" + rects.Count + ")";
            Invalidate();
        }

        /// <summary>
        /// Saves and opens the full extracted text, even when it is empty. Failures are shown in a
        /// warning dialog.
        /// </summary>
        private void OpenExtractNotepad()
        {
            try
            {
                TextEditorService.SaveAndOpen(_extractedText ?? "");
                LastStatus = I18n.T("status_notepad_opened");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, I18n.T("textract_title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Returns the first word, in list order, whose box grown by 2 px contains p, or -1. Boxes
        /// of at most 1 x 1 are skipped.
        /// </summary>
        private int HitExtractWord(Point p)
        {
            if (_ocr == null || _ocr.Words == null) return -1;
            for (int i = 0; i < _ocr.Words.Count; i++)
            {
                Rectangle b = _ocr.Words[i].Bounds;
                if (b.Width <= 1 && b.Height <= 1) continue;
                b.Inflate(2, 2);
                if (b.Contains(p)) return i;
            }
            return -1;
        }

        /// <summary>
        /// The same as HitExtractWord for lines, with a looser margin of 4 px horizontally and 3 px
        /// vertically.
        /// </summary>
        private int HitExtractLine(Point p)
        {
            if (_ocr == null || _ocr.Lines == null) return -1;
            for (int i = 0; i < _ocr.Lines.Count; i++)
            {
                Rectangle b = _ocr.Lines[i].Bounds;
                if (b.Width <= 1 && b.Height <= 1) continue;
                b.Inflate(4, 3);
                if (b.Contains(p)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Cancels any OCR in flight and bumps the generation so its callback is ignored. It then
        /// resets result, hover, anchor, selection and drag state, and disposes the canvas, the
        /// original and every bitmap on the undo stack. Afterwards RunRegionOcr has no bitmap until
        /// the selection is frozen again.
        /// </summary>
        private void ClearOcrState()
        {
            try { if (_ocrCts != null) _ocrCts.Cancel(); } catch { }
            _ocrBusy = false;
            _ocrGeneration++;
            _ocr = null;
            _extractedText = null;
            _hoverLine = -1;
            _hoverWord = -1;
            _lineAnchor = -1;
            _wordAnchor = -1;
            _selectedLines.Clear();
            _selectedWords.Clear();
            _wordDragging = false;
            _wordCopyOnMouseUpOnly = false;
            _ocrFailedSelection = Rectangle.Empty;
            _selectionFrozen = false;
            _historySaved = false;
            if (_canvas != null) { _canvas.Dispose(); _canvas = null; }
            if (_original != null) { _original.Dispose(); _original = null; }
            while (_undo.Count > 0)
            {
                Bitmap b = _undo.Pop();
                if (b != null) b.Dispose();
            }
        }

        /// <summary>
        /// Handles 0 and 4 share one diagonal cursor and 2 and 6 the other. Handles 1 and 5 get the
        /// vertical resize cursor and 3 and 7 the horizontal one. Any other value, including -1,
        /// gets the crosshair.
        /// </summary>
        private static Cursor CursorForHandle(int handle)
        {
            switch (handle)
            {
                case 0:
                case 4: return System.Windows.Forms.Cursors.SizeNWSE;
                case 2:
                case 6: return System.Windows.Forms.Cursors.SizeNESW;
                case 1:
                case 5: return System.Windows.Forms.Cursors.SizeNS;
                case 3:
                case 7: return System.Windows.Forms.Cursors.SizeWE;
                default: return CaptureCursors.SelectCross;
            }
        }

        /// <summary>
        /// With no tool active the crosshair is used. The Text tool gets an I-beam, and every other
        /// tool gets the default arrow.
        /// </summary>
        private Cursor CursorForActiveTool()
        {
            if (!_tool.HasValue) return CaptureCursors.SelectCross;
            if (_tool.Value == DrawTool.Text) return System.Windows.Forms.Cursors.IBeam;
            return System.Windows.Forms.Cursors.Default;
        }

        private Cursor SelectAimCursor()
        {
            return CaptureCursors.SelectCross;
        }

        /// <summary>
        /// Assigns only when the cursor object differs, which avoids repeated cursor changes on
        /// each mouse move. Null is ignored.
        /// </summary>
        private void SetOverlayCursor(System.Windows.Forms.Cursor cursor)
        {
            if (cursor == null) return;
            if (!ReferenceEquals(Cursor, cursor))
                Cursor = cursor;
        }

        /// <summary>
        /// Chooses the pointer shape while hovering. It leaves the cursor unchanged during select,
        /// move, resize or draw operations. Over the chrome the default arrow is shown.
        /// </summary>
        private void UpdateHoverCursor(Point point)
        {
            if (_selecting || _moving || _resizeHandle >= 0 || _drawing)
                return;
            if (IsOverChrome(point))
            {
                _hoverHandle = -1;
                SetOverlayCursor(System.Windows.Forms.Cursors.Default);
                return;
            }
            if (_selection.Width >= 2)
            {
                // Resize handles are active only while the selection is not frozen, or in extract
                // mode. _hoverHandle avoids setting the cursor again while staying on the same
                // handle.
                if (!_selectionFrozen || IsExtractMode)
                {
                    int hit = HitHandle(point);
                    if (hit >= 0)
                    {
                        if (_hoverHandle != hit)
                        {
                            _hoverHandle = hit;
                            SetOverlayCursor(CursorForHandle(hit));
                        }
                        return;
                    }
                }
                // Inside the selection the cursor follows the active tool if there is one.
                // Otherwise a frozen selection outside extract mode gets the default arrow, and
                // anything else gets the move cursor.
                if (_selection.Contains(point))
                {
                    _hoverHandle = -1;
                    if (_tool.HasValue)
                        SetOverlayCursor(CursorForActiveTool());
                    else if (_selectionFrozen && !IsExtractMode)
                        SetOverlayCursor(System.Windows.Forms.Cursors.Default);
                    else
                        SetOverlayCursor(System.Windows.Forms.Cursors.SizeAll);
                    return;
                }
            }
            // Outside the selection, or with no selection, the aiming crosshair is shown.
            _hoverHandle = -1;
            SetOverlayCursor(SelectAimCursor());
        }
    }
}
