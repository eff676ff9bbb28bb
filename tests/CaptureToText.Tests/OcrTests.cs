/*
 * Tests OCR against text rendered at known places. It covers plain recognition, the detailed run
 * with word boxes and cancellation, picking the best of several runs, phone and email masking, and
 * saving OCR text. TextImage is the shared fixture, also used by the overlay and product tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CaptureToText.Tests
{
    public class OcrTests
    {
        internal static Bitmap TextImage(string text, int w, int h, float size, Point at)
        {
            // Draws black anti-aliased DejaVu Sans on white at the given point; the caller owns
            // and disposes the bitmap.
            Bitmap b = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(b))
            using (Font f = new Font("DejaVu Sans", size))
            {
                g.Clear(Color.White);
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                g.DrawString(text, f, Brushes.Black, at);
            }
            return b;
        }

        [Fact]
        public void RecognizeBitmapReadsARenderedEnglishLine()
        {
            using (Bitmap b = TextImage("Hello capture world", 420, 60, 18, new Point(10, 12)))
                Assert.Equal("Hello capture world", OcrService.RecognizeBitmap(b).Trim());
        }

        [Fact]
        public void DetailedRunGivesBoxesInTheBitmapsPixelsAndHonoursCancellation()
        {
            // The text starts at x = 100, so word boxes near 100 show they are in the bitmap's own
            // pixels.
            using (Bitmap b = TextImage("alpha beta\ngamma", 500, 120, 18, new Point(100, 20)))
            {
                OcrResultDetail got = null;
                Exception err = null;
                var done = new ManualResetEventSlim();
                // Success and error both set the event, so the wait ends either way; after 30 s
                // the test fails.
                OcrService.RecognizeDetailedAsync(b, d => { got = d; done.Set(); }, e => { err = e; done.Set(); }, CancellationToken.None);
                Assert.True(done.Wait(30000));
                Assert.Null(err);
                Assert.Equal(2, got.Lines.Count);
                OcrWordBox alpha = got.Words.First(w => w.Text == "alpha");
                Assert.InRange(alpha.Bounds.X, 95, 115);
                Assert.InRange(alpha.Bounds.Y, 20, 35);
                Assert.InRange(alpha.Bounds.Width, 40, 80);
                Assert.Equal(1, got.Words.First(w => w.Text == "gamma").LineIndex);

                var cts = new CancellationTokenSource();
                bool called = false;
                // Cancelling right after the start and then waiting 3 s must leave both callbacks
                // uncalled.
                OcrService.RecognizeDetailedAsync(b, d => called = true, e => called = true, cts.Token);
                cts.Cancel();
                Thread.Sleep(3000);
                Assert.False(called);
            }
        }

        [Fact]
        public void PickBestPrefersTheRunThatReadsAsWordsOfItsScript()
        {
            // Each pair sets readable text beside a run that is mostly misread characters. The
            // readable one must win wherever it sits in the list.
            var eng = new OcrResultDetail { FullText = "Order total 12,000" };
            var korOnEnglish = new OcrResultDetail { FullText = "0rd좌 t0ta| 12,000" };
            Assert.Same(eng, OcrService.PickBest(new List<OcrResultDetail> { korOnEnglish, eng }));
            var engOnKorean = new OcrResultDetail { FullText = "AHE 3t% ol" };
            var kor = new OcrResultDetail { FullText = "상품 가격 안내" };
            Assert.Same(kor, OcrService.PickBest(new List<OcrResultDetail> { engOnKorean, kor }));
            var digitsGarbage = new OcrResultDetail { FullText = "히 1018 [060 0801701170" };
            var english = new OcrResultDetail { FullText = "alpha beta gamma" };
            Assert.Same(english, OcrService.PickBest(new List<OcrResultDetail> { english, digitsGarbage }));
            // A null entry and a result with no text give null rather than a pick.
            Assert.Null(OcrService.PickBest(new List<OcrResultDetail> { null, new OcrResultDetail() }));
        }

        [Fact]
        public void PiiIsPhonesAndEmailsOnly()
        {
            // Phones keep only their last four digits, and emails only the first character of the
            // local part. The domain is kept.
            Assert.Equal("Call ***-****-5678 or m***@shop.example now",
                OcrService.MaskPiiInText("Call 010-1234-5678 or mail@shop.example now"));
            // Plain numbers and years are left alone.
            Assert.Equal("Order 12345 on 2024", OcrService.MaskPiiInText("Order 12345 on 2024"));
            Assert.True(OcrService.LooksLikePii("010-1234-5678"));
            // An international prefix and a trailing comma still count as a phone number.
            Assert.True(OcrService.LooksLikePii("+82-10-1234-5678,"));
            Assert.True(OcrService.LooksLikePii("kim@mail.co.kr"));
            Assert.False(OcrService.LooksLikePii("price"));
            Assert.False(OcrService.LooksLikePii("2024-05-01"));
        }

        [Fact]
        public void TextSaveWritesAnOcrFileOnlyForNonEmptyText()
        {
            string folder = AppSettings.GetOcrFolder();
            int before = Directory.GetFiles(folder, "ocr-*.txt").Length;
            // Whitespace-only text writes no file.
            TextEditorService.Save("   ");
            Assert.Equal(before, Directory.GetFiles(folder, "ocr-*.txt").Length);
            TextEditorService.Save("some text");
            Assert.Equal(before + 1, Directory.GetFiles(folder, "ocr-*.txt").Length);
            // LastTextPath points at the file just written.
            Assert.Equal("some text", File.ReadAllText(TextEditorService.LastTextPath));
        }
    }
}
