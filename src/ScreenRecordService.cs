using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace CaptureToText
{
    /// <summary>Built-in screen recording: every frame goes to an MJPEG AVI (plays anywhere) and a lossless PNG AVI.</summary>
    internal static class ScreenRecordService
    {
        private static Thread _thread;
        private static volatile bool _stopRequested;
        private static volatile bool _recording;
        private static RecordRegionBorderForm _border;
        private static IScreenVideoWriter[] _writers;
        private static SynchronizationContext _ui;
        private static string _stopReason;

        public static bool IsRecording { get { return _recording; } }
        public static string LastOutputPath { get; private set; }
        public static string LastLosslessPath { get; private set; }

        /// <summary>Asks which monitor to record (a big number on each screen; click picks, Esc cancels), then records it.</summary>
        public static void StartFull()
        {
            if (_recording) throw new InvalidOperationException(I18n.T("record_already"));
            Screen picked = MonitorPickForm.Pick();
            if (picked != null) StartRegion(null, picked.Bounds);
        }

        public static void StartRegion(Form owner, Rectangle screenRect)
        {
            if (_recording) throw new InvalidOperationException(I18n.T("record_already"));
            if (screenRect.Width < 16 || screenRect.Height < 16) throw new InvalidOperationException(I18n.T("record_region_small"));
            string folder = AppSettings.GetSaveFolder();
            // Milliseconds keep names from two quick recordings apart.
            string stamp = "record-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
            string mjpegPath = Path.Combine(folder, stamp + ".avi");
            string losslessPath = Path.Combine(folder, stamp + "-lossless.avi");
            int fps = MeasureFps(screenRect);
            IScreenVideoWriter[] writers = new IScreenVideoWriter[2];
            try
            {
                writers[0] = new AviMjpegWriter(mjpegPath, screenRect.Width, screenRect.Height, fps);
                writers[1] = new AviPngWriter(losslessPath, screenRect.Width, screenRect.Height, fps);
            }
            catch (Exception ex)
            {
                // Writers that were already opened are closed, so a failure on the second file
                // leaves no open handle from the first.
                foreach (IScreenVideoWriter w in writers) if (w != null) w.Dispose();
                throw new InvalidOperationException(I18n.T("record_fail") + " " + ex.Message, ex);
            }
            // These are set before the thread starts, and the loop reads _writers once at its
            // start.
            _writers = writers;
            LastOutputPath = mjpegPath;
            LastLosslessPath = losslessPath;
            // This is captured on the starting thread so the recorder thread can post Finish back
            // to it.
            _ui = SynchronizationContext.Current;
            _stopRequested = false;
            _stopReason = null;
            _recording = true;
            try
            {
                _border = new RecordRegionBorderForm(screenRect);
                _border.Show();
                RecordArming.WaitAfterRedBorder(_border);
            }
            catch (Exception ex) { Program.Log("record border: " + ex.Message); }
            int minutes = RecordBudget.ClampMinutes(AppSettings.RecordMaxMinutes);
            _thread = new Thread(() => RecordLoop(screenRect, fps, minutes)) { IsBackground = true, Name = "CaptureToText recorder" };
            _thread.Start();
            Program.Log("record start " + screenRect + " -> " + mjpegPath);
            NotifyMain(I18n.T("record_started") + " " + screenRect.Width + "×" + screenRect.Height);
        }

        /// <summary>Stops the recording and closes both files; no-op when not recording.</summary>
        public static void Stop()
        {
            Thread t = _thread;
            if (t == null) return;
            _stopRequested = true;
            // The join ensures the loop has disposed both writers before Finish reads their frame
            // count.
            t.Join();
            Finish();
        }

        /// <summary>Frames a second that this machine keeps up with for the region: one capture and both encodings timed (after a first, warming round), with room to spare.</summary>
        private static int MeasureFps(Rectangle region)
        {
            long ms = 0;
            for (int round = 0; round < 2; round++)
            {
                Stopwatch clock = Stopwatch.StartNew();
                using (Bitmap frame = CaptureService.CaptureRectDesktop(region))
                using (MemoryStream encoded = new MemoryStream())
                {
                    if (frame == null) return RecordBudget.DefaultFps;
                    frame.Save(encoded, ImageFormat.Jpeg);
                    frame.Save(encoded, ImageFormat.Png);
                }
                // Only the second round's time is kept; the first round warms up.
                ms = clock.ElapsedMilliseconds;
            }
            Program.Log("record rate: one frame " + ms + " ms");
            // The rate leaves room for one and a half times the measured cost and caps at the
            // default. For example, 40 ms per frame gives 1000 / 61 = 16 fps. 0 ms gives 1000,
            // which is capped. Anything over about 666 ms would round to 0, so the floor is 1.
            return (int)Math.Max(1, Math.Min(RecordBudget.DefaultFps, 1000 / (ms * 3 / 2 + 1)));
        }

        private static void RecordLoop(Rectangle region, int fps, int minutes)
        {
            IScreenVideoWriter[] writers = _writers;
            Stopwatch clock = Stopwatch.StartNew();
            // A limit of 0 minutes means no time limit.
            long deadline = minutes > 0 ? minutes * 60000L : long.MaxValue;
            try
            {
                while (!_stopRequested)
                {
                    if (clock.ElapsedMilliseconds >= deadline) { _stopReason = string.Format(I18n.T("record_time_limit"), minutes); break; }
                    using (Bitmap frame = CaptureService.CaptureRectDesktop(region))
                    {
                        if (frame != null)
                        {
                            try
                            {
                                /* The frame stands for every interval that has come since the last one, so the file lasts as long as the recording. */
                                long due = clock.ElapsedMilliseconds * fps / 1000 + 1;
                                do foreach (IScreenVideoWriter w in writers) w.AddFrame(frame);
                                while (writers[1].FrameCount < due);
                            }
                            catch (IOException) when (writers[0].LimitReached || writers[1].LimitReached)
                            {
                                _stopReason = I18n.T("record_size_limit");
                                break;
                            }
                        }
                    }
                    /* Until the next frame's slot, also when the capture gave no frame. */
                    long now = clock.ElapsedMilliseconds;
                    // This sleeps until the start of the next frame slot, or until the slot after
                    // the frames already written if that is later. For example, at 10 fps with 24
                    // frames written and now 2350 ms, the sleep is max(24, 24) * 100 - 2350 = 50
                    // ms.
                    long sleep = Math.Max(writers[1].FrameCount, now * fps / 1000 + 1) * 1000 / fps - now;
                    if (sleep > 0) Thread.Sleep((int)sleep);
                }
            }
            catch (Exception ex)
            {
                _stopReason = I18n.T("record_fail") + " " + ex.Message;
            }
            finally
            {
                foreach (IScreenVideoWriter w in writers)
                {
                    try { w.Dispose(); } catch (Exception ex) { Program.Log("record close: " + ex.Message); }
                }
            }
            // When Stop asked for this, Stop calls Finish itself after Join. Otherwise the loop
            // ended on a limit or an error, and Finish runs on the UI thread it was started from,
            // because it closes forms.
            if (!_stopRequested)
            {
                if (_ui != null) _ui.Post(delegate { Finish(); }, null);
                else Finish();
            }
        }

        /// <summary>After the loop ended: frame off, result into the log, main window and a toast.</summary>
        private static void Finish()
        {
            // Finish can be reached from both Stop and the posted call; only the first one acts.
            if (!_recording) return;
            _recording = false;
            _thread = null;
            try { if (_border != null) { _border.Close(); _border.Dispose(); } } catch { }
            _border = null;
            int frames = _writers[1].FrameCount;
            string message = string.Format(I18n.T("record_saved_dual"), LastOutputPath, frames, LastLosslessPath);
            if (_stopReason != null) message = _stopReason + "\n" + message;
            Program.Log("record stop: " + message.Replace("\n", " | "));
            NotifyMain(message);
            try
            {
                if (Application.MessageLoop)
                    new SaveToastForm(LastOutputPath, string.Format(I18n.T("record_saved"), "", frames).Trim(), 5000, true).Show();
            }
            catch { }
        }

        private static void NotifyMain(string message)
        {
            foreach (Form f in Application.OpenForms)
            {
                MainForm main = f as MainForm;
                if (main == null || main.IsDisposed) continue;
                main.AppendLog(message.Replace("\n", "  "));
                main.UpdateRecordButtons();
            }
        }
    }

    /// <summary>One window on each screen with its big number; a click picks that screen, Esc cancels.</summary>
    internal sealed class MonitorPickForm : Form
    {
        private static Screen _picked;
        private static bool _done;

        private MonitorPickForm(Screen screen, int number)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = screen.Bounds;
            ShowInTaskbar = false;
            TopMost = true;
            KeyPreview = true;
            BackColor = Color.FromArgb(24, 28, 36);
            Opacity = 0.85;
            Text = I18n.T("record_pick_monitor_title");
            Label big = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                Font = new Font(UiTheme.Ui.FontFamily, Math.Max(48f, screen.Bounds.Height / 8f), FontStyle.Bold, GraphicsUnit.Pixel),
                Text = number.ToString()
            };
            Label hint = new Label
            {
                Dock = DockStyle.Bottom,
                Height = UiTheme.ScalePx(96),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(200, 220, 255),
                Font = UiTheme.Ui,
                Text = string.Format(I18n.T("record_monitor_n"), number) + (screen.Primary ? " · " + I18n.T("record_monitor_primary") : "")
                    + "\n" + I18n.T("record_pick_click_here") + "\n" + I18n.T("record_pick_monitor_hint")
            };
            Controls.Add(big);
            Controls.Add(hint);
            // The labels cover the whole window, so the form and both labels each take the click.
            MouseDown += delegate { _picked = screen; _done = true; };
            big.MouseDown += delegate { _picked = screen; _done = true; };
            hint.MouseDown += delegate { _picked = screen; _done = true; };
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) _done = true; };
            // Closing any one window ends the pick; _picked stays null unless a click came first.
            FormClosed += delegate { _done = true; };
            Disposed += delegate { big.Font.Dispose(); };
        }

        /// <summary>The screen clicked, or null on Esc or a closed window.</summary>
        public static Screen Pick()
        {
            _picked = null;
            _done = false;
            Screen[] screens = Screen.AllScreens;
            MonitorPickForm[] forms = new MonitorPickForm[screens.Length];
            for (int i = 0; i < screens.Length; i++)
            {
                forms[i] = new MonitorPickForm(screens[i], i + 1);
                forms[i].Show();
            }
            try { forms[0].Activate(); } catch { }
            // This pumps messages itself so Pick can return the result directly, like a modal
            // dialog spanning all screens.
            while (!_done)
            {
                Application.DoEvents();
                Thread.Sleep(15);
            }
            foreach (MonitorPickForm f in forms) { f.Close(); f.Dispose(); }
            // This lets the closed windows disappear before the caller starts capturing.
            Application.DoEvents();
            return _picked;
        }
    }
}
