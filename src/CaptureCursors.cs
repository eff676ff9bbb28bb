/*
 * Lazily renders two crosshair cursors into 32x32 bitmaps and turns them into Win32 cursors with
 * the hotspot at the centre. The first read of either property builds both cursors, and if
 * building throws, both fall back to the default arrow. Each arm is drawn twice, first as a wider
 * dark stroke and then as a white stroke on top. CursorFromBitmap converts the finished bitmap
 * through the icon APIs. DisposeShared frees the native handles and clears the built flag, so the
 * next access builds the cursors again.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace CaptureToText
{
    /// <summary>Crosshair cursors for rubber-band capture — white arms + dark outline on any background.</summary>
    internal static class CaptureCursors
    {
        private static Cursor _selectCross;
        private static Cursor _drawCross;
        private static bool _built;

        public static Cursor SelectCross
        {
            get { EnsureBuilt(); return _selectCross ?? Cursors.Default; }
        }

        public static Cursor DrawCross
        {
            get { EnsureBuilt(); return _drawCross ?? SelectCross; }
        }

        private static void EnsureBuilt()
        {
            if (_built) return;
            // _built is set before building, so a failure is not retried on every access; only
            // DisposeShared resets it.
            _built = true;
            try
            {
                // Gap = margin between crosshair intersection and arm's start.
                _selectCross = BuildCross(32, 12, 3, 1.0f);
                // With a size of 32 the centre is 16, so the selection cross's vertical arms run
                // from pixel 4 to 13 and from 19 to 28, leaving the centre open.
                _drawCross = BuildCross(32, 14, 2, 1.0f);
            }
            catch (Exception ex)
            {
                try { Program.Log("CaptureCursors: " + ex.Message); } catch { }
                _selectCross = Cursors.Default;
                _drawCross = Cursors.Default;
            }
        }

        private static Cursor BuildCross(int size, int arm, int gap, float line)
        {
            using (Bitmap bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Transparent);
                    // With no antialiasing and no pixel offset, 1px lines land on whole pixels and
                    // their edges stay hard.
                    g.SmoothingMode = SmoothingMode.None;
                    g.PixelOffsetMode = PixelOffsetMode.None;
                    int c = size / 2;

                    // Dark outline (wider) then white stroke — visible on bright/dark content.
                    DrawArms(g, c, arm, gap, Color.FromArgb(220, 20, 20, 24), line + 2f);
                    // The white stroke is drawn after the 3px dark one, so it covers the dark
                    // line's middle and leaves a 1px dark border on each side.
                    DrawArms(g, c, arm, gap, Color.FromArgb(255, 255, 255), line);

                    // White center pixel + dark halo.
                    using (SolidBrush w = new SolidBrush(Color.FromArgb(255, 255, 255)))
                        g.FillRectangle(w, c - 1, c - 1, 2, 2);
                    // The white 2x2 block covers pixels 15..16 on both axes. Two of its four
                    // pixels are then tinted dark, leaving white only on one diagonal.
                    using (SolidBrush dk = new SolidBrush(Color.FromArgb(200, 20, 20, 24)))
                    {
                        g.FillRectangle(dk, c, c - 1, 1, 1);
                        g.FillRectangle(dk, c - 1, c, 1, 1);
                    }
                }
                // The hotspot is at size/2, which is 16, the point where the arms meet.
                return CursorFromBitmap(bmp, size / 2, size / 2);
            }
        }

        private static void DrawArms(Graphics g, int c, int arm, int gap, Color color, float width)
        {
            using (Pen pen = new Pen(color, width))
            {
                pen.StartCap = LineCap.Flat;
                pen.EndCap = LineCap.Flat;
                g.DrawLine(pen, c, c - arm, c, c - gap);
                g.DrawLine(pen, c, c + gap, c, c + arm);
                g.DrawLine(pen, c - arm, c, c - gap, c);
                g.DrawLine(pen, c + gap, c, c + arm, c);
            }
        }

        private static Cursor CursorFromBitmap(Bitmap colorBmp, int hotX, int hotY)
        {
            IntPtr iconHandle = IntPtr.Zero;
            IntPtr ownedCopy = IntPtr.Zero;
            try
            {
                // GetHicon yields an icon. Rebuilding it from its ICONINFO with fIcon set to false
                // and explicit hotspot values turns it into a cursor.
                iconHandle = colorBmp.GetHicon();
                Native.ICONINFO info;
                // If the icon's parts cannot be read, the icon handle itself is wrapped as the
                // cursor.
                if (!Native.GetIconInfo(iconHandle, out info))
                    return new Cursor(iconHandle);

                info.fIcon = false;
                info.xHotspot = hotX;
                info.yHotspot = hotY;
                ownedCopy = Native.CreateIconIndirect(ref info);
                // GetIconInfo returns bitmap copies that the caller must delete. The temporary
                // icon is destroyed as well, and its variable is cleared so the catch block does
                // not destroy it a second time.
                if (info.hbmColor != IntPtr.Zero) Native.DeleteObject(info.hbmColor);
                if (info.hbmMask != IntPtr.Zero) Native.DeleteObject(info.hbmMask);
                if (iconHandle != IntPtr.Zero) Native.DestroyIcon(iconHandle);
                iconHandle = IntPtr.Zero;

                if (ownedCopy == IntPtr.Zero) throw new InvalidOperationException("CreateIconIndirect failed");
                return new Cursor(ownedCopy);
            }
            catch
            {
                // Releases whichever handle is still held and rethrows, which makes EnsureBuilt
                // fall back to the default cursor.
                if (ownedCopy != IntPtr.Zero) { try { Native.DestroyIcon(ownedCopy); } catch { } }
                if (iconHandle != IntPtr.Zero) { try { Native.DestroyIcon(iconHandle); } catch { } }
                throw;
            }
        }

        public static void DisposeShared()
        {
            try
            {
                // Cursors.Default is a shared system cursor and is skipped. For the built cursors,
                // the native icon handle is destroyed explicitly before the Cursor wrapper is
                // disposed.
                if (_selectCross != null && _selectCross != Cursors.Default)
                {
                    Native.DestroyIcon(_selectCross.Handle);
                    _selectCross.Dispose();
                    _selectCross = null;
                }
                if (_drawCross != null && _drawCross != Cursors.Default && !object.ReferenceEquals(_drawCross, _selectCross))
                {
                    Native.DestroyIcon(_drawCross.Handle);
                    _drawCross.Dispose();
                    _drawCross = null;
                }
            }
            catch { }
            // Cleared even if freeing failed, so the next property read rebuilds both cursors.
            _built = false;
        }
    }
}
