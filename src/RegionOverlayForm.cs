/*
 * Covers the whole virtual screen with translucent black and tracks a left-button drag as a red
 * rectangle labelled with its size. On release it stores the rectangle in screen coordinates in
 * Selected and closes with OK; Esc or a right click closes with Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CaptureToText
{
    /// <summary>Full-virtual-screen drag selector. OK with <see cref="Selected"/> (screen coordinates); Esc or right-click cancels.</summary>
    internal sealed class RegionOverlayForm : Form
    {
        private Point _start;
        private Rectangle _drag;
        private bool _dragging;

        public Rectangle Selected { get; private set; }

        public RegionOverlayForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // The virtual screen spans every monitor, so a drag can cross monitors. Its top-left
            // corner, possibly negative, is the client origin.
            Bounds = CaptureService.VirtualScreen;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.Black;
            Opacity = 0.35;
            DoubleBuffered = true;
            // KeyPreview lets Esc reach OnKeyDown even when a child control has focus.
            KeyPreview = true;
            Cursor = Cursors.Cross;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            base.OnKeyDown(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right) { DialogResult = DialogResult.Cancel; Close(); return; }
            if (e.Button != MouseButtons.Left) return;
            _dragging = true;
            _start = e.Location;
            _drag = Rectangle.Empty;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!_dragging) return;
            // Normalising the corners gives positive sizes for any drag direction: start (300,200)
            // to (100,50) yields 100,50–300,200, which is 200×150.
            _drag = Rectangle.FromLTRB(Math.Min(_start.X, e.X), Math.Min(_start.Y, e.Y), Math.Max(_start.X, e.X), Math.Max(_start.Y, e.Y));
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (!_dragging || e.Button != MouseButtons.Left) return;
            _dragging = false;
            // Applies the release point even if no move event arrived after the last movement. A
            // click without movement still closes with OK and a zero-size Selected.
            OnMouseMove(e);
            Selected = RectangleToScreen(_drag);
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Nothing is drawn until the drag is at least 1×1.
            if (_drag.Width < 1 || _drag.Height < 1) return;
            using (Pen pen = new Pen(Color.Red, 2))
                e.Graphics.DrawRectangle(pen, _drag);
            // The size label sits 20 px above the box, clamped to the top edge. The form's font is
            // used when UiTheme.Ui is null.
            e.Graphics.DrawString(_drag.Width + " × " + _drag.Height, UiTheme.Ui ?? Font, Brushes.White, _drag.Left, Math.Max(0, _drag.Top - 20));
        }
    }
}
