using System;
using System.Drawing;

namespace CaptureToText
{
    /// <summary>One frozen monitor image and where it sits in overlay client coordinates.</summary>
    internal sealed class SnapTile : IDisposable
    {
        public Bitmap Screen { get; set; }
        public Point Origin { get; set; }

        public Rectangle ClientBounds
        {
            get { return Screen == null ? Rectangle.Empty : new Rectangle(Origin, Screen.Size); }
        }

        public void Dispose()
        {
            if (Screen != null) Screen.Dispose();
            Screen = null;
        }
    }
}
