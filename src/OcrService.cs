/*
 * Turns a bitmap into OCR text and boxes by upscaling small captures, saving them as a temporary
 * PNG and passing that path and the scale used to TesseractOcr.TryRecognize. RecognizeBitmap and
 * RecognizeDetailedAsync both wrap RecognizeDetailed; the async form runs it on a thread-pool
 * thread and checks cancellation only after recognition ends. PickBest chooses among several
 * results by a word score. The two shared regexes serve MaskPiiInText, which rewrites text, and
 * LooksLikePii, which tests one word; both count a phone match only when it holds at least nine
 * digits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace CaptureToText
{
    /// <summary>Recognises a bitmap through <see cref="TesseractOcr"/> (eng + kor) and finds phone numbers / e-mails.</summary>
    internal static class OcrService
    {
        /// <summary>Captures whose longer side is under this are upscaled 2× before recognition.</summary>
        private const int UpscaleBelowPx = 1600;

        private static readonly Regex Email = new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}");
        /// <summary>
        /// The lookbehind rejects a start right after a word character or '+', so digits inside a
        /// word are skipped. The body needs a digit, at least seven digits or separators, and a
        /// closing digit, so the shortest match is nine characters.
        /// </summary>
        private static readonly Regex Phone = new Regex(@"(?<![\w+])\+?\(?\d[\d\s().-]{7,}\d(?!\w)");

        public static string RecognizeBitmap(Bitmap bitmap)
        {
            OcrResultDetail d = RecognizeDetailed(bitmap);
            // A null result (no text found) becomes an empty string rather than null.
            return d == null ? "" : d.FullText;
        }

        /// <summary>Recognises on a worker thread; a cancelled run calls neither callback.</summary>
        public static void RecognizeDetailedAsync(Bitmap bitmap, Action<OcrResultDetail> onDone, Action<Exception> onError, CancellationToken token)
        {
            // The token is not passed into recognition, so a cancelled run still does the full
            // work and only its callbacks are dropped. The bitmap is read on the pool thread, so
            // the caller must keep it alive and unchanged meanwhile. Callbacks also run on that
            // thread, not the UI thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                OcrResultDetail d;
                try { d = RecognizeDetailed(bitmap); }
                catch (Exception ex)
                {
                    // An error that arrives after cancellation is swallowed, like a result.
                    if (!token.IsCancellationRequested && onError != null) onError(ex);
                    return;
                }
                if (!token.IsCancellationRequested && onDone != null) onDone(d);
            });
        }

        /// <summary>Word and line boxes in the bitmap's own pixels; null when no text was found.</summary>
        public static OcrResultDetail RecognizeDetailed(Bitmap bitmap)
        {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            if (!TesseractOcr.IsAvailable) throw new InvalidOperationException(I18n.T("textract_fail"));
            // Example: 1200×800 has longest side 1200 < 1600, so it becomes 2400×1600. A 1920×1080
            // capture keeps scale 1.
            double scale = Math.Max(bitmap.Width, bitmap.Height) < UpscaleBelowPx ? 2.0 : 1.0;
            // A GUID name keeps concurrent runs from overwriting each other's file.
            string tmp = Path.Combine(Path.GetTempPath(), "ctt-ocr-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                int w = (int)(bitmap.Width * scale), h = (int)(bitmap.Height * scale);
                // The copy is drawn onto white with no alpha, so transparent source pixels end up
                // white in the PNG.
                using (Bitmap scaled = new Bitmap(w, h, PixelFormat.Format24bppRgb))
                {
                    using (Graphics g = Graphics.FromImage(scaled))
                    {
                        g.Clear(Color.White);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.DrawImage(bitmap, new Rectangle(0, 0, w, h));
                    }
                    scaled.Save(tmp, ImageFormat.Png);
                }
                // The scale passed here is the same one used for the resize above.
                return TesseractOcr.TryRecognize(tmp, scale);
            }
            finally
            {
                // The file is removed whether recognition returned or threw. A failed delete is
                // ignored so it cannot replace the result or the original exception.
                try { File.Delete(tmp); } catch { }
            }
        }

        /// <summary>Of the eng and kor runs, the one whose text reads most like words of its script.</summary>
        public static OcrResultDetail PickBest(List<OcrResultDetail> runs)
        {
            OcrResultDetail best = null;
            int bestScore = int.MinValue;
            // A null list gives null, and so does a list whose runs are all null or blank.
            if (runs == null) return null;
            foreach (OcrResultDetail r in runs)
            {
                if (r == null || string.IsNullOrWhiteSpace(r.FullText)) continue;
                int s = WordScore(r.FullText);
                // Because the comparison is strict, the earlier run wins a tie. Starting at
                // int.MinValue lets a run with a negative score still be chosen.
                if (s > bestScore) { best = r; bestScore = s; }
            }
            return best;
        }

        /// <summary>Hangul words count twice their length, Latin words (letters, maybe digits) their length, numbers nothing; mixed garbage counts against.</summary>
        private static int WordScore(string text)
        {
            int score = 0;
            // A null separator array splits on any whitespace.
            foreach (string raw in text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = raw.Trim('.', ',', ':', ';', '!', '?', '"', '\'', '(', ')', '[', ']', '-');
                if (t.Length == 0) continue;
                bool hangul = true, latin = true, letter = false;
                foreach (char c in t)
                {
                    if (char.IsLetter(c)) letter = true;
                    // U+AC00 to U+D7A3 is the precomposed Hangul syllable block, so loose jamo
                    // make a word non-Hangul.
                    if (c < '\uAC00' || c > '\uD7A3') hangul = false;
                    if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))) latin = false;
                }
                // Examples: "안녕" scores 4, "Hello," trims to "Hello" and scores 5, "2024" scores 0
                // (no letter), and "ab가" fits neither script and scores -3.
                score += hangul ? 2 * t.Length : latin ? (letter ? t.Length : 0) : -t.Length;
            }
            return score;
        }

        /// <summary>Masks phone numbers (all digits but the last four) and e-mails (local part but its first letter).</summary>
        public static string MaskPiiInText(string text)
        {
            // Null gives "", and an empty string is returned as it is.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            string s = Email.Replace(text, m =>
            {
                int at = m.Value.IndexOf('@');
                return m.Value.Substring(0, 1) + new string('*', Math.Max(1, at - 1)) + m.Value.Substring(at);
            });
            return Phone.Replace(s, m =>
            {
                // Matches with fewer than nine digits, such as short codes, are left unchanged.
                if (CountDigits(m.Value) < 9) return m.Value;
                char[] c = m.Value.ToCharArray();
                int keep = 4;
                // The scan runs right to left, keeping the last four digits and leaving separators
                // in place: "010-1234-5678" becomes "***-****-5678".
                for (int i = c.Length - 1; i >= 0; i--)
                {
                    if (!char.IsDigit(c[i])) continue;
                    if (keep > 0) keep--;
                    else c[i] = '*';
                }
                return new string(c);
            });
        }

        /// <summary>True when one OCR word is a phone number or an e-mail address.</summary>
        public static bool LooksLikePii(string word)
        {
            if (string.IsNullOrWhiteSpace(word)) return false;
            // Leading and trailing whitespace goes first, then surrounding punctuation such as
            // brackets and a trailing period.
            string w = word.Trim().Trim('.', ',', ';', ':', '(', ')', '<', '>');
            Match m = Email.Match(w);
            // Requiring the match length to equal the word length means the whole word must match,
            // not just part of it.
            if (m.Success && m.Length == w.Length) return true;
            m = Phone.Match(w);
            return m.Success && m.Length == w.Length && CountDigits(w) >= 9;
        }

        /// <summary>
        /// char.IsDigit accepts any Unicode decimal digit, not only ASCII 0–9.
        /// </summary>
        private static int CountDigits(string s)
        {
            int n = 0;
            foreach (char c in s) if (char.IsDigit(c)) n++;
            return n;
        }
    }
}
