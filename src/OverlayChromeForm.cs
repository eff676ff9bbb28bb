/*
 * Hosts one overlay chrome panel in its own top-level window, keeps it above the overlay, and
 * sends every key the window receives back to the overlay through ForwardKeyFromChrome.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CaptureToText
{
    /// <summary>A borderless, unowned, topmost window that shows without activating and hosts one overlay chrome panel.</summary>
    internal sealed class OverlayChromeForm : Form
    {
        private readonly LightshotOverlayForm _overlay;
        private readonly Panel _panel;

        public OverlayChromeForm(LightshotOverlayForm overlay, Panel panel)
        {
            _overlay = overlay;
            _panel = panel;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            KeyPreview = true;
            // Matching the panel's colour keeps any uncovered form area from showing another
            // colour.
            BackColor = panel.BackColor;
            // Turning off auto-scaling and clearing the minimum size keeps the window exactly the
            // panel's size.
            AutoScaleMode = AutoScaleMode.None;
            MinimumSize = Size.Empty;
            Size = panel.Size;
            panel.Location = Point.Empty;
            panel.Dock = DockStyle.Fill;
            Controls.Add(panel);
            // With KeyPreview on, the form sees each key before the focused button does. Marking
            // the key handled stops the button from acting on it, and exceptions from the overlay
            // are ignored.
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                try { _overlay.ForwardKeyFromChrome(e); } catch { }
                e.Handled = true;
            };
            // The host's lifetime follows the overlay: closing the overlay closes and disposes
            // this window.
            overlay.FormClosed += delegate { try { Close(); Dispose(); } catch { } };
        }

        /// <summary>Tab, Esc, Enter and arrows go to the overlay instead of moving the focus between chrome buttons.</summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            try { _overlay.ForwardKeyFromChrome(new KeyEventArgs(keyData)); } catch { }
            // Returning true reports every dialog key as processed, so none reaches the default
            // focus navigation.
            return true;
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        public void HideChrome()
        {
            if (!IsDisposed && Visible) Hide();
        }

        /// <summary>Shows the host fully opaque above the overlay; activates it only when asked.</summary>
        public void EnsureSolidVisible(bool activate)
        {
            if (IsDisposed) return;
            // Restores full opacity if it was lowered, since IsSolidlyVisible needs at least 0.99.
            if (Opacity < 1) Opacity = 1;
            _panel.Visible = true;
            if (!Visible) Show();
            TopMost = true;
            BringToFront();
            if (activate) Activate();
        }

        public bool IsSolidlyVisible()
        {
            return !IsDisposed && Visible && _panel.Visible && Opacity >= 0.99;
        }

        public bool HitTestScreen(Point screen)
        {
            // For a top-level form, Bounds is already in screen coordinates, so the point is
            // tested as given.
            return !IsDisposed && Visible && Bounds.Contains(screen);
        }
    }
}
