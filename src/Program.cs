/*
 * Hosts the app's entry point and several shared helpers. Main sends a second launch's command to
 * the already running instance through SingleInstanceCoordinator. Otherwise it loads settings,
 * builds MainForm and runs forwarded commands on MainForm's UI thread. QuickShareService
 * center-crops a bitmap to an aspect preset, saves it as PNG and then copies, reveals and hands it
 * to enabled SNS targets. RecordBudget sizes AVI recordings against AviMjpegWriter's cap to build
 * localized hints. ResponsiveLayout keeps static DPI, band and scale state that Refresh or
 * ApplyMetrics sets and that Px, Pt and the Preferred* sizes read, while two toast forms close
 * themselves on a timer.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CaptureToText
{
    static class Program
    {
        /// <summary>
        /// Serializes log appends from different threads in this process so lines do not interleave
        /// or collide on the file.
        /// </summary>
        private static readonly object LogLock = new object();

        /// <summary>%LocalAppData%\CaptureToText, created.</summary>
        public static string AppDataDir
        {
            get
            {
                // Every read rebuilds the path and calls CreateDirectory, which does nothing when
                // the folder already exists, so callers always get an existing directory.
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaptureToText");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        public static void Log(string message)
        {
            // Any I/O failure is swallowed so logging can never throw into its caller; each line
            // is prefixed with a millisecond local timestamp and two spaces.
            try
            {
                lock (LogLock)
                    File.AppendAllText(Path.Combine(AppDataDir, "log.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Windows Forms and the Clipboard calls used throughout require a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Only the first argument is used; it is null when there are no arguments.
            string command = args != null && args.Length > 0 ? args[0] : null;
            using (SingleInstanceCoordinator single = new SingleInstanceCoordinator())
            {
                // A secondary instance forwards its command, or "activate" when there is none, and
                // exits before loading settings or creating any UI.
                if (!single.IsPrimary)
                {
                    single.Forward(command ?? "activate");
                    return;
                }
                AppSettings.Load();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Describe reports whatever ResponsiveLayout metrics are current; the static
                // defaults are 96 DPI, band 1900 and scale 1 until Refresh or ApplyMetrics runs.
                Log("start " + ResponsiveLayout.Describe());
                MainForm main = new MainForm(command);
                // The callback marshals each forwarded command onto main's UI thread with
                // BeginInvoke; BeginInvoke throws if main has no handle or is disposed, and that
                // is only logged.
                single.Start(c =>
                {
                    try { main.BeginInvoke(new Action(() => main.RunCommand(c))); }
                    catch (Exception ex) { Log("forwarded command: " + ex.Message); }
                });
                // Run blocks until main closes, after which the using block disposes the
                // coordinator.
                Application.Run(main);
            }
        }
    }

    static class QuickShareService
    {
        /// <summary>
        /// Original keeps the source proportions; the others crop to 9:16, 1:1 and 16:9.
        /// </summary>
        public enum AspectPreset { Original, Story916, Square11, Wide169 }

        /// <summary>Last file path produced by quick-share.</summary>
        public static string LastSharedPath { get; private set; }

        /// <summary>
        /// Original returns a clone, so the caller always gets its own bitmap to dispose. Other
        /// presets take the largest centered region of the target ratio, copied pixel for pixel
        /// into a new 32bpp ARGB bitmap.
        /// </summary>
        public static Bitmap CropToAspect(Bitmap src, AspectPreset preset)
        {
            if (src == null) throw new ArgumentNullException("src");
            if (preset == AspectPreset.Original) return (Bitmap)src.Clone();
            float targetRatio = 1f;
            // Square11, and any value not matched above, uses ratio 1.
            if (preset == AspectPreset.Story916) targetRatio = 9f / 16f;
            else if (preset == AspectPreset.Wide169) targetRatio = 16f / 9f;
            else targetRatio = 1f / 1f;

            float srcRatio = src.Width / (float)src.Height;
            int cw, ch, x0, y0;
            // A source wider than the target keeps its full height and trims both sides. Example:
            // 1920x1080 to Story916 gives cw=(int)(1080*0.5625)=607 and x0=(1920-607)/2=656. A
            // narrower source keeps its full width: 1080x1920 to Wide169 gives
            // ch=(int)(1080/1.7778)=607 and y0=656.
            if (srcRatio > targetRatio)
            {
                ch = src.Height;
                // The floor of 1 keeps the crop non-empty for extreme source ratios.
                cw = Math.Max(1, (int)(ch * targetRatio));
                x0 = (src.Width - cw) / 2; y0 = 0;
            }
            else
            {
                cw = src.Width;
                ch = Math.Max(1, (int)(cw / targetRatio));
                x0 = 0; y0 = (src.Height - ch) / 2;
            }
            Rectangle roi = new Rectangle(x0, y0, cw, ch);
            Bitmap dst = new Bitmap(cw, ch, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(dst))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(src, new Rectangle(0, 0, cw, ch), roi, GraphicsUnit.Pixel);
            }
            return dst;
        }

        /// <summary>
        /// Writes into a share-out subfolder of the save folder, creating it if needed. The name is
        /// share-&lt;tag&gt;-yyyyMMdd-HHmmss-fff.png, with tag "img" when null. The millisecond
        /// stamp keeps quick successive saves distinct.
        /// </summary>
        public static string SaveForShare(Bitmap bmp, string tag)
        {
            string dir = Path.Combine(AppSettings.GetSaveFolder(), "share-out");
            Directory.CreateDirectory(dir);
            string p = Path.Combine(dir,
                "share-" + (tag ?? "img") + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".png");
            bmp.Save(p, System.Drawing.Imaging.ImageFormat.Png);
            LastSharedPath = p;
            return p;
        }

        /// <summary>
        /// Throws FileNotFoundException for an empty or missing path. Everything after that check
        /// is best effort, except the Explorer fallback below.
        /// </summary>
        public static void ShareImageFile(string path, Form owner)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new FileNotFoundException(path);
            try
            {
                // The image is copied into a new Bitmap before the file image is disposed, so the
                // file is not left locked; the clipboard receives a further copy.
                using (Image img = Image.FromFile(path))
                using (var bmp = new Bitmap(img))
                    Clipboard.SetImage(new Bitmap(bmp));
            }
            catch { }

            // Explorer's /select reveals the file. If Explorer cannot start, the file opens with
            // its default handler, and that fallback is not guarded.
            try { Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + path + "\"", UseShellExecute = true }); }
            catch { Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); }

            // Only the first enabled target whose Path contains {file} (any case) is launched; a
            // failed launch is logged and the next matching target is tried.
            foreach (SnsTarget t in AppSettings.SnsTargets)
            {
                if (t == null || !t.Enabled) continue;
                string pathTemplate = t.Path ?? "";
                if (pathTemplate.IndexOf("{file}", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try { ShareService.LaunchSns(pathTemplate, "", path); break; }
                    catch (Exception ex) { Program.Log("quick share sns: " + ex.Message); }
                }
            }
            try
            {
                IWin32Window owner2 = SafeDialogOwner(owner);
                MessageBox.Show(owner2, I18n.T("f6_share_done") + "\r\n" + path, I18n.T("f6_quick_share"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch { }
        }

        /// <summary>
        /// Returns the form only when it is undisposed, has a handle and is visible; otherwise
        /// null, so the message box shows unowned.
        /// </summary>
        private static IWin32Window SafeDialogOwner(Form owner)
        {
            try
            {
                if (owner != null && !owner.IsDisposed && owner.IsHandleCreated && owner.Visible)
                    return owner;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The preset name becomes the file tag. The cropped copy is disposed after sharing, and
        /// src stays owned by the caller.
        /// </summary>
        public static void QuickShareBitmap(Bitmap src, AspectPreset preset, Form owner)
        {
            using (Bitmap cropped = CropToAspect(src, preset))
            {
                string path = SaveForShare(cropped, preset.ToString());
                ShareImageFile(path, owner);
            }
        }

        /// <summary>
        /// Picks the image in order: a clipboard image, else the newest PNG in the save folder,
        /// else the newest JPG, checked only when there is no PNG at all. Each is copied into a new
        /// Bitmap so the clipboard image or file can be released at once.
        /// </summary>
        public static void QuickShareLatest(Form owner, AspectPreset preset)
        {
            Bitmap bmp = null;
            try
            {
                if (Clipboard.ContainsImage())
                {
                    using (Image img = Clipboard.GetImage())
                        if (img != null) bmp = new Bitmap(img);
                }
            }
            catch { }
            if (bmp == null)
            {
                try
                {
                    string dir = AppSettings.GetSaveFolder();
                    string[] files = Directory.GetFiles(dir, "*.png");
                    // Comparing y to x sorts by descending last-write time, so files[0] is the
                    // newest.
                    Array.Sort(files, (x, y) => File.GetLastWriteTimeUtc(y).CompareTo(File.GetLastWriteTimeUtc(x)));
                    if (files.Length == 0)
                    {
                        files = Directory.GetFiles(dir, "*.jpg");
                        Array.Sort(files, (x, y) => File.GetLastWriteTimeUtc(y).CompareTo(File.GetLastWriteTimeUtc(x)));
                    }
                    if (files.Length > 0)
                        using (Image img = Image.FromFile(files[0]))
                            bmp = new Bitmap(img);
                }
                catch (Exception ex) { Program.Log("quick share latest: " + ex.Message); }
            }
            // With no image from either source, only a warning is shown.
            if (bmp == null)
            {
                MessageBox.Show(SafeDialogOwner(owner), I18n.T("f6_no_image"), I18n.T("f6_quick_share"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The working bitmap is disposed even when sharing throws; the exception still
            // propagates to the caller.
            try { QuickShareBitmap(bmp, preset, owner); }
            finally { try { bmp.Dispose(); } catch { } }
        }

        /// <summary>
        /// Unlike the image path, this only reveals the file and shows a hint, with no clipboard
        /// copy or SNS launch; a missing file gets the same no-image warning.
        /// </summary>
        public static void ShareVideoOrFile(string path, Form owner)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                MessageBox.Show(SafeDialogOwner(owner), I18n.T("f6_no_image"), I18n.T("f6_quick_share"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try { Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + path + "\"", UseShellExecute = true }); }
            catch { Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); }
            try
            {
                MessageBox.Show(SafeDialogOwner(owner), I18n.T("f6_share_video_hint") + "\r\n" + path, I18n.T("f6_quick_share"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch { }
        }
    }

    /// <summary>Estimate recording size before start.</summary>
    static class RecordBudget
    {
        /// <summary>
        /// Every estimate is measured against, and EstimateBytes is capped at, this AVI writer
        /// limit.
        /// </summary>
        public const long AviSafeBytes = AviMjpegWriter.MaxSafeBytes;
        public const int DefaultFps = 60;
        public const int MinMinutes = 0;
        public const int MaxMinutes = 180;
        public const int DefaultMinutes = 15;
        /// <summary>
        /// Assumed encoded bytes per pixel per frame.
        /// </summary>
        const double BytesPerPixel = 0.07;

        public static int ClampMinutes(int minutes)
        {
            if (minutes < MinMinutes) return MinMinutes;
            if (minutes > MaxMinutes) return MaxMinutes;
            return minutes;
        }

        /// <summary>
        /// Width and height below 16 become 16, and fps below 1 becomes 60. Each frame is at least
        /// 0x8000 bytes. Example: 1920x1080 gives (long)(2073600*0.07)=145152 bytes per frame,
        /// times 60 = 8709120 bytes per second. The double multiply avoids int overflow on large
        /// sizes.
        /// </summary>
        public static long BytesPerSecond(int width, int height, int fps)
        {
            if (width < 16) width = 16;
            if (height < 16) height = 16;
            if (fps < 1) fps = DefaultFps;
            long frame = (long)(width * (double)height * BytesPerPixel);
            if (frame < 0x8000L) frame = 0x8000L;
            return frame * fps;
        }

        /// <summary>
        /// Zero or negative minutes mean no time limit and estimate 0; otherwise the result is
        /// clamped to the AVI cap.
        /// </summary>
        public static long EstimateBytes(int width, int height, int fps, int minutes)
        {
            if (minutes <= 0) return 0L;
            long bytes = BytesPerSecond(width, height, fps) * 60L * minutes;
            return bytes > AviSafeBytes ? AviSafeBytes : bytes;
        }

        /// <summary>
        /// Minutes of recording that fill the AVI cap at this rate, rounded and clamped to 1..180.
        /// </summary>
        public static int MinutesUntilAviCap(int width, int height, int fps)
        {
            long bps = BytesPerSecond(width, height, fps);
            if (bps < 1) return MaxMinutes;
            double m = AviSafeBytes / (double)bps / 60.0;
            if (m < 1) return 1;
            if (m > MaxMinutes) return MaxMinutes;
            return (int)Math.Round(m);
        }

        /// <summary>
        /// Uses 1024-based units. Below 950 MB it shows whole MB, otherwise GB with one decimal;
        /// for example 1000000000 bytes is 953.7 MB, shown as "0.9 GB".
        /// </summary>
        public static string FormatSize(long bytes)
        {
            if (bytes < 1) return "0 MB";
            double mb = bytes / (1024.0 * 1024.0);
            if (mb < 950) return mb.ToString("0") + " MB";
            return (mb / 1024.0).ToString("0.0") + " GB";
        }

        /// <summary>
        /// Falls back to 1920x1080 when the primary screen cannot be read.
        /// </summary>
        public static Rectangle HintScreen()
        {
            try
            {
                if (Screen.PrimaryScreen != null) return Screen.PrimaryScreen.Bounds;
            }
            catch { }
            return new Rectangle(0, 0, 1920, 1080);
        }

        public static string HintText()
        {
            Rectangle screen = HintScreen();
            return HintText(screen.Width, screen.Height, DefaultFps, AppSettings.RecordMaxMinutes);
        }

        /// <summary>
        /// Minutes are clamped first, and 0 selects the manual-stop text. The timed estimate here
        /// is left uncapped so it can be compared with the cap to pick a text. The manual and timed
        /// keys take their format arguments in different orders, so translations must match each
        /// key's placeholders.
        /// </summary>
        public static string HintText(int width, int height, int fps, int minutes)
        {
            minutes = ClampMinutes(minutes);
            int maxM = MinutesUntilAviCap(width, height, fps);
            string capLabel = FormatSize(AviSafeBytes);
            if (minutes <= 0)
            {
                return string.Format(I18n.T("record_hint_manual"), capLabel, maxM, width, height, fps);
            }
            long est = BytesPerSecond(width, height, fps) * 60L * minutes;
            string estLabel = FormatSize(est);
            if (est >= AviSafeBytes)
                return string.Format(I18n.T("record_hint_time_hits_avi"), minutes, estLabel, maxM, capLabel, width, height, fps);
            return string.Format(I18n.T("record_hint_time_ok"), minutes, estLabel, maxM, capLabel, width, height, fps);
        }
    }

    /// <summary>System DPI + monitor resolution band. Independent of minimize-to-taskbar (SetParent keeps Form parented).
    /// Scale = primary screen DisplayDpi(X) + resolution band density (4000/3000/…/Portrait).</summary>
    static class ResponsiveLayout
    {
        /// <summary>
        /// Public for window procedures; nothing in this class handles the message.
        /// </summary>
        public const int WM_DPICHANGED = 0x02E0;
        /// <summary>
        /// GetDeviceCaps index for horizontal logical DPI.
        /// </summary>
        private const int LOGPIXELSX = 88;

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hWnd);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        /// <summary>
        /// Shared layout state written only by ApplyMetrics, without locking, and read by Px, Pt,
        /// Describe and the Preferred* methods.
        /// </summary>
        private static float _scale = 1f;
        private static int _dpi = 96;
        private static string _band = "1900";
        private static Rectangle _lastWa;

        /// <summary>Dots-per-inch multiplier only (e.g. 1.0, 1.25, 1.5, 1.75, 2.0). Pair explicit Px(design96) for layout numbers.</summary>
        public static float Scale { get { return _scale; } }
        public static int Dpi { get { return _dpi; } }
        public static string Band { get { return _band; } }
        public static Rectangle LastWorkingArea { get { return _lastWa; } }

        /// <summary>
        /// Uses the control's own monitor when its handle exists, else the primary screen, else a
        /// fixed 1920x1080.
        /// </summary>
        public static Rectangle WorkingAreaFor(Control c)
        {
            try
            {
                if (c != null && c.IsHandleCreated) return Screen.FromControl(c).WorkingArea;
            }
            catch { }
            try { return Screen.PrimaryScreen.WorkingArea; }
            catch { return new Rectangle(0, 0, 1920, 1080); }
        }

        /// <summary>Window DPI first, then the control's graphics DPI, then the screen DC (LOGPIXELSX); 96 as last resort.</summary>
        public static int GetWindowDpi(Control c)
        {
            // A reading outside 72..480 counts as unusable and the next source is tried.
            // GetDpiForWindow can be missing on older Windows, which is why that call has its own
            // catch.
            try
            {
                if (c != null && c.IsHandleCreated)
                {
                    try
                    {
                        uint pd = GetDpiForWindow(c.Handle);
                        if (pd >= 72 && pd <= 480) return (int)pd;
                    }
                    catch { }
                    using (Graphics g = c.CreateGraphics())
                    {
                        int dpi = (int)Math.Round(g.DpiX);
                        if (dpi >= 72 && dpi <= 480) return dpi;
                    }
                }
            }
            catch { }
            try
            {
                IntPtr hdc = Native.GetDC(IntPtr.Zero);
                try
                {
                    int dpi = GetDeviceCaps(hdc, LOGPIXELSX);
                    // The screen DC value is checked only against the lower bound.
                    if (dpi >= 72) return dpi;
                }
                finally { Native.ReleaseDC(IntPtr.Zero, hdc); }
            }
            catch { }
            return 96;
        }

        /// <summary>Monitor class from primary/assigned WorkingArea. Checked widest-first so 4K never matches 1900 or 1400.</summary>
        public static string ResolutionBand(Rectangle wa)
        {
            int d = Math.Max(wa.Width, wa.Height);
            if (d >= 3600) return "4000";
            if (d >= 2880) return "3000";
            if (d >= 2300) return "2000";
            if (d >= 1680) return "1900";
            if (d >= 1280) return "1400";
            return "1200";
        }

        /// <summary>Visual density per resolution band.
        /// 4000=122%, 3000=112%, 2000=106%, 1900=100%, 1400=96%, 1200=92% vs 96-DPI design.</summary>
        public static float BandDensity(string band)
        {
            // Any unrecognized band string falls to the 0.92 default.
            switch (band)
            {
                case "4000": return 1.22f;
                case "3000": return 1.12f;
                case "2000": return 1.06f;
                case "1900": return 1f;
                case "1400": return 0.96f;
                default: return 0.92f; /* 1200 */
            }
        }

        /// <summary>
        /// Portrait means the height is at least 5% more than the width; a 1080-wide area needs a
        /// height of at least 1134.
        /// </summary>
        public static bool IsPortrait(Rectangle wa)
        {
            return wa.Height >= (int)(wa.Width * 1.05);
        }

        /// <summary>
        /// Updates the shared metrics from one control's monitor and DPI; every Preferred* method
        /// calls this first.
        /// </summary>
        public static void Refresh(Control c)
        {
            Rectangle wa = WorkingAreaFor(c);
            ApplyMetrics(GetWindowDpi(c), wa);
        }

        /// <summary>
        /// Example: DPI 144 on a 3840x2160 area gives band "4000" and s=1.5, so scale = 1.5*1.22 =
        /// 1.83. At DPI 72 with band "1900", 0.75 rises to the 0.85 floor.
        /// </summary>
        public static void ApplyMetrics(int dpi, Rectangle wa)
        {
            // A working area narrower than 80 is replaced by 1920x1080, and DPI is clamped to
            // 72..480 before anything is stored.
            if (wa.Width < 80) wa = new Rectangle(0, 0, 1920, 1080);
            if (dpi < 72) dpi = 96;
            if (dpi > 480) dpi = 480;
            _lastWa = wa;
            _dpi = dpi;
            _band = ResolutionBand(wa);
            float s = _dpi / 96f;
            if (s < 0.75f) s = 0.75f;
            if (s > 3.5f) s = 3.5f;

            float bd = BandDensity(_band);
            float scaled = s * bd;
            if (scaled < 0.85f) scaled = 0.85f;
            if (scaled > 2.75f) scaled = 2.75f;
            _scale = scaled;
        }

        /// <summary>Design constants use /96 DPI. Device pixels are Px(96-based). Same call for 1080/1440/1920/2000/3000/4000 monitors; values differ only via scale/band metrics.</summary>
        public static int Px(int design96)
        {
            return Math.Max(1, (int)Math.Round(design96 * Scale));
        }

        /// <summary>Design font sizes are authored at 96 DPI. Scaled by the resolution band density only, never below 7pt.</summary>
        public static float Pt(float designPt)
        {
            float density = BandDensity(Band);
            float pt = designPt * density;
            return Math.Max(7f, pt);
        }

        /// <summary>Preferred initial size for the main form, by resolution band.</summary>
        public static Size PreferredMainSize(Control c)
        {
            Refresh(c);
            Rectangle wa = LastWorkingArea;
            int maxW = Math.Max(Px(400), wa.Width - Px(32));
            int maxH = Math.Max(Px(320), wa.Height - Px(32));
            bool portrait = IsPortrait(wa);

            int w, h;
            if (portrait)
            {
                w = Math.Min(maxW, Math.Max(Px(400), (int)(wa.Width * 0.94)));
                h = Math.Min(maxH, Math.Max(Px(520), (int)(wa.Height * 0.80)));
            }
            else
            {
                float rw, rh;
                switch (Band)
                {
                    case "4000":
                        rw = 0.42f; rh = 0.48f;
                        break;
                    case "3000":
                        rw = 0.48f; rh = 0.52f;
                        break;
                    case "2000":
                        rw = 0.52f; rh = 0.55f;
                        break;
                    case "1900":
                        rw = 0.55f; rh = 0.55f;
                        break;
                    case "1400":
                        rw = 0.72f; rh = 0.65f;
                        break;
                    default: /* 1200 */
                        rw = 0.85f; rh = 0.70f;
                        break;
                }
                // The Px floors may exceed the ratio-based size, but the outer Min keeps both
                // dimensions within the working area less margins.
                w = Math.Min(maxW, Math.Max(Px(560), (int)(wa.Width * rw)));
                h = Math.Min(maxH, Math.Max(Px(400), (int)(wa.Height * rh)));
                int maxWidthDesign = Px(1100);
                if (Band == "1900" || Band == "1400") maxWidthDesign = Px(1000);
                if (Band == "2000") maxWidthDesign = Px(1200);
                if (Band == "3000") maxWidthDesign = Px(1400);
                if (Band == "4000") maxWidthDesign = Px(1600);
                if (w > maxWidthDesign) w = Math.Min(maxW, maxWidthDesign);
            }
            return new Size(w, h);
        }

        /// <summary>Lower minimum so side-by-side split still fits on 1200 panels (see OptionsForm horizontal mode).</summary>
        public static Size PreferredMinMainSize(Control c)
        {
            Refresh(c);
            Rectangle wa = LastWorkingArea;
            int minW = Math.Min(Px(640), Math.Max(Px(360), wa.Width * 55 / 100));
            int minH = Math.Min(Px(480), Math.Max(Px(300), wa.Height * 45 / 100));
            if (IsPortrait(wa))
            {
                minW = Math.Min(Px(520), Math.Max(Px(320), wa.Width * 80 / 100));
                minH = Math.Min(Px(640), Math.Max(Px(400), wa.Height * 45 / 100));
            }
            return new Size(minW, minH);
        }

        /// <summary>Options sits on top of monitor edges (small task margin) so OK/Cancel stay visible on 1200x750-class panels.</summary>
        public static Size PreferredOptionsSize(Control c)
        {
            Refresh(c);
            Rectangle wa = LastWorkingArea;
            int maxW = Math.Max(Px(400), wa.Width - Px(40));
            int maxH = Math.Max(Px(360), wa.Height - Px(48));

            // Max with 720 and 560 holds raw-pixel floors when scale is below 1 (Px(760) is 699 at
            // scale 0.92); the result is still capped by the working area.
            int w = Math.Min(Math.Max(Px(760), 720), maxW);
            int h = Math.Min(Math.Max(Px(620), 560), maxH);
            if (IsPortrait(wa))
            {
                w = Math.Min(maxW, Math.Max(Px(420), wa.Width - Px(24)));
                h = Math.Min(maxH, Math.Max(Px(520), (int)(wa.Height * 0.75)));
            }
            return new Size(w, h);
        }

        /// <summary>
        /// Client sizes under 80 on either side, as when minimized, never switch. Otherwise the
        /// split is horizontal when the height exceeds the width by more than Px(40) or the width
        /// is under Px(680).
        /// </summary>
        public static bool PreferHorizontalSplit(Size clientSize)
        {
            if (clientSize.Width < 80 || clientSize.Height < 80) return false;
            return clientSize.Height > clientSize.Width + Px(40) || clientSize.Width < Px(680);
        }

        public static string Describe()
        {
            return "dpi=" + Dpi + " band=" + Band + " scale=" + Scale.ToString("0.00")
                + " wa=" + LastWorkingArea.Width + "x" + LastWorkingArea.Height;
        }
    }

    /// <summary>Small hint showing a saved file path. Does not take focus when shown.</summary>
    sealed class SaveToastForm : Form
    {
        private readonly Timer _timer;
        private readonly string _path;

        /// <summary>
        /// Showing the toast does not take focus from the active window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>
        /// Default save toast: tip_save title, 2.5 seconds, no copy link.
        /// </summary>
        public SaveToastForm(string path)
            : this(path, I18n.T("tip_save"), 2500, false)
        {
        }

        public SaveToastForm(string path, string titleText, int durationMs, bool withCopy)
        {
            _path = path ?? "";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(32, 36, 44);
            ForeColor = Color.White;
            // Falls back to the system default font when the theme font is unusable or reading it
            // throws.
            try { this.Font = UiTheme.IsFontUsable(UiTheme.Ui) ? UiTheme.Ui : SystemFonts.DefaultFont; }
            catch { this.Font = SystemFonts.DefaultFont; }
            Opacity = 0.96;
            Width = UiTheme.ScalePx(420);
            // The copy variant is taller to fit the link row.
            Height = UiTheme.ScalePx(withCopy ? 108 : 88);
            Padding = new Padding(UiTheme.ScalePx(12));

            Label title = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = UiTheme.ScalePx(22),
                ForeColor = Color.FromArgb(180, 220, 255),
                Text = string.IsNullOrEmpty(titleText) ? I18n.T("tip_save") : titleText,
                Font = (UiTheme.IsFontUsable(UiTheme.Hint) ? UiTheme.Hint : this.Font)
            };
            Label pathLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                Text = _path,
                AutoEllipsis = true
            };
            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = UiTheme.ScalePx(22),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.FromArgb(32, 36, 44),
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            if (withCopy)
            {
                LinkLabel copy = new LinkLabel
                {
                    AutoSize = true,
                    Text = I18n.T("gif_done_copy"),
                    LinkColor = Color.FromArgb(120, 190, 255),
                    ActiveLinkColor = Color.White,
                    VisitedLinkColor = Color.FromArgb(120, 190, 255),
                    Margin = new Padding(0, 0, UiTheme.ScalePx(12), 0)
                };
                copy.LinkClicked += delegate { CopyPath(); };
                actions.Controls.Add(copy);
            }
            LinkLabel open = new LinkLabel
            {
                AutoSize = true,
                Text = I18n.T("btn_open_folder"),
                LinkColor = Color.FromArgb(120, 190, 255),
                ActiveLinkColor = Color.White,
                VisitedLinkColor = Color.FromArgb(120, 190, 255)
            };
            open.LinkClicked += delegate { OpenFolder(); };
            actions.Controls.Add(open);
            pathLabel.Click += delegate { OpenFolder(); };
            Click += delegate { OpenFolder(); };
            // WinForms docks controls from the last added to the first, so the title takes the
            // top, the actions row the bottom and the path label fills what is left.
            Controls.Add(pathLabel);
            Controls.Add(actions);
            Controls.Add(title);

            // The toast sits at the bottom-right of the working area of the monitor under the
            // cursor, 16 scaled pixels from the edges.
            Screen scr = Screen.FromPoint(Control.MousePosition) ?? Screen.PrimaryScreen;
            Rectangle wa = scr.WorkingArea;
            int edgePad = UiTheme.ScalePx(16);
            Location = new Point(wa.Right - Width - edgePad, wa.Bottom - Height - edgePad);

            // A non-positive duration falls back to 2500 ms; the timer only starts in OnShown.
            int toastMs = durationMs > 0 ? durationMs : 2500;
            _timer = new Timer { Interval = toastMs };
            // Stopping before Close keeps the close to a single attempt.
            _timer.Tick += delegate { _timer.Stop(); try { Close(); } catch { } };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _timer.Start();
        }

        private void CopyPath()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_path))
                    Clipboard.SetText(_path);
            }
            catch { }
        }

        /// <summary>
        /// An existing file is revealed in Explorer; otherwise the save folder is created if needed
        /// and opened. The toast closes either way.
        /// </summary>
        private void OpenFolder()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_path) && File.Exists(_path))
                    Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + _path + "\"", UseShellExecute = true });
                else
                {
                    string d = AppSettings.GetSaveFolder();
                    Directory.CreateDirectory(d);
                    ShareService.OpenShell(d);
                }
            }
            catch { }
            try { Close(); } catch { }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer belongs to the form and is disposed with it.
            if (disposing && _timer != null) _timer.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Blank paths show nothing. No reference to the form is kept, so the form closes itself
        /// through its timer.
        /// </summary>
        public static void ShowPath(IWin32Window owner, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            SaveToastForm f = new SaveToastForm(path);
            f.Show();
            f.BringToFront();
        }

        /// <summary>
        /// The GIF-finished variant stays 3 seconds and adds the copy-path link.
        /// </summary>
        public static void ShowGifDone(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            SaveToastForm f = new SaveToastForm(path, I18n.T("gif_done_title"), 3000, true);
            f.Show();
            f.BringToFront();
        }

        /// <summary>
        /// A blank message shows nothing; text goes to a MessageToastForm.
        /// </summary>
        public static void ShowMessage(IWin32Window owner, string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            MessageToastForm f = new MessageToastForm(message);
            f.Show();
            f.BringToFront();
        }
    }

    /// <summary>
    /// Text-only toast with the same corner placement and no-activation behavior as SaveToastForm,
    /// a fixed 2.2-second life and no click actions.
    /// </summary>
    sealed class MessageToastForm : Form
    {
        private readonly Timer _timer;

        protected override bool ShowWithoutActivation { get { return true; } }

        public MessageToastForm(string message)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(32, 36, 44);
            ForeColor = Color.White;
            this.Font = UiTheme.Ui;
            Opacity = 0.96;
            Width = UiTheme.ScalePx(360);
            Height = UiTheme.ScalePx(52);
            Label body = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(200, 230, 255),
                Text = message ?? "",
                Padding = new Padding(UiTheme.ScalePx(8))
            };
            Controls.Add(body);
            Screen scr = Screen.FromPoint(Control.MousePosition) ?? Screen.PrimaryScreen;
            Rectangle wa = scr.WorkingArea;
            int edgePad = UiTheme.ScalePx(16);
            Location = new Point(wa.Right - Width - edgePad, wa.Bottom - Height - edgePad);
            _timer = new Timer { Interval = 2200 };
            // The timer stops before closing so Close runs only once; a close failure is ignored.
            _timer.Tick += delegate { _timer.Stop(); try { Close(); } catch { } };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _timer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _timer != null) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
