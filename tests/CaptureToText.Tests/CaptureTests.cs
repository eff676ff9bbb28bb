/*
 * Tests screen capture, the region-to-animation export and the GIF timing patch against real
 * windows, and checks the written files byte by byte. PngChunks walks a PNG's chunks and verifies
 * each CRC. AssertApng builds on it to check the animation chunks' frame count, shared sequence
 * numbers and delay. ShowColourWindow puts a solid window on screen so that a capture has a known
 * colour to find, and OverlayTests reuses it. The tests assume a single 1600×900 virtual screen at
 * the origin, as MonitorTilesAndFreezeRectFollowTheScreens asserts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CaptureToText.Tests
{
    public class CaptureTests
    {
        /// <summary>PNG chunks (type, data), checking each chunk's CRC.</summary>
        internal static List<KeyValuePair<string, byte[]>> PngChunks(string path)
        {
            // The first byte must be 137, the lead byte of the PNG signature, and the 8-byte
            // signature is then skipped. Each chunk is a 4-byte big-endian length, a 4-byte type,
            // the data and a 4-byte CRC over type plus data. A chunk therefore takes 12 + len
            // bytes, and the loop stops once fewer than 12 bytes remain.
            byte[] d = File.ReadAllBytes(path);
            Assert.Equal(137, d[0]);
            var list = new List<KeyValuePair<string, byte[]>>();
            int pos = 8;
            while (pos + 12 <= d.Length)
            {
                int len = Be32(d, pos);
                string type = Encoding.ASCII.GetString(d, pos + 4, 4);
                byte[] data = new byte[len];
                Buffer.BlockCopy(d, pos + 8, data, 0, len);
                // The CRC covers type and data, hence offset pos + 4 and length len + 4. The
                // stored value is read as a signed int and cast to uint, so CRCs of 2^31 and above
                // still compare equal to Crc's unsigned result.
                Assert.Equal((uint)Be32(d, pos + 8 + len), Crc(d, pos + 4, len + 4));
                list.Add(new KeyValuePair<string, byte[]>(type, data));
                pos += 12 + len;
            }
            // A file that ends on any chunk other than IEND fails here, which catches a write that
            // stopped early.
            Assert.Equal("IEND", list[list.Count - 1].Key);
            return list;
        }

        /// <summary>
        /// Reads a big-endian 32-bit value; a value with the top bit set comes back negative.
        /// </summary>
        internal static int Be32(byte[] b, int o) { return (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3]; }

        /// <summary>
        /// CRC-32 as PNG defines it: reflected polynomial 0xEDB88320, register preset to all ones
        /// and complemented at the end, worked one bit at a time.
        /// </summary>
        private static uint Crc(byte[] b, int off, int len)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = off; i < off + len; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }

        private static void AssertApng(string path, int frames, int delayMs)
        {
            var chunks = PngChunks(path);
            // fcTL and fdAT share one sequence counter starting at 0, so they must appear in
            // strictly increasing order with no gaps. Frame data in IDAT takes no number.
            int seq = 0, fctl = 0;
            foreach (var c in chunks)
            {
                // The first 4 bytes of acTL hold the frame count.
                if (c.Key == "acTL") Assert.Equal(frames, Be32(c.Value, 0));
                if (c.Key == "fcTL" || c.Key == "fdAT") Assert.Equal(seq++, Be32(c.Value, 0));
                if (c.Key == "fcTL")
                {
                    fctl++;
                    // In fcTL, bytes 20–21 are the delay numerator and 22–23 the denominator, both
                    // big-endian. A denominator of 1000 makes the numerator milliseconds, so 100
                    // means 0.1 s.
                    Assert.Equal(delayMs, (c.Value[20] << 8) | c.Value[21]);
                    Assert.Equal(1000, (c.Value[22] << 8) | c.Value[23]);
                }
            }
            Assert.Equal(frames, fctl);
        }

        internal static Form ShowColourWindow(Rectangle bounds, Color colour)
        {
            // Shows a borderless, top-most form of one colour at exact screen bounds and returns
            // it for the caller to dispose. The 20 pumps with 25 ms sleeps, about half a second,
            // let the window draw before anything captures the screen.
            Form f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, BackColor = colour, TopMost = true };
            f.Show();
            f.Bounds = bounds;
            for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(25); }
            return f;
        }

        [Fact]
        public void RegionGifWritesAnApngWithThePresetsFramesAndDelay()
        {
            using (ShowColourWindow(new Rectangle(100, 100, 200, 150), Color.Teal))
            {
                // Rect 120,120 120×90 lies inside the teal window at 100,100 200×150. The first
                // frame's centre pixel (60,45) is screen (180,165) and must be teal. The hover_1s
                // preset must give 10 frames of 100 ms.
                string path = GifExportService.CaptureRectGif(null, new Rectangle(120, 120, 120, 90), GifExportService.ResolvePreset("hover_1s"));
                AssertApng(path, 10, 100);
                // Exporting also stores the chosen preset id in AppSettings.
                Assert.Equal("hover_1s", AppSettings.GifPresetId);
                using (Bitmap first = new Bitmap(path))
                    Assert.Equal(Color.Teal.ToArgb(), first.GetPixel(60, 45).ToArgb());
                // A 7-pixel-wide rectangle is refused with InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => GifExportService.CaptureRectGif(null, new Rectangle(0, 0, 7, 40), GifExportService.DefaultPreset));
            }
        }

        [Fact]
        public void MonitorTilesAndFreezeRectFollowTheScreens()
        {
            Rectangle vs = CaptureService.VirtualScreen;
            // Ties the test to one 1600×900 monitor. For a small selection and for an empty one,
            // the freeze rect is the whole virtual screen with a zero client origin.
            Assert.Equal(new Rectangle(0, 0, 1600, 900), vs);
            var tiles = CaptureService.ResolveAllMonitorTiles();
            Assert.Single(tiles);
            Assert.Equal(vs, tiles[0].ScreenAbs);
            Assert.Equal(Point.Empty, tiles[0].ClientOrigin);
            Point origin;
            Assert.Equal(vs, CaptureService.ResolveFreezeScreenRect(new Rectangle(500, 300, 40, 40), out origin));
            Assert.Equal(Point.Empty, origin);
            Assert.Equal(vs, CaptureService.ResolveFreezeScreenRect(Rectangle.Empty, out origin));
        }

        [Fact]
        public void CaptureRectReturnsTheScreensPixels()
        {
            using (ShowColourWindow(new Rectangle(300, 200, 100, 80), Color.FromArgb(200, 40, 90)))
            {
                // Rect 290,190 120×100 overlaps the window at 300,200 100×80. Bitmap pixel (60,50)
                // is screen (350,240), which is inside the window.
                using (Bitmap b = CaptureService.CaptureRect(new Rectangle(290, 190, 120, 100), false))
                {
                    Assert.Equal(new Size(120, 100), b.Size);
                    Assert.Equal(Color.FromArgb(200, 40, 90).ToArgb(), b.GetPixel(60, 50).ToArgb());
                    Assert.False(CaptureService.IsSolidBlack(b));
                }
                // An empty rectangle yields null, not an empty bitmap.
                Assert.Null(CaptureService.CaptureRect(Rectangle.Empty, false));
            }
            using (Bitmap black = new Bitmap(30, 30))
            {
                using (Graphics g = Graphics.FromImage(black)) g.Clear(Color.Black);
                Assert.True(CaptureService.IsSolidBlack(black));
            }
        }

        [Fact]
        public void ApngWriterOutputHasValidCrcsAndSequenceNumbers()
        {
            string path = Path.Combine(Path.GetTempPath(), "ctt-apng-" + Guid.NewGuid().ToString("N") + ".png");
            // Three 20×10 frames with red values 0, 80 and 160 at a 250 ms delay. The file is read
            // only after the using block has disposed the writer.
            using (ApngWriter w = new ApngWriter(path, 250))
                for (int i = 0; i < 3; i++)
                    using (Bitmap b = new Bitmap(20, 10))
                    {
                        using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.FromArgb(i * 80, 0, 0));
                        w.AddFrame(b);
                    }
            AssertApng(path, 3, 250);
        }

        [Fact]
        public void PatchGifTimingSetsDelayAndAddsTheLoopOnce()
        {
            string path = Path.Combine(Path.GetTempPath(), "ctt-gif-" + Guid.NewGuid().ToString("N") + ".gif");
            var frames = new List<Bitmap>();
            for (int i = 0; i < 2; i++)
            {
                Bitmap b = new Bitmap(16, 16);
                using (Graphics g = Graphics.FromImage(b)) g.Clear(i == 0 ? Color.Red : Color.Blue);
                frames.Add(b);
            }
            // The saved one-frame GIF then has a Graphic Control Extension with zero delay spliced
            // in by hand, so PatchGifTiming has a delay field to rewrite.
            frames[0].Save(path, System.Drawing.Imaging.ImageFormat.Gif);
            // Introducer 0x21, label 0xF9, block size 4, packed flags, 2-byte little-endian delay,
            // transparent index, terminator.
            byte[] gce = { 0x21, 0xF9, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00 };
            byte[] orig = File.ReadAllBytes(path);
            byte[] withGce = new byte[orig.Length + gce.Length];
            // The extension goes after the 13-byte header and screen descriptor and after the
            // global colour table, if bit 0x80 of byte 10 is set. The table is 3 × 2^(N+1) bytes,
            // N being the low three bits; N = 7 gives 768 bytes and an insert at 781.
            int header = 13 + ((orig[10] & 0x80) != 0 ? 3 * (1 << ((orig[10] & 7) + 1)) : 0);
            Buffer.BlockCopy(orig, 0, withGce, 0, header);
            Buffer.BlockCopy(gce, 0, withGce, header, gce.Length);
            Buffer.BlockCopy(orig, header, withGce, header + gce.Length, orig.Length - header);
            File.WriteAllBytes(path, withGce);

            // Patching twice checks that the loop extension is not added again and that the delay
            // is overwritten.
            GifExportService.PatchGifTiming(path, 120, true);
            GifExportService.PatchGifTiming(path, 120, true);
            byte[] d = File.ReadAllBytes(path);
            // ASCII decoding gives one char per byte, so equal first and last indexes mean
            // NETSCAPE2.0 occurs exactly once.
            string s = Encoding.ASCII.GetString(d);
            Assert.Equal(s.IndexOf("NETSCAPE2.0"), s.LastIndexOf("NETSCAPE2.0"));
            Assert.True(s.IndexOf("NETSCAPE2.0") > 0);
            // Latin-1 keeps bytes 0x80–0xFF distinct, so string index equals byte offset. The
            // delay is little-endian at offsets 4–5 and counts hundredths of a second, so 120 ms
            // becomes 12.
            int at = Encoding.GetEncoding("latin1").GetString(d).IndexOf("\x21\xF9\x04");
            Assert.Equal(12, d[at + 4] | (d[at + 5] << 8));
            foreach (Bitmap b in frames) b.Dispose();
        }
    }
}
