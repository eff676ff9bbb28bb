using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace CaptureToText
{
    /// <summary>Screen geometry and GDI screen capture.</summary>
    internal static class CaptureService
    {
        /// <summary>The bounds of all monitors together.</summary>
        public static Rectangle VirtualScreen
        {
            get { return SystemInformation.VirtualScreen; }
        }

        /// <summary>One tile per monitor: its screen bounds and its origin relative to <see cref="VirtualScreen"/>.</summary>
        public static List<MonitorTileRect> ResolveAllMonitorTiles()
        {
            Rectangle vs = VirtualScreen;
            List<MonitorTileRect> tiles = new List<MonitorTileRect>();
            foreach (Screen s in Screen.AllScreens)
                tiles.Add(new MonitorTileRect(s.Bounds, new Point(s.Bounds.X - vs.X, s.Bounds.Y - vs.Y)));
            return tiles;
        }

        /// <summary>The bounds of the monitor holding screenRect (the cursor's when it is empty) and that monitor's client origin.</summary>
        public static Rectangle ResolveFreezeScreenRect(Rectangle screenRect, out Point clientOrigin)
        {
            Screen s = screenRect.Width > 0 && screenRect.Height > 0
                ? Screen.FromRectangle(screenRect)
                : Screen.FromPoint(Control.MousePosition);
            Rectangle vs = VirtualScreen;
            clientOrigin = new Point(s.Bounds.X - vs.X, s.Bounds.Y - vs.Y);
            return s.Bounds;
        }

        /// <summary>A bitmap of that screen area, or null. The second way adds CaptureBlt (layered windows).</summary>
        public static Bitmap CaptureRect(Rectangle screenRect, bool second)
        {
            if (screenRect.Width < 1 || screenRect.Height < 1) return null;
            Bitmap bmp = new Bitmap(screenRect.Width, screenRect.Height, PixelFormat.Format32bppArgb);
            try
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    g.CopyFromScreen(screenRect.Location, Point.Empty, screenRect.Size,
                        second ? CopyPixelOperation.SourceCopy | CopyPixelOperation.CaptureBlt : CopyPixelOperation.SourceCopy);
                return bmp;
            }
            catch (Exception ex)
            {
                Program.Log("capture " + screenRect + (second ? " blt" : "") + ": " + ex.Message);
                bmp.Dispose();
                return null;
            }
        }

        /// <summary>One frame for recording.</summary>
        public static Bitmap CaptureRectDesktop(Rectangle screenRect)
        {
            return CaptureRect(screenRect, false) ?? CaptureRect(screenRect, true);
        }

        /// <summary>True when every sampled pixel is black (a failed desktop capture).</summary>
        public static bool IsSolidBlack(Bitmap bmp)
        {
            if (bmp == null) return false;
            int stepX = Math.Max(1, bmp.Width / 16), stepY = Math.Max(1, bmp.Height / 16);
            for (int y = 0; y < bmp.Height; y += stepY)
                for (int x = 0; x < bmp.Width; x += stepX)
                {
                    Color c = bmp.GetPixel(x, y);
                    if (c.R > 8 || c.G > 8 || c.B > 8) return false;
                }
            return true;
        }
    }
}
