/*
 * Shows a bitmap of the overlay's selection in a separate top-level window that does not take
 * activation, and passes each mouse event to the overlay's edit handlers in the overlay's client
 * coordinates. The bitmap is borrowed: ShowCanvas stores the reference, RefreshCanvas repaints at
 * once, HideSurface drops it, and the window closes with the overlay.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CaptureToText
{
    /// <summary>A borderless window over the selection that shows the canvas and hands its mouse to the overlay.</summary>
    internal sealed class SelectionEditSurface : Form
    {
        private readonly LightshotOverlayForm _overlay;
        private Bitmap _canvas;

        public SelectionEditSurface(LightshotOverlayForm overlay)
        {
            _overlay = overlay;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            DoubleBuffered = true;
            MinimumSize = Size.Empty;
            overlay.FormClosed += delegate { try { Close(); Dispose(); } catch { } };
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        public void ShowCanvas(Rectangle screenBounds, Bitmap canvas)
        {
            // The bitmap is neither copied nor disposed here, so the caller must keep it alive
            // while it is shown.
            _canvas = canvas;
            Bounds = screenBounds;
            if (!Visible) Show();
            RefreshCanvas();
        }

        public void RefreshCanvas()
        {
            Invalidate();
            // Update paints synchronously, so the new canvas is on screen before the method
            // returns.
            Update();
        }

        public void HideSurface()
        {
            _canvas = null;
            if (Visible) Hide();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (_canvas != null) e.Graphics.DrawImageUnscaled(_canvas, 0, 0);
        }

        private Point ToOverlay(Point p)
        {
            // The conversion goes through screen coordinates. With the surface at screen (500,300)
            // and the overlay's client origin at (-1920,0), point (10,10) becomes (2430,310).
            return _overlay.PointToClient(PointToScreen(p));
        }

        protected override void OnMouseDown(MouseEventArgs e) { _overlay.HandleEditSurfaceMouseDown(ToOverlay(e.Location), e.Button); }
        protected override void OnMouseMove(MouseEventArgs e) { _overlay.HandleEditSurfaceMouseMove(ToOverlay(e.Location), e.Button); }
        protected override void OnMouseUp(MouseEventArgs e) { _overlay.HandleEditSurfaceMouseUp(ToOverlay(e.Location), e.Button); }
    }
}
