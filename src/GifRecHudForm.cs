/*
 * Implements the recording chrome as a small dark borderless window centered horizontally over the
 * capture region and placed just above it. It stays topmost and is never activated, so focus stays
 * with the captured application. BeginGifRecording shows it, UpdateGifProgress rewrites the label
 * with the frame count and estimated remaining seconds, and EndGifRecording closes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CaptureToText
{
    /// <summary>HUD centered above the recording region (dark, red text, topmost, never takes focus).</summary>
    internal sealed class GifRecHudForm : Form, IGifRecordingChrome
    {
        private readonly Label _lbl;
        private readonly GifPreset _preset;

        public GifRecHudForm(Rectangle regionScreen, GifPreset preset)
        {
            _preset = preset;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(32, 36, 48);
            Opacity = 0.92;
            Width = UiTheme.ScalePx(240);
            Height = UiTheme.ScalePx(42);
            int pad = UiTheme.ScalePx(8);
            // Centered on the region but never left of its edge; a region narrower than the HUD
            // aligns their left edges.
            int x = regionScreen.Left + Math.Max(0, (regionScreen.Width - Width) / 2);
            // When there is no room above the region, the HUD is pinned at pad from the top and
            // may overlap the region. For example, a region top of 20 with height 42 and pad 8
            // gives 20 − 42 − 8 = −30, so y becomes 8.
            int y = Math.Max(pad, regionScreen.Top - Height - pad);
            Location = new Point(x, y);
            _lbl = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(255, 80, 80),
                Font = new Font("Segoe UI", Math.Max(9f, 11f), FontStyle.Bold),
                Text = string.Format(
                    "● GIF  0/{0}  {1}s@{2}fps",
                    preset.FrameCount,
                    preset.Seconds,
                    preset.Fps)
            };
            Controls.Add(_lbl);
            // The label does not dispose a Font it was given, so the form frees it when disposed.
            Disposed += delegate { _lbl.Font.Dispose(); };
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        /// <summary>
        /// No-activate matches ShowWithoutActivation, tool-window style keeps the HUD out of the
        /// task switcher, and topmost is also set at creation.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                const int WS_EX_NOACTIVATE = 0x08000000;
                const int WS_EX_TOOLWINDOW = 0x00000080;
                const int WS_EX_TOPMOST = 0x00000008;
                cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST;
                return cp;
            }
        }

        public void BeginGifRecording(GifPreset preset)
        {
            Show();
            Application.DoEvents();
        }

        public void UpdateGifProgress(int current, int total, GifPreset preset)
        {
            // The remaining-time estimate uses the preset from the constructor, not this argument.
            UpdateProgress(current, total);
        }

        public void EndGifRecording()
        {
            Close();
        }

        /// <summary>
        /// Safe to call after disposal, where it does nothing. Calls from other threads are
        /// re-posted to the UI thread, and any exception while updating is swallowed so progress
        /// display never interrupts capture.
        /// </summary>
        public void UpdateProgress(int current, int total)
        {
            if (IsDisposed)
            {
                return;
            }
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(delegate
                    {
                        UpdateProgress(current, total);
                    }));
                    return;
                }
                // Remaining frames divided by fps, never negative. For total 30, current 10 and 10
                // fps this shows ~2.0s.
                double remain = Math.Max(0d, (total - current) / (double)_preset.Fps);
                _lbl.Text = string.Format(
                    "● GIF  {0}/{1}  ~{2:0.0}s",
                    current,
                    total,
                    remain);
                // Refresh repaints immediately because the capture loop pumps messages only once
                // per frame.
                _lbl.Refresh();
            }
            catch
            {
            }
        }
    }
}
