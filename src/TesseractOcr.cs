/*
 * Runs OCR on a PNG file with locally stored Tesseract language data, trying English and Korean
 * engines and keeping one result. The engines are opened lazily and at most once by Ensure, which
 * finds the tessdata folder next to the executable or one level up. TryRecognize loads the image,
 * runs each available engine through ProcessPix under the shared lock, and hands the per-engine
 * results to OcrService.PickBest. ProcessPix walks the Tesseract result iterator word by word,
 * maps each word box back to logical pixels using the caller's scale, groups words into lines, and
 * builds the full text from those lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Tesseract;

namespace CaptureToText
{
    /// <summary>
    /// Bundled Tesseract (eng+kor).
    /// </summary>
    internal static class TesseractOcr
    {
        /// <summary>Tesseract native/managed interop is not free-threaded,
        /// so engine use is serialized for the process.</summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Either engine may be null when its traineddata file is absent or failed to open;
        /// ProcessPix skips a null engine.
        /// </summary>
        private static TesseractEngine _eng;
        private static TesseractEngine _kor;
        private static string _lang;
        /// <summary>
        /// Set once the first initialization attempt starts, so a failed setup is not retried for
        /// the life of the process.
        /// </summary>
        private static bool _tried;
        private static bool _available;

        /// <summary>
        /// Reading either property triggers the one-time initialization.
        /// </summary>
        public static bool IsAvailable { get { Ensure(); return _available; } }
        /// <summary>
        /// Yields "eng|kor", "eng" or "kor" for the engines that opened, or an empty string when
        /// none did.
        /// </summary>
        public static string LangSpec { get { Ensure(); return _lang ?? ""; } }

        public static OcrResultDetail TryRecognize(string pngPath, double scale)
        {
            if (string.IsNullOrEmpty(pngPath) || !File.Exists(pngPath)) return null;
            Ensure();
            if (!_available) return null;
            // Scales below 0.01, including zero and negatives, are replaced by 1 so the coordinate
            // division below stays finite.
            if (scale < 0.01) scale = 1;

            try
            {
                // The lock covers loading and both engine runs, so concurrent callers are
                // processed one image at a time.
                lock (Gate)
                {
                    List<OcrResultDetail> runs = new List<OcrResultDetail>();
                    using (Pix pix = Pix.LoadFromFile(pngPath))
                    {
                        /* The Korean engine gets its own clone of the image. */
                        Pix korPix = null;
                        try
                        {
                            // Each engine processes its own Pix instance; the clone is disposed in
                            // the finally block and the original by the using block.
                            korPix = pix.Clone();
                            OcrResultDetail r = ProcessPix(_eng, pix, scale);
                            if (r != null) runs.Add(r);
                            OcrResultDetail k = ProcessPix(_kor, korPix, scale);
                            if (k != null) runs.Add(k);
                        }
                        finally
                        {
                            if (korPix != null)
                            {
                                try { korPix.Dispose(); }
                                catch { }
                            }
                        }
                    }
                    // The list holds zero, one or two results depending on which engines produced
                    // non-blank text.
                    return OcrService.PickBest(runs);
                }
            }
            catch (Exception ex)
            {
                try { Program.Log("tesseract: " + ex.Message); } catch { }
                // Any failure in loading or recognition is logged and reported as no result rather
                // than thrown.
                return null;
            }
        }

        private static OcrResultDetail ProcessPix(TesseractEngine engine, Pix pix, double scale)
        {
            if (engine == null || pix == null) return null;
            using (Page page = engine.Process(pix))
            {
                OcrResultDetail d = new OcrResultDetail();
                List<string> picked = new List<string>();
                // Zero-based index of completed lines, stored on each word so words can be matched
                // to their line.
                int lineSeq = 0;

                using (ResultIterator it = page.GetIterator())
                {
                    // With no iterator there are no boxes, so only the page text is returned.
                    if (it == null)
                    {
                        d.FullText = page.GetText()?.Trim() ?? "";
                        return string.IsNullOrWhiteSpace(d.FullText) ? null : d;
                    }

                    it.Begin();
                    OcrLineBox curLine = new OcrLineBox("", Rectangle.Empty);
                    int wordInLine = 0;
                    // True once the current line has received at least one word; the line's bounds
                    // start from that first word box.
                    bool inLine = false;

                    do
                    {
                        string txt = it.GetText(PageIteratorLevel.Word)?.Trim();
                        Rect box;
                        if (!string.IsNullOrEmpty(txt)
                            && it.TryGetBoundingBox(PageIteratorLevel.Word, out box))
                        {
                            /* Pre-upscale raster px → inverse scale to logical (100%) px. */
                            int x = (int)Math.Floor(box.X1 / scale);
                            int y = (int)Math.Floor(box.Y1 / scale);
                            // Left and top are floored and right and bottom ceiled so the box
                            // never shrinks; with scale 2, X1 101 and X2 205 give x 50, right 103
                            // and width 53.
                            int right = (int)Math.Ceiling(box.X2 / scale);
                            int bottom = (int)Math.Ceiling(box.Y2 / scale);
                            // Width and height are kept at least 1 so a degenerate box still
                            // yields a valid rectangle.
                            int bw = Math.Max(1, right - x);
                            int bh = Math.Max(1, bottom - y);
                            Rectangle wr = new Rectangle(x, y, bw, bh);

                            if (!inLine)
                            {
                                curLine = new OcrLineBox("", wr);
                                inLine = true;
                                wordInLine = 0;
                            }
                            else
                            {
                                // Line bounds grow to the union of all its word boxes.
                                curLine.Bounds = Rectangle.Union(curLine.Bounds, wr);
                            }

                            OcrWordBox ow = new OcrWordBox(txt, wr, lineSeq, wordInLine);
                            curLine.Words.Add(ow);
                            d.Words.Add(ow);
                            wordInLine++;
                        }

                        // Reached at the last word of a text line; the words gathered so far
                        // become one line joined by single spaces.
                        if (it.IsAtFinalOf(PageIteratorLevel.TextLine, PageIteratorLevel.Word))
                        {
                            if (inLine && curLine.Words.Count > 0)
                            {
                                List<string> ws = new List<string>();
                                for (int wi = 0; wi < curLine.Words.Count; wi++)
                                    ws.Add(curLine.Words[wi].Text);
                                curLine.Text = string.Join(" ", ws.ToArray());
                                d.Lines.Add(curLine);
                                picked.Add(curLine.Text);
                                lineSeq++;
                            }
                            // Reset even for lines that produced no usable words, so the next word
                            // starts a fresh line.
                            inLine = false;
                            curLine = new OcrLineBox("", Rectangle.Empty);
                        }
                    }
                    while (it.Next(PageIteratorLevel.Word));

                    // Flushes a line still open when the iterator ends without reporting the end
                    // of that line.
                    if (inLine && curLine.Words.Count > 0)
                    {
                        List<string> ws = new List<string>();
                        for (int wi = 0; wi < curLine.Words.Count; wi++)
                            ws.Add(curLine.Words[wi].Text);
                        curLine.Text = string.Join(" ", ws.ToArray());
                        d.Lines.Add(curLine);
                        picked.Add(curLine.Text);
                    }
                }

                // When no line had words, the page's plain text is used instead.
                if (picked.Count == 0)
                    d.FullText = page.GetText()?.Trim() ?? "";
                else
                    d.FullText = string.Join(Environment.NewLine, picked.ToArray());

                // A blank result is returned as null so it is not counted as a run.
                return string.IsNullOrWhiteSpace(d.FullText) ? null : d;
            }
        }

        private static void Ensure()
        {
            lock (Gate)
            {
                if (_tried) return;
                _tried = true;
                try
                {
                    string filesDir = TessDataFilesDir();
                    if (string.IsNullOrEmpty(filesDir) || !Directory.Exists(filesDir))
                    {
                        Program.Log("tesseract: tessdata missing");
                        return;
                    }
                    // Sets TESSDATA_PREFIX to the found folder for the native library; a failure
                    // to set it is ignored.
                    try { Environment.SetEnvironmentVariable("TESSDATA_PREFIX", filesDir); }
                    catch { }

                    List<string> parts = new List<string>();
                    // Each engine is opened only when its traineddata file exists, and
                    // availability needs at least one to open.
                    if (File.Exists(Path.Combine(filesDir, "eng.traineddata")))
                    {
                        _eng = OpenEngine(filesDir, "eng");
                        if (_eng != null) parts.Add("eng");
                    }
                    if (File.Exists(Path.Combine(filesDir, "kor.traineddata")))
                    {
                        _kor = OpenEngine(filesDir, "kor");
                        if (_kor != null) parts.Add("kor");
                    }

                    if (parts.Count == 0)
                    {
                        Program.Log("tesseract: no traineddata");
                        return;
                    }

                    _lang = string.Join("|", parts.ToArray());
                    _available = true;
                    Program.Log("tesseract ready lang=" + _lang + " data=" + filesDir);
                }
                catch (Exception ex)
                {
                    // On an unexpected error both engine references are cleared and OCR stays
                    // unavailable.
                    _available = false;
                    _eng = null;
                    _kor = null;
                    try { Program.Log("tesseract init: " + ex.Message); } catch { }
                }
            }
        }

        private static TesseractEngine OpenEngine(string filesDir, string lang)
        {
            try
            {
                // Uses the LSTM engine only and presets 300 DPI; failure to set the DPI variable
                // is ignored and the engine is still returned.
                TesseractEngine eng = new TesseractEngine(filesDir, lang, EngineMode.LstmOnly);
                try { eng.SetVariable("user_defined_dpi", "300"); }
                catch { /* ignore */ }
                return eng;
            }
            catch (Exception ex)
            {
                try { Program.Log("tesseract open " + lang + ": " + ex.Message); } catch { }
                return null;
            }
        }

        private static string EnginePrefix()
        {
            try
            {
                /* Installed layout can be exe-beside / tessdata
                 * or prefix/tessdata. Probe both. */
                string beside = AppDomain.CurrentDomain.BaseDirectory;
                // The executable's folder wins when its tessdata holds either language file.
                if (File.Exists(Path.Combine(beside, "tessdata", "eng.traineddata"))
                    || File.Exists(Path.Combine(beside, "tessdata", "kor.traineddata")))
                    return beside;
                // The parent folder is chosen only when its tessdata holds the English file;
                // otherwise the executable's folder is returned anyway.
                string parent = Path.GetFullPath(Path.Combine(beside, ".."));
                if (File.Exists(Path.Combine(parent, "tessdata", "eng.traineddata")))
                    return parent;
            }
            catch { /* ignore */ }
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        private static string TessDataFilesDir()
        {
            return Path.Combine(EnginePrefix(), "tessdata");
        }
    }
}
