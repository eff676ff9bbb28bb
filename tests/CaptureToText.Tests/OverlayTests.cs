/*
 * Opens the capture overlay as a real window and drives it through its Test* hooks. It covers
 * freezing the screen under a selection, handle hit-testing and resizing, the toolbar chrome, and
 * text extraction with click-to-copy. Open shows the form and pumps messages for 300 ms before
 * setting the selection, so the form is shown before the hooks run.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace CaptureToText.Tests
{
    public class OverlayTests
    {
        private static LightshotOverlayForm Open(OverlayMode mode, Rectangle selection)
        {
            LightshotOverlayForm o = new LightshotOverlayForm(mode);
            o.Show();
            Pump(300);
            o.TestSetSelection(selection);
            return o;
        }

        private static void Pump(int ms)
        {
            // Runs ms / 20 rounds of DoEvents, each with a 20 ms sleep; 300 gives 15 rounds, and
            // anything under 20 pumps nothing.
            for (int i = 0; i < ms / 20; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }

        [Fact]
        public void FrozenCanvasIsExactlyTheScreenUnderTheSelection()
        {
            using (Form colour = CaptureTests.ShowColourWindow(new Rectangle(200, 150, 120, 90), Color.FromArgb(30, 160, 90)))
            using (LightshotOverlayForm o = Open(OverlayMode.Markup, new Rectangle(180, 130, 100, 60)))
            {
                Assert.True(o.TestForceFreezeForSelftest());
                string path = Path.Combine(Path.GetTempPath(), "ctt-frozen-" + Guid.NewGuid().ToString("N") + ".png");
                // Selection 180,130 100×60 overlaps the colour window at 200,150 120×90. Frozen
                // pixel (60,40) is screen (240,170), inside the window, and (5,5) is screen
                // (185,135), outside it. The saved canvas is therefore exactly the selected screen
                // area.
                Assert.True(o.TestSaveFrozenCanvas(path));
                using (Bitmap frozen = new Bitmap(path))
                {
                    Assert.Equal(new Size(100, 60), frozen.Size);
                    Assert.Equal(Color.FromArgb(30, 160, 90).ToArgb(), frozen.GetPixel(60, 40).ToArgb());
                    Assert.NotEqual(Color.FromArgb(30, 160, 90).ToArgb(), frozen.GetPixel(5, 5).ToArgb());
                }
            }
        }

        [Fact]
        public void HandlesHitAndResizeTheirEdges()
        {
            using (LightshotOverlayForm o = Open(OverlayMode.Markup, new Rectangle(100, 100, 200, 100)))
            {
                // The selection spans x 100–300 and y 100–200. Handle 0 hits near the top-left
                // corner, 3 at the middle of the right edge and 5 at the middle of the bottom
                // edge, while the interior gives -1.
                Assert.Equal(0, o.TestHitHandleAt(new Point(101, 99)));
                Assert.Equal(3, o.TestHitHandleAt(new Point(300, 150)));
                Assert.Equal(5, o.TestHitHandleAt(new Point(200, 201)));
                Assert.Equal(-1, o.TestHitHandleAt(new Point(200, 150)));
                // Handle 4 moves the right and bottom edges. Handle 7 moves only the left edge, so
                // the y of 500 is ignored, and handle 1 moves only the top.
                o.TestResizeFromHandle(4, new Point(350, 260));
                Assert.Equal(Rectangle.FromLTRB(100, 100, 350, 260), o.TestSelectionRect());
                o.TestResizeFromHandle(7, new Point(120, 500));
                Assert.Equal(Rectangle.FromLTRB(120, 100, 350, 260), o.TestSelectionRect());
                // Dragging the top edge to y 300, below the bottom at 260, swaps the edges: the
                // result is normalised to top 260, bottom 300.
                o.TestResizeFromHandle(1, new Point(0, 300));
                Assert.Equal(Rectangle.FromLTRB(120, 260, 350, 300), o.TestSelectionRect());
            }
        }

        [Fact]
        public void ChromeListsTheActionsSelectsToolsAndSurvivesGestures()
        {
            using (LightshotOverlayForm o = Open(OverlayMode.Markup, new Rectangle(300, 200, 400, 250)))
            {
                Assert.Equal(1d, o.TestShowMenusAndGetOpacity());
                // The action bar order is fixed and compared as one comma-separated string.
                Assert.Equal("save,copy,ocr,gif,record,print,share,more,close", o.TestActionBarLayout());
                Assert.True(o.TestSelectToolNoBlackout());
                Assert.True(o.TestClickFirstActionButton());
                Assert.True(o.TestChromeSurviveReleaseFocus());
                Assert.True(o.TestChromeHostsAlive());
            }
        }

        [Fact]
        public void TextExtractFindsWordsAndCopiesTheClickedOnes()
        {
            using (Bitmap text = OcrTests.TextImage("alpha beta gamma", 420, 70, 20, new Point(10, 15)))
            using (Form board = CaptureTests.ShowColourWindow(new Rectangle(500, 400, 420, 70), Color.White))
            {
                board.BackgroundImage = text;
                Pump(200);
                using (LightshotOverlayForm o = Open(OverlayMode.TextExtract, new Rectangle(500, 400, 420, 70)))
                {
                    o.TestRestoreMenus();
                    // Polls up to 300 × 40 ms, about 12 s, for OCR to finish in the background.
                    for (int i = 0; i < 300 && string.IsNullOrEmpty(o.ExtractedText); i++) Pump(40);
                    Assert.Equal("alpha beta gamma", o.ExtractedText);
                    // Reads the private _ocr result to find where beta was recognised; its box
                    // must lie inside the selection.
                    var words = (OcrResultDetail)typeof(LightshotOverlayForm).GetField("_ocr", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(o);
                    Rectangle beta = words.Words.Find(w => w.Text == "beta").Bounds;
                    Assert.True(new Rectangle(500, 400, 420, 70).Contains(beta));
                    Point at = new Point(beta.X + beta.Width / 2, beta.Y + beta.Height / 2);
                    // Seeding the clipboard with a dash means the test can pass only if the click
                    // copies beta.
                    Clipboard.SetText("-");
                    // A press and a release at the same point, the middle of beta's box, must copy
                    // just that word.
                    o.HandleEditSurfaceMouseDown(at, MouseButtons.Left);
                    o.HandleEditSurfaceMouseUp(at, MouseButtons.Left);
                    Pump(200);
                    Assert.Equal("beta", Clipboard.GetText());
                }
            }
        }
    }
}
