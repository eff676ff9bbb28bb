using System.Drawing;

namespace CaptureToText
{
    /// <summary>One monitor tile: its rectangle in SCREEN coordinates and its origin in CLIENT coordinates.</summary>
    internal struct MonitorTileRect
    {
        public Rectangle ScreenAbs;
        public Point ClientOrigin;

        public MonitorTileRect(Rectangle screenAbs, Point clientOrigin)
        {
            ScreenAbs = screenAbs;
            ClientOrigin = clientOrigin;
        }
    }
}
