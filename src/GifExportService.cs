/*
 * Records a screen region frame by frame into a lossless animated PNG, and also offers GIF
 * encoding, byte-level GIF timing patches and ffmpeg-based conversion. Presets come from the fixed
 * table, either picked in a dialog or resolved from the id stored in settings. CaptureRegionGif
 * asks for a region, wraps the recording in a progress HUD and hands off to CaptureRectGif, which
 * clamps the preset, shows a red border, grabs frames by desktop duplication or GDI, and streams
 * them into ApngWriter. LastGifPath and the saved preset id are the only state kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace CaptureToText
{
    /// <summary>
    /// Value type describing one capture setting. Because it is a struct, CaptureRectGif can clamp
    /// its copy without touching the caller's value or the entries in Presets.
    /// </summary>
    internal struct GifPreset
    {
        public string Id;
        public int Seconds;
        public int Fps;
        public int MaxWidth;

        /// <summary>
        /// Raw product with no clamping, so long_20s gives 20 × 6 = 120. CaptureRectGif clamps
        /// separately and caps the count at 240.
        /// </summary>
        public int FrameCount { get { return Seconds * Fps; } }

        public GifPreset(string id, int seconds, int fps, int maxWidth)
        {
            Id = id;
            Seconds = seconds;
            Fps = fps;
            MaxWidth = maxWidth;
        }
    }

    /// <summary>
    /// Region capture to an animated image (lossless APNG), plus ffmpeg and GIF helpers.
    /// </summary>
    internal static class GifExportService
    {
        /// <summary>
        /// Order matters: DefaultPreset falls back to index 2 (std_3s). The picker dialog and
        /// context menu list the presets in this order.
        /// </summary>
        public static readonly GifPreset[] Presets = new[]
        {
            new GifPreset("hover_1s", 1, 10, 720),
            new GifPreset("quick_2s", 2, 10, 960),
            new GifPreset("std_3s", 3, 10, 960),
            new GifPreset("detail_5s", 5, 10, 1080),
            new GifPreset("smooth_3s", 3, 12, 960),
            new GifPreset("hq_5s", 5, 12, 1280),
            new GifPreset("long_8s", 8, 8, 960),
            new GifPreset("long_10s", 10, 8, 960),
            new GifPreset("long_12s", 12, 7, 960),
            new GifPreset("long_15s", 15, 6, 960),
            new GifPreset("long_20s", 20, 6, 848),
            new GifPreset("mall_hq_10s", 10, 8, 1280)
        };

        /// <summary>
        /// Set only after a capture file has been finalized or an ffmpeg conversion has succeeded;
        /// failed attempts leave the previous value.
        /// </summary>
        public static string LastGifPath { get; private set; }

        public static GifPreset DefaultPreset
        {
            get
            {
                // A stored id that matches no entry, such as "custom" written after a custom-size
                // recording, falls through to Presets[2].
                string id = AppSettings.GifPresetId ?? "std_3s";
                foreach (var p in Presets)
                {
                    if (p.Id == id) return p;
                }
                return Presets[2];
            }
        }

        /// <summary>
        /// Empty and unknown ids both resolve to DefaultPreset, so callers always get a usable
        /// preset and never an error.
        /// </summary>
        public static GifPreset ResolvePreset(string id)
        {
            if (string.IsNullOrEmpty(id)) return DefaultPreset;
            foreach (var p in Presets)
            {
                if (p.Id == id) return p;
            }
            return DefaultPreset;
        }

        /// <summary>Pick a preset, select a region, then record.</summary>
        public static string CaptureRegionGif(Form owner)
        {
            // When the dialog is cancelled, TryPickPreset returns false and nothing is recorded or
            // saved.
            GifPreset preset;
            if (!TryPickPreset(owner, out preset))
            {
                return null;
            }
            return CaptureRegionGif(owner, preset);
        }

        public static string CaptureRegionGif(Form owner, int seconds, int fps, int maxWidth)
        {
            // The id "custom" is later stored as GifPresetId, which DefaultPreset cannot match, so
            // the next default becomes Presets[2].
            var preset = new GifPreset("custom", seconds, fps, maxWidth);
            return CaptureRegionGif(owner, preset);
        }

        public static string CaptureRegionGif(Form owner, GifPreset preset)
        {
            Rectangle region;
            // The overlay is disposed before recording starts, so only the HUD and the border stay
            // on screen during capture.
            using (var sel = new RegionOverlayForm())
            {
                if (sel.ShowDialog(owner) != DialogResult.OK)
                {
                    return null;
                }
                region = sel.Selected;
            }
            // The HUD is both the chrome that CaptureRectGif drives and a using-scoped resource,
            // so it is disposed even though EndGifRecording already closed it.
            using (var hud = new GifRecHudForm(region, preset))
                return CaptureRectGif(owner, region, preset, hud);
        }

        public static string CaptureRectGif(Form owner, Rectangle region, GifPreset preset)
        {
            return CaptureRectGif(owner, region, preset, null);
        }

        /// <summary>
        /// Clamps the preset copy, shows the chrome and border, then captures frameCount frames at
        /// intervalMs pacing into an APNG under the save folder. Example: std_3s gives 30 frames at
        /// 100 ms, and hq_5s gives 60 frames at 1000 / 12 = 83 ms. Frames keep the region's pixel
        /// size; MaxWidth plays no part here. The method returns the file path, throws when the
        /// region is smaller than 8 px or no frame was captured, and deletes the file when nothing
        /// was written.
        /// </summary>
        public static string CaptureRectGif(Form owner, Rectangle region, GifPreset preset, IGifRecordingChrome chrome)
        {
            if (preset.Seconds < 1) preset.Seconds = 1;
            if (preset.Seconds > 30) preset.Seconds = 30;
            if (preset.Fps < 4) preset.Fps = 4;
            if (preset.Fps > 15) preset.Fps = 15;
            if (region.Width < 8 || region.Height < 8)
            {
                throw new InvalidOperationException(I18n.T("record_region_small"));
            }

            // With the clamps above, the maximum is 30 s × 15 fps = 450, so the 240 cap can still
            // cut a custom request.
            int frameCount = preset.Seconds * preset.Fps;
            if (frameCount > 240)
            {
                frameCount = 240;
            }
            int intervalMs = Math.Max(40, 1000 / preset.Fps);

            // These are declared outside the try so the finally block can release whatever was
            // created before a failure.
            RecordRegionBorderForm border = null;
            bool adapterChrome = chrome != null;
            DxgiDesktopDuplicator dxgi = null;
            string source = "gdi";
            ApngWriter writer = null;
            string path = null;
            int written = 0;
            // Setup failures of the chrome or border are only logged, so recording still proceeds
            // without a visible border or HUD.
            try
            {
                try
                {
                    if (adapterChrome)
                    {
                        chrome.BeginGifRecording(preset);
                    }
                    else
                    {
                        // The borderless path only pauses 80 ms and pumps messages before the
                        // border is shown.
                        System.Threading.Thread.Sleep(80);
                        System.Windows.Forms.Application.DoEvents();
                    }
                    border = new RecordRegionBorderForm(region);
                    border.Show();
                    Application.DoEvents();
                    try { Native.DwmFlush(); } catch { }
                    // RecordArming decides how long to wait after the red border is visible; frame
                    // timing starts only after this returns.
                    RecordArming.WaitAfterRedBorder(border);
                }
                catch (Exception ex)
                {
                    Program.Log("gif chrome: " + ex.Message);
                }

                try
                {
                    // A null result or an exception leaves source at "gdi", and every frame then
                    // comes from CaptureRectDesktop.
                    dxgi = DxgiDesktopDuplicator.TryCreateForRegion(region);
                    if (dxgi != null)
                    {
                        source = "dxgi";
                    }
                }
                catch (Exception ex)
                {
                    Program.Log("gif dxgi init: " + ex.Message);
                    dxgi = null;
                    source = "gdi";
                }

                long lumaSum = 0;
                int lumaCount = 0;
                int lastLuma = -1;
                int motionHits = 0;
                Bitmap prev = null;
                int pixelMotion = 0;
                int gdiFrames = 0;
                int dxgiFrames = 0;

                string folder = AppSettings.GetSaveFolder();
                Directory.CreateDirectory(folder);
                // The millisecond timestamp keeps names unique per capture. The extension is .png
                // because the writer produces APNG, even though the name starts with "gif-".
                path = Path.Combine(folder, "gif-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".png");
                // Each frame written is shown for intervalMs.
                writer = new ApngWriter(path, intervalMs);

                for (int i = 0; i < frameCount; i++)
                {
                    // t0 marks the frame start, so the sleep below subtracts capture and encode
                    // time. For example, at 83 ms per frame with 30 ms of work, the loop sleeps 53
                    // ms.
                    int t0 = Environment.TickCount;
                    if (adapterChrome)
                    {
                        try { chrome.UpdateGifProgress(i + 1, frameCount, preset); } catch { }
                    }

                    Bitmap raw = null;
                    if (dxgi != null && !dxgi.AccessLost)
                    {
                        // The wait passed to the duplicator is one interval minus 5 ms, but never
                        // below 8 ms; at 10 fps that is 95 ms.
                        raw = dxgi.CaptureRegion(region, Math.Max(8, intervalMs - 5));
                        // An all-black duplication frame turns off DXGI for the rest of the
                        // recording; this frame is then taken with GDI below, so it is not lost.
                        if (raw != null && CaptureService.IsSolidBlack(raw))
                        {
                            try { raw.Dispose(); } catch { }
                            raw = null;
                            try { dxgi.Dispose(); } catch { }
                            dxgi = null;
                            source = "gdi-black";
                            Program.Log("gif dxgi black → gdi");
                        }
                        else if (raw != null)
                        {
                            dxgiFrames++;
                        }
                        // Loss of access is checked after the grab, so a frame already obtained is
                        // kept and later frames use GDI.
                        if (dxgi != null && dxgi.AccessLost)
                        {
                            try { dxgi.Dispose(); } catch { }
                            dxgi = null;
                            source = "gdi-fallback";
                            Program.Log("gif dxgi lost → gdi");
                        }
                    }
                    if (raw == null)
                    {
                        raw = CaptureService.CaptureRectDesktop(region);
                        if (raw != null)
                        {
                            gdiFrames++;
                        }
                    }

                    if (raw != null)
                    {
                        // The luma and pixel-difference statistics only feed the log line and the
                        // still-frame warning; they never change what is written.
                        int luma = SampleMeanLuma(raw);
                        lumaSum += luma;
                        lumaCount++;
                        if (lastLuma >= 0 && Math.Abs(luma - lastLuma) >= 2)
                        {
                            motionHits++;
                        }
                        lastLuma = luma;

                        if (prev != null && FramesDiffer(prev, raw, 12))
                        {
                            pixelMotion++;
                        }
                        try
                        {
                            if (prev != null) prev.Dispose();
                        }
                        catch { }
                        // A clone is kept for the next frame's comparison because raw is disposed
                        // right after it is handed to the writer.
                        prev = (Bitmap)raw.Clone();
                        // When both capture paths return null, the frame is skipped without
                        // writing, so fewer frames than frameCount can end up in the file.
                        writer.AddFrame(raw);
                        written++;
                        try { raw.Dispose(); } catch { }
                    }

                    int elapsed = Environment.TickCount - t0;
                    int sleep = intervalMs - elapsed;
                    if (sleep > 0)
                    {
                        System.Threading.Thread.Sleep(sleep);
                    }
                    // Pumping messages here lets the HUD and border repaint, because this loop
                    // runs on the calling thread.
                    Application.DoEvents();
                }

                try
                {
                    if (prev != null) prev.Dispose();
                }
                catch { }
                // The throw goes to the finally block, which sees written == 0 and deletes the
                // partial file.
                if (written == 0)
                {
                    throw new InvalidOperationException("No frames captured");
                }

                try
                {
                    if (writer != null)
                    {
                        // The writer is disposed before the path is published and set to null so
                        // the finally block does not dispose it a second time.
                        writer.Dispose();
                        writer = null;
                    }
                }
                catch { }

                LastGifPath = path;
                // The used preset becomes the next default even when it is the clamped or custom
                // one.
                AppSettings.GifPresetId = preset.Id;
                try { AppSettings.Save(); } catch { }
                int avgLuma = lumaCount > 0 ? (int)(lumaSum / lumaCount) : -1;
                Program.Log("gif saved " + path + " frames=" + written + " preset=" + preset.Id
                    + " " + preset.Seconds + "s@" + preset.Fps + "fps 1:1 lossless-apng avgLuma=" + avgLuma
                    + " motionHits=" + motionHits + " pixelMotion=" + pixelMotion
                    + " src=" + source + " dxgiF=" + dxgiFrames + " gdiF=" + gdiFrames
                    + (adapterChrome ? " chrome=adapter" : " chrome=G1-border-only"));
                // At least 4 frames are required so that very short captures do not trigger the
                // static-desktop warning.
                if (pixelMotion == 0 && motionHits == 0 && written >= 4)
                {
                    Program.Log("gif WARN still-frames (no motion detected) — desktop may be static or capture stuck");
                }
                return path;
            }
            finally
            {
                // Cleanup runs on success and failure alike. Each step is wrapped separately so a
                // failure in one does not skip the others.
                try
                {
                    if (writer != null) writer.Dispose();
                }
                catch { }
                try
                {
                    if (adapterChrome) chrome.EndGifRecording();
                }
                catch { }
                try
                {
                    if (border != null)
                    {
                        border.Close();
                        border.Dispose();
                    }
                }
                catch
                {
                }
                try
                {
                    if (dxgi != null) dxgi.Dispose();
                }
                catch { }
                // Files with at least one frame survive even when an exception ends the loop
                // early; only empty outputs are removed.
                if (written == 0 && !string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    try { File.Delete(path); } catch { }
                }
            }
        }

        /// <summary>
        /// Compares a 6 × 6 grid of 36 sample points over the shared area and reports a change when
        /// at least max(2, 36 / 8) = 4 points differ by threshold or more, summed over R, G and B.
        /// For w = 100 the columns are 0, 19, 39, 59, 79 and 99. Null input, sizes under 4 px or
        /// any exception count as "no change".
        /// </summary>
        private static bool FramesDiffer(Bitmap a, Bitmap b, int threshold)
        {
            if (a == null || b == null) return false;
            try
            {
                int w = Math.Min(a.Width, b.Width);
                int h = Math.Min(a.Height, b.Height);
                if (w < 4 || h < 4) return false;
                int diffs = 0, total = 0;
                for (int gy = 0; gy < 6; gy++)
                {
                    for (int gx = 0; gx < 6; gx++)
                    {
                        int x = Math.Min(w - 1, gx * (w - 1) / 5);
                        int y = Math.Min(h - 1, gy * (h - 1) / 5);
                        Color ca = a.GetPixel(x, y);
                        Color cb = b.GetPixel(x, y);
                        int sum = Math.Abs(ca.R - cb.R) + Math.Abs(ca.G - cb.G) + Math.Abs(ca.B - cb.B);
                        if (sum >= threshold) diffs++;
                        total++;
                    }
                }
                return total > 0 && (diffs >= Math.Max(2, total / 8));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Re-encodes an existing GIF in place with an ffmpeg palette pass, but only for the preset
        /// ids listed below and only when ffmpeg is found. Output goes to a temporary file and
        /// replaces the original only when ffmpeg exits with 0 and the temporary file exceeds 1000
        /// bytes.
        /// </summary>
        private static void TryFfmpegPalettePolish(string gifPath, GifPreset preset)
        {
            if (string.IsNullOrEmpty(gifPath) || !File.Exists(gifPath))
            {
                return;
            }
            bool hq = preset.Id == "hq_5s" || preset.Id == "mall_hq_10s"
                || preset.Id == "long_12s" || preset.Id == "long_15s"
                || preset.Id == "long_20s" || preset.Id == "long_8s" || preset.Id == "long_10s"
                || preset.Id == "smooth_3s" || preset.Id == "detail_5s";
            if (!hq)
            {
                return;
            }
            string ffmpeg = FindFfmpeg();
            if (ffmpeg == null)
            {
                return;
            }
            string tmp = gifPath + ".hqtmp.gif";
            try
            {
                // The frame rate is floored at 4 and the width is scaled to MaxWidth with the
                // height kept in proportion. One branch builds a 256-colour palette and the other
                // applies it with ordered dithering.
                string vf = "fps=" + Math.Max(4, preset.Fps)
                    + ",scale=" + preset.MaxWidth + ":-1:flags=lanczos,"
                    + "split[s0][s1];[s0]palettegen=max_colors=256:stats_mode=diff[p];"
                    + "[s1][p]paletteuse=dither=bayer:bayer_scale=3";
                var psi = new ProcessStartInfo
                {
                    FileName = ffmpeg,
                    Arguments = "-y -i \"" + gifPath + "\" -vf \"" + vf + "\" \"" + tmp + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                };
                using (var p = Process.Start(psi))
                {
                    if (p == null) return;
                    // If ffmpeg is still running after 90 s, reading ExitCode throws, which the
                    // catch turns into a log line; the temporary file is then removed in finally.
                    p.WaitForExit(90000);
                    if (p.ExitCode == 0 && File.Exists(tmp) && new FileInfo(tmp).Length > 1000)
                    {
                        File.Copy(tmp, gifPath, true);
                        Program.Log("gif ffmpeg palette polish ok " + gifPath);
                    }
                }
            }
            catch (Exception ex)
            {
                Program.Log("gif palette polish: " + ex.Message);
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        /// <summary>
        /// chosen is preset to DefaultPreset so the out value is defined even when the user cancels
        /// and false is returned.
        /// </summary>
        private static bool TryPickPreset(Form owner, out GifPreset chosen)
        {
            chosen = DefaultPreset;
            using (var pick = new GifPresetPickForm())
            {
                var dr = pick.ShowDialog(owner);
                if (dr != DialogResult.OK)
                {
                    return false;
                }
                chosen = pick.Selected;
                return true;
            }
        }

        /// <summary>
        /// Converts a video to a GIF beside it (same path, .gif extension) at 15 fps, limited to
        /// the first 8 seconds. It returns the path and sets LastGifPath on success, and returns
        /// null when the input is missing, ffmpeg is not found, the run fails or an exception
        /// occurs.
        /// </summary>
        public static string TryFfmpegGif(string videoPath)
        {
            if (string.IsNullOrEmpty(videoPath) || !File.Exists(videoPath))
            {
                return null;
            }
            string ffmpeg = FindFfmpeg();
            if (ffmpeg == null)
            {
                return null;
            }
            string gif = Path.ChangeExtension(videoPath, ".gif");
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = ffmpeg,
                    Arguments = "-y -i \"" + videoPath + "\" -vf \"fps=15\" -t 8 \"" + gif + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                };
                using (var p = Process.Start(psi))
                {
                    if (p == null) return null;
                    // Standard error is redirected and read asynchronously, so ffmpeg's progress
                    // output is drained while the method waits.
                    p.BeginErrorReadLine();
                    p.WaitForExit(120000);
                    if (p.ExitCode == 0 && File.Exists(gif))
                    {
                        LastGifPath = gif;
                        return gif;
                    }
                }
            }
            catch (Exception ex)
            {
                Program.Log("ffmpeg gif: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Probes each candidate in order by running it with -version for up to 3 s; the first one
        /// that exits with 0 is returned. "ffmpeg" is tried first through the normal executable
        /// search. A candidate that cannot be started throws inside Process.Start and is skipped.
        /// Nothing is cached, so every call probes again.
        /// </summary>
        private static string FindFfmpeg()
        {
            string[] candidates = new[]
            {
                "ffmpeg",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ffmpeg", "bin", "ffmpeg.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ffmpeg", "ffmpeg.exe")
            };
            foreach (string c in candidates)
            {
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = c,
                        Arguments = "-version",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true
                    };
                    using (var p = Process.Start(psi))
                    {
                        if (p == null) continue;
                        p.WaitForExit(3000);
                        if (p.ExitCode == 0)
                        {
                            return c;
                        }
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Averages (R + G + B) / 3 over a 4 × 4 grid of 16 points, giving a value from 0 to 255.
        /// Columns fall at 0, a third, two thirds and the last pixel; for width 301 that is 0, 100,
        /// 200 and 300. Empty bitmaps or read errors return 0.
        /// </summary>
        private static int SampleMeanLuma(Bitmap bmp)
        {
            if (bmp == null || bmp.Width < 1 || bmp.Height < 1)
            {
                return 0;
            }
            try
            {
                long sum = 0;
                int n = 0;
                for (int gy = 0; gy < 4; gy++)
                {
                    for (int gx = 0; gx < 4; gx++)
                    {
                        int x = Math.Min(bmp.Width - 1, gx * (bmp.Width - 1) / 3);
                        int y = Math.Min(bmp.Height - 1, gy * (bmp.Height - 1) / 3);
                        Color c = bmp.GetPixel(x, y);
                        sum += (c.R + c.G + c.B) / 3;
                        n++;
                    }
                }
                return n > 0 ? (int)(sum / n) : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns a new bitmap the caller must dispose: a clone when the source already fits,
        /// otherwise a bicubic resize to maxWidth. For example, 1920 × 1080 scaled to 960 gives a
        /// factor of 0.5 and 960 × 540, and the height is never below 1.
        /// </summary>
        private static Bitmap ScaleDown(Bitmap src, int maxWidth)
        {
            if (src.Width <= maxWidth)
            {
                return (Bitmap)src.Clone();
            }
            double scale = (double)maxWidth / src.Width;
            int w = maxWidth;
            int h = Math.Max(1, (int)(src.Height * scale));
            var dst = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(dst))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(src, 0, 0, w, h);
            }
            return dst;
        }

        /// <summary>
        /// Multi-frame GIF via GDI+, then frame delay and NETSCAPE2.0 loop patched in at byte level.
        /// Falls back to a single frame if the multi-frame save fails.
        /// </summary>
        public static void SaveAnimatedGif(IList<Bitmap> frames, string path, int delayMs)
        {
            // An empty frame list is rejected before any file is created.
            if (frames == null || frames.Count == 0)
            {
                throw new ArgumentException("frames");
            }
            ImageCodecInfo gifEncoder = null;
            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
            {
                if (codec.FormatID == ImageFormat.Gif.Guid)
                {
                    gifEncoder = codec;
                    break;
                }
            }
            // Without a GDI+ GIF encoder only the first frame is saved, and no timing patch is
            // applied.
            if (gifEncoder == null)
            {
                frames[0].Save(path, ImageFormat.Gif);
                return;
            }

            const long MultiFrame = 18;        // EncoderValue.MultiFrame
            const long FrameDimPage = 21;      // EncoderValue.FrameDimensionPage
            const long Flush = 20;             // EncoderValue.Flush

            EncoderParameters ep;
            // GDI+ multi-frame encoding needs this order: Save with MultiFrame creates the file,
            // each SaveAdd with FrameDimensionPage appends a page, and a final SaveAdd with Flush
            // closes the file. Frames must not be disposed before Flush.
            try
            {
                var saveFlag = System.Drawing.Imaging.Encoder.SaveFlag;
                ep = new EncoderParameters(1);
                try
                {
                    ep.Param[0] = new EncoderParameter(saveFlag, MultiFrame);
                    frames[0].Save(path, gifEncoder, ep);

                    ep.Param[0] = new EncoderParameter(saveFlag, FrameDimPage);
                    for (int i = 1; i < frames.Count; i++)
                    {
                        frames[0].SaveAdd(frames[i], ep);
                    }
                    ep.Param[0] = new EncoderParameter(saveFlag, Flush);
                    frames[0].SaveAdd(ep);
                }
                finally
                {
                    if (ep != null) ep.Dispose();
                }
            }
            catch (Exception ex)
            {
                // When any multi-frame step fails, the file is rewritten from the first frame
                // only; a failure there too is raised as IOException.
                Program.Log("gif multi-frame fail: " + ex.Message + " — single frame fallback");
                try
                {
                    frames[0].Save(path, ImageFormat.Gif);
                }
                catch (Exception ex2)
                {
                    throw new IOException("GIF save failed: " + ex2.Message, ex2);
                }
                return;
            }

            try
            {
                // Loops forever and applies the same delay to every frame.
                PatchGifTiming(path, delayMs, true);
                Program.Log("gif frames=" + frames.Count + " delayMs=" + delayMs + " patched=1");
            }
            catch (Exception pex)
            {
                // Keep the multi-frame file unpatched.
                Program.Log("gif delay patch fail: " + pex.Message + " — file kept unpatched");
                Program.Log("gif frames=" + frames.Count + " delayMs=" + delayMs + " patched=0");
            }
        }

        /// <summary>
        /// Byte-level GIF post-process: sets the graphic control delay and, when requested,
        /// inserts a NETSCAPE2.0 loop extension.
        /// </summary>
        public static void PatchGifTiming(string path, int delayMs, bool loopForever)
        {
            // Non-GIF files, missing files and files under 14 bytes are left untouched without
            // error.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            byte[] data = File.ReadAllBytes(path);
            if (data.Length < 14) return;
            if (data[0] != (byte)'G' || data[1] != (byte)'I' || data[2] != (byte)'F') return;

            // GIF delays are in hundredths of a second, rounded to the nearest and at least 2. For
            // example, 83 ms becomes (83 + 5) / 10 = 8 and 10 ms becomes 1, raised to 2. The value
            // is stored little-endian, low byte first.
            int centis = Math.Max(2, (delayMs + 5) / 10);
            if (centis > 0xFFFF) centis = 0xFFFF;
            byte lo = (byte)(centis & 0xFF);
            byte hi = (byte)((centis >> 8) & 0xFF);

            // Graphic Control Extension: 0x21 0xF9 0x04 flags lo hi transIdx 00
            int patched = 0;
            // Each match overwrites the delay field at offsets 4 and 5 of the block. Adding 7 plus
            // the loop's own increment skips past the 8-byte block, so its contents are not
            // scanned again.
            for (int i = 0; i < data.Length - 7; i++)
            {
                if (data[i] == 0x21 && data[i + 1] == 0xF9 && data[i + 2] == 0x04)
                {
                    data[i + 4] = lo;
                    data[i + 5] = hi;
                    patched++;
                    i += 7;
                }
            }

            // The loop block is added only once, so patching a file repeatedly does not stack
            // extensions.
            if (loopForever && !HasNetscapeLoop(data))
            {
                data = InsertNetscapeLoop(data);
            }

            // The whole file is rewritten in place, so an exception here can leave a partly
            // written file.
            File.WriteAllBytes(path, data);
            Program.Log("gif patch gce=" + patched + " delayCs=" + centis);
        }

        /// <summary>
        /// Matches the introducer, label, size byte and first four identifier bytes of the same
        /// block InsertNetscapeLoop writes. The bound of length minus 16 keeps every index in
        /// range.
        /// </summary>
        private static bool HasNetscapeLoop(byte[] data)
        {
            for (int i = 0; i < data.Length - 16; i++)
            {
                if (data[i] == 0x21 && data[i + 1] == 0xFF && data[i + 2] == 0x0B &&
                    data[i + 3] == 0x4E && data[i + 4] == 0x45 && data[i + 5] == 0x54 &&
                    data[i + 6] == 0x53)
                {
                    return true;
                }
            }
            return false;
        }

        private static byte[] InsertNetscapeLoop(byte[] data)
        {
            // NETSCAPE2.0 app extension: 21 FF 0B NETSCAPE2.0 03 01 00 00 00 (19 bytes)
            int headerEnd = 13;
            // Byte 10 is the packed field of the logical screen descriptor. When its top bit is
            // set, a global colour table of 3 × 2^(n+1) bytes follows the 13-byte header. For n =
            // 7 that is 768 bytes, so insertion happens at 781.
            if (data.Length > 10 && (data[10] & 0x80) != 0)
            {
                int gctSize = 3 * (1 << ((data[10] & 0x07) + 1));
                headerEnd = 13 + gctSize;
            }
            // A header that fills the whole file leaves no safe insertion point, so the data is
            // returned unchanged.
            if (headerEnd >= data.Length) return data;

            byte[] ext = new byte[] {
                0x21, 0xFF, 0x0B,
                0x4E,0x45,0x54,0x53,0x43,0x41,0x50,0x45,0x32,0x2E,0x30,
                0x03,0x01,0x00,0x00,0x00
            };
            byte[] outBuf = new byte[data.Length + ext.Length];
            // The copy keeps the header and colour table, puts the extension right after them, and
            // moves the rest of the file up by the extension's length.
            Buffer.BlockCopy(data, 0, outBuf, 0, headerEnd);
            Buffer.BlockCopy(ext, 0, outBuf, headerEnd, ext.Length);
            Buffer.BlockCopy(data, headerEnd, outBuf, headerEnd + ext.Length, data.Length - headerEnd);
            return outBuf;
        }

    }
}
