/*
 * Checks the screen recorder end to end through the AVI files it leaves behind. AviFrames reads an
 * AVI byte by byte, asserts that its RIFF layout holds together and returns the frame count, and
 * AviSeconds turns that count into a play time using the stream header. The recording tests drive
 * ScreenRecordService, a static recorder shared by all callers. While it runs, a second
 * StartRegion is refused, and the tests reach its private fields by reflection to observe or force
 * its state. The last test writes a PNG-frame AVI directly.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CaptureToText.Tests
{
    public class RecordTests
    {
        /// <summary>Parses a RIFF AVI: avih and strh frame counts, movi chunks, and idx1 entries pointing at them.</summary>
        internal static int AviFrames(string path)
        {
            byte[] d = File.ReadAllBytes(path);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(d, 0, 4));
            Assert.Equal("AVI ", Encoding.ASCII.GetString(d, 8, 4));
            // The RIFF size at offset 4 counts from offset 8, so riffEnd is the file offset just
            // past the RIFF chunk, and the last assertion requires idx1 to end exactly there.
            int riffEnd = 8 + BitConverter.ToInt32(d, 4);
            // Each position is the first match of the four bytes anywhere in the file, so it
            // points at the chunk id, and that chunk's data begins 8 bytes later, after the id and
            // size.
            int avih = IndexOf(d, "avih"), strh = IndexOf(d, "strh"), movi = IndexOf(d, "movi"), idx1 = IndexOf(d, "idx1");
            // Offset 16 of the avih data is dwTotalFrames in the AVI main header.
            int total = BitConverter.ToInt32(d, avih + 8 + 16);
            // Offset 32 of the strh data is dwLength, the stream's frame count, and both headers
            // must agree.
            Assert.Equal(total, BitConverter.ToInt32(d, strh + 8 + 32));
            // The size just before 'movi' belongs to the LIST that 'movi' opens and counts from
            // the 'movi' id itself, so moviEnd is where that list's data stops.
            int moviEnd = movi + BitConverter.ToInt32(d, movi - 4);
            int chunks = 0;
            // Walks the chunks after the 'movi' id, and every one must be a '00dc' chunk; odd
            // lengths are padded to even, so a 5-byte chunk advances p by 8 + 5 + 1 = 14.
            for (int p = movi + 4; p < moviEnd; chunks++)
            {
                Assert.Equal("00dc", Encoding.ASCII.GetString(d, p, 4));
                int len = BitConverter.ToInt32(d, p + 4);
                p += 8 + len + (len & 1);
            }
            // Each idx1 entry is 16 bytes: id, flags, offset and size.
            int entries = BitConverter.ToInt32(d, idx1 + 4) / 16;
            for (int i = 0; i < entries; i++)
            {
                int e = idx1 + 8 + i * 16;
                // Offsets count from the 'movi' id, so each entry must land on a '00dc' id whose
                // size field matches the entry's size.
                int at = movi + BitConverter.ToInt32(d, e + 8);
                Assert.Equal("00dc", Encoding.ASCII.GetString(d, at, 4));
                Assert.Equal(BitConverter.ToInt32(d, e + 12), BitConverter.ToInt32(d, at + 4));
            }
            // The header count, the walked chunks and the index entries must all be equal.
            Assert.Equal(total, chunks);
            Assert.Equal(total, entries);
            Assert.Equal(riffEnd, idx1 + 8 + entries * 16);
            return total;
        }

        /// <summary>How long the AVI plays: its frames over the rate in its stream header (dwRate / dwScale).</summary>
        internal static double AviSeconds(string path)
        {
            byte[] d = File.ReadAllBytes(path);
            int strh = IndexOf(d, "strh");
            // Offsets 20 and 24 of the strh data are dwScale and dwRate, so seconds = frames ×
            // scale / rate; for example, 150 frames at scale 1 and rate 60 give 2.5.
            return AviFrames(path) * (double)BitConverter.ToInt32(d, strh + 8 + 20) / BitConverter.ToInt32(d, strh + 8 + 24);
        }

        /// <summary>
        /// Returns the first offset where the four ASCII bytes appear, and throws to fail the test
        /// when they appear nowhere.
        /// </summary>
        private static int IndexOf(byte[] d, string fourcc)
        {
            byte[] f = Encoding.ASCII.GetBytes(fourcc);
            for (int i = 0; i + 4 <= d.Length; i++)
                if (d[i] == f[0] && d[i + 1] == f[1] && d[i + 2] == f[2] && d[i + 3] == f[3]) return i;
            throw new Exception(fourcc + " missing");
        }

        /// <summary>
        /// Records a 1600×900 region over a one-colour window for about 2.5 s. Both the main and
        /// lossless files must hold the same frame count, above two, and each must play within half
        /// a second of the wall time measured from start to stop.
        /// </summary>
        [Fact]
        public void StartStopWritesTwoConsistentAvisThatLastTheRecordingAndRefusesASecondStart()
        {
            using (CaptureTests.ShowColourWindow(new Rectangle(400, 300, 160, 120), Color.Orange))
            {
                ScreenRecordService.StartRegion(null, new Rectangle(0, 0, 1600, 900));
                System.Diagnostics.Stopwatch ran = System.Diagnostics.Stopwatch.StartNew();
                Assert.True(ScreenRecordService.IsRecording);
                Assert.Throws<InvalidOperationException>(() => ScreenRecordService.StartRegion(null, new Rectangle(0, 0, 50, 50)));
                Thread.Sleep(2500);
                ScreenRecordService.Stop();
                double seconds = ran.Elapsed.TotalSeconds;
                Assert.False(ScreenRecordService.IsRecording);
                int frames = AviFrames(ScreenRecordService.LastOutputPath);
                Assert.True(frames > 2);
                Assert.Equal(frames, AviFrames(ScreenRecordService.LastLosslessPath));
                Assert.InRange(AviSeconds(ScreenRecordService.LastOutputPath), seconds - 0.5, seconds + 0.5);
                Assert.InRange(AviSeconds(ScreenRecordService.LastLosslessPath), seconds - 0.5, seconds + 0.5);
            }
            // Even after the recording has stopped, a 15×100 region is refused with the same
            // exception type.
            Assert.Throws<InvalidOperationException>(() => ScreenRecordService.StartRegion(null, new Rectangle(0, 0, 15, 100)));
        }

        [Fact]
        public void ClosingThePickerWindowCancelsThePick()
        {
            // This private static flag is set by the fallback timer after 5 s, so Pick returns
            // even if the close never happens and the test cannot hang.
            FieldInfo done = typeof(MonitorPickForm).GetField("_done", BindingFlags.NonPublic | BindingFlags.Static);
            // A Windows Forms timer ticks only on a thread that pumps messages, so it fires while
            // Pick runs on this thread; on its first tick it stops itself and closes the first
            // picker form it finds.
            System.Windows.Forms.Timer close = new System.Windows.Forms.Timer { Interval = 300 };
            close.Tick += delegate
            {
                close.Stop();
                foreach (Form f in Application.OpenForms)
                    if (f is MonitorPickForm) { f.Close(); break; }
            };
            close.Start();
            System.Diagnostics.Stopwatch ran = System.Diagnostics.Stopwatch.StartNew();
            using (new System.Threading.Timer(_ => done.SetValue(null, true), null, 5000, Timeout.Infinite))
                Assert.Null(MonitorPickForm.Pick());
            // Finishing under 5 s shows that closing the window, not the fallback, ended the pick.
            Assert.True(ran.ElapsedMilliseconds < 5000);
            close.Dispose();
        }

        [Fact]
        public void AWriterAtItsSizeLimitStopsTheRecordingAndLeavesReadableFiles()
        {
            // Lets a small recording run for half a second before its writers are read by
            // reflection.
            ScreenRecordService.StartRegion(null, new Rectangle(0, 0, 64, 48));
            Thread.Sleep(500);
            var writers = (IScreenVideoWriter[])typeof(ScreenRecordService).GetField("_writers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var fs = (FileStream)typeof(AviMjpegWriter).GetField("_fs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(writers[0]);
            // Growing the first writer's stream to MaxSafeBytes makes it look full without writing
            // that much data.
            fs.SetLength(AviMjpegWriter.MaxSafeBytes);
            // Waits up to 100 × 50 ms = 5 s for the recording to stop on its own.
            for (int i = 0; i < 100 && ScreenRecordService.IsRecording; i++) Thread.Sleep(50);
            try
            {
                Assert.False(ScreenRecordService.IsRecording);
                Assert.True(writers[0].LimitReached);
                // Both files must still parse and agree on their frame count after the limit stop.
                Assert.Equal(AviFrames(ScreenRecordService.LastOutputPath), AviFrames(ScreenRecordService.LastLosslessPath));
            }
            finally { File.Delete(ScreenRecordService.LastOutputPath); }
        }

        /// <summary>
        /// Three 33×21 frames, each with one pixel changed, must come out as three indexed '00dc'
        /// chunks; the pixel values themselves are not read back.
        /// </summary>
        [Fact]
        public void AviPngWriterKeepsFramesLossless()
        {
            string path = Path.Combine(Path.GetTempPath(), "ctt-png-" + Guid.NewGuid().ToString("N") + ".avi");
            using (AviPngWriter w = new AviPngWriter(path, 33, 21, 60))
                for (int i = 0; i < 3; i++)
                    using (Bitmap b = new Bitmap(33, 21))
                    {
                        b.SetPixel(i, 0, Color.FromArgb(255, 1, 2, 3 + i));
                        w.AddFrame(b);
                    }
            Assert.Equal(3, AviFrames(path));
        }
    }
}
