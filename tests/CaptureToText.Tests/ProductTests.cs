/*
 * Tests the product image tools. It covers splitting a tall image at uniform rows, the clarity
 * filter, trimming and whitening a product cut, and the handoff that copies the newest saved image
 * into a draft folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace CaptureToText.Tests
{
    public class ProductTests
    {
        /// <summary>Bands of colour with a dark bar (no uniform rows), separated by white gaps 590–609, 1190–1209, …</summary>
        private static Bitmap Tall(int height)
        {
            // Each 600-row band has 10 white rows, then 580 coloured rows with a black 30-pixel
            // bar that shifts right by 40 per band, then 10 white rows. The bar keeps coloured
            // rows from being uniform, so only the white gaps can serve as cut rows.
            Bitmap b = new Bitmap(800, height);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.Clear(Color.White);
                for (int top = 0, i = 0; top < height; top += 600, i++)
                {
                    g.FillRectangle(new SolidBrush(Color.FromArgb(60 * i % 256, 90, 160)), 0, top + 10, 800, 580);
                    g.FillRectangle(Brushes.Black, 100 + 40 * i, top + 10, 30, 580);
                }
            }
            return b;
        }

        [Fact]
        public void SplitCutsAtUniformRowsWithinThePanelLimit()
        {
            using (Bitmap b = Tall(3000))
            {
                // 3000 rows make five bands, with cuts at 600k − 1: 599, 1199, 1799 and 2399. A
                // limit of 3 keeps only the first two cuts.
                Assert.Equal(new[] { 599, 1199, 1799, 2399 }, ProductHandoffService.FindSplitRows(b, 10));
                Assert.Equal(new[] { 599, 1199 }, ProductHandoffService.FindSplitRows(b, 3));
                string msg = ProductHandoffService.RunSplitHandoff(null, b, 10);
                // Four cuts give five panels, the count the done message carries.
                Assert.Equal(string.Format(I18n.T("product_split_done"), 5), msg);
            }
            using (Bitmap shortOne = Tall(700))
                Assert.Equal(I18n.T("product_split_too_short"), ProductHandoffService.RunSplitHandoff(null, shortOne, 10));
        }

        [Fact]
        public void ClarityGrowsWithTheLevelAndKeepsTheSize()
        {
            using (Bitmap src = OcrTests.TextImage("Sharp", 120, 40, 14, new Point(4, 4)))
            using (Bitmap l1 = (Bitmap)src.Clone())
            using (Bitmap l3 = (Bitmap)src.Clone())
            {
                Assert.True(ImageProductEnhanceService.ApplyProductClarityInPlace(l1, 1));
                Assert.True(ImageProductEnhanceService.ApplyProductClarityInPlace(l3, 3));
                Assert.Equal(src.Size, l3.Size);
                // Sums the red-channel change from the source. Level 3 must change more than level
                // 1, and level 1 must change something.
                int d1 = 0, d3 = 0;
                for (int y = 0; y < src.Height; y++)
                    for (int x = 0; x < src.Width; x++)
                    {
                        d1 += Math.Abs(l1.GetPixel(x, y).R - src.GetPixel(x, y).R);
                        d3 += Math.Abs(l3.GetPixel(x, y).R - src.GetPixel(x, y).R);
                    }
                Assert.True(d3 > d1 && d1 > 0);
                // Level 4 is refused with false.
                Assert.False(ImageProductEnhanceService.ApplyProductClarityInPlace(l1, 4));
            }
        }

        [Fact]
        public void TrimRemovesExactlyTheUniformBorderAndWhitenLeavesTheProduct()
        {
            using (Bitmap b = new Bitmap(100, 80))
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.Clear(Color.FromArgb(240, 238, 236));
                    g.FillRectangle(Brushes.DarkRed, 12, 7, 50, 40);
                }
                // With neither trim nor whiten, the same instance comes back, not a copy.
                Assert.Same(b, ImageProductEnhanceService.EnhanceProductCut(b, false, false, 0));
                using (Bitmap t = ImageProductEnhanceService.EnhanceProductCut(b, true, false, 0))
                    Assert.Equal(new Size(50, 40), t.Size);
                using (Bitmap w = ImageProductEnhanceService.EnhanceProductCut(b, false, true, 0))
                {
                    // Whiten keeps the size: background pixel (90,70) turns pure white and product
                    // pixel (30,20) stays dark red.
                    Assert.Equal(Color.White.ToArgb(), w.GetPixel(90, 70).ToArgb());
                    Assert.Equal(Color.DarkRed.ToArgb(), w.GetPixel(30, 20).ToArgb());
                }
            }
        }

        [Fact]
        public void HandoffTakesTheNewestImageInTheSaveFolder()
        {
            string folder = AppSettings.GetSaveFolder();
            using (Bitmap older = new Bitmap(10, 10)) older.Save(Path.Combine(folder, "a-older.png"));
            // Write times of one and two hours ahead make these files newer than anything already
            // in the folder, with b-newest the newest.
            File.SetLastWriteTimeUtc(Path.Combine(folder, "a-older.png"), DateTime.UtcNow.AddHours(1));
            using (Bitmap newest = new Bitmap(13, 7)) newest.Save(Path.Combine(folder, "b-newest.png"));
            File.SetLastWriteTimeUtc(Path.Combine(folder, "b-newest.png"), DateTime.UtcNow.AddHours(2));
            string draft = Path.Combine(folder, "handoff-test");
            // The handoff writes that image to the draft folder as 01-hero.png, so a 13×7 size
            // shows which file was taken.
            Assert.Equal(I18n.T("f7_handoff_done"), ProductHandoffService.RunHandoff(null, null, draft));
            using (Bitmap hero = new Bitmap(Path.Combine(draft, "01-hero.png")))
                Assert.Equal(new Size(13, 7), hero.Size);
        }
    }
}
