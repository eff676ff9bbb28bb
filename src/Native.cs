/*
 * Wraps the Win32 calls the program uses so that each one returns a plain value instead of
 * throwing: every wrapper catches any exception from its P/Invoke call and returns false, zero or
 * IntPtr.Zero. The raw declarations stay private in User32, so callers only reach the guarded
 * versions.
 */
using System;
using System.Runtime.InteropServices;

namespace CaptureToText
{
    /// <summary>Win32 calls. Where the OS lacks the API (e.g. Mono) each wrapper returns the failure value so the caller's fallback runs.</summary>
    internal static class Native
    {
        /// <summary>
        /// nCmdShow values for ShowWindow.
        /// </summary>
        public const int SW_HIDE = 0;
        public const int SW_SHOW = 5;

        /// <summary>
        /// Sequential layout matches the native ICONINFO so the struct can be passed directly; the
        /// bool field marshals as a 4-byte Win32 BOOL.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ICONINFO
        {
            public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            /// <summary>
            /// Bitmap handles that GetIconInfo fills in; under Win32 rules the caller releases them
            /// with DeleteObject.
            /// </summary>
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        private static class User32
        {
            /// <summary>
            /// None of these imports sets SetLastError, so the runtime does not keep the Win32
            /// error code after a failed call.
            /// </summary>
            [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
            [DllImport("user32.dll")] public static extern IntPtr SetCursor(IntPtr hCursor);
            [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hWnd);
            [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
            [DllImport("user32.dll")] public static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);
            [DllImport("user32.dll")] public static extern IntPtr CreateIconIndirect(ref ICONINFO icon);
            [DllImport("user32.dll")] public static extern bool DestroyIcon(IntPtr hIcon);
            [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
            [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
            [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr hObject);
            [DllImport("dwmapi.dll")] public static extern int DwmFlush();
        }

        public static bool ShowWindow(IntPtr hWnd, int nCmdShow)
        {
            try { return User32.ShowWindow(hWnd, nCmdShow); } catch { return false; }
        }

        public static IntPtr SetCursor(IntPtr hCursor)
        {
            try { return User32.SetCursor(hCursor); } catch { return IntPtr.Zero; }
        }

        public static IntPtr GetDC(IntPtr hWnd)
        {
            try { return User32.GetDC(hWnd); } catch { return IntPtr.Zero; }
        }

        public static int ReleaseDC(IntPtr hWnd, IntPtr hDC)
        {
            try { return User32.ReleaseDC(hWnd, hDC); } catch { return 0; }
        }

        public static bool GetIconInfo(IntPtr hIcon, out ICONINFO info)
        {
            info = new ICONINFO();
            // info is assigned before the call, so the out parameter holds an empty struct when
            // the call throws.
            try { return User32.GetIconInfo(hIcon, out info); } catch { return false; }
        }

        public static IntPtr CreateIconIndirect(ref ICONINFO icon)
        {
            try { return User32.CreateIconIndirect(ref icon); } catch { return IntPtr.Zero; }
        }

        public static bool DestroyIcon(IntPtr hIcon)
        {
            try { return User32.DestroyIcon(hIcon); } catch { return false; }
        }

        public static bool DeleteObject(IntPtr hObject)
        {
            try { return User32.DeleteObject(hObject); } catch { return false; }
        }

        public static int DwmFlush()
        {
            // Returns the native HRESULT, or 0 when the call throws.
            try { return User32.DwmFlush(); } catch { return 0; }
        }

        /// <summary>
        /// A false result leaves the id unregistered; MainForm logs it and goes on.
        /// </summary>
        public static bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk)
        {
            try { return User32.RegisterHotKey(hWnd, id, modifiers, vk); } catch { return false; }
        }

        public static bool UnregisterHotKey(IntPtr hWnd, int id)
        {
            try { return User32.UnregisterHotKey(hWnd, id); } catch { return false; }
        }
    }
}
