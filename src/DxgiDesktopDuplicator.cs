/*
 * Captures a rectangle of the Windows desktop as a 32-bit Bitmap through DXGI desktop duplication.
 * TryCreateForRegion picks the output whose desktop rectangle holds the region's centre and
 * rejects regions that cross that output's edge. For that output it creates a hardware D3D11
 * device on the output's adapter, duplicates the output and builds a CPU-readable staging texture
 * of the output's size. Each CaptureRegion call then acquires a frame, copies it into staging,
 * maps it and copies the cropped rows into a new Bitmap, releasing the frame every time.
 * Device-context and duplication methods are called through raw vtable slots; the instance owns
 * every COM pointer until Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Tesseract;

namespace CaptureToText
{
    /// <summary>
    /// Holds one duplicated output for its whole life; if access is lost it does not recover, and
    /// AccessLost tells the caller to build a new instance or capture another way.
    /// </summary>
    internal sealed class DxgiDesktopDuplicator : IDisposable
    {
        /// <summary>
        /// HRESULTs are compared after casting the signed hr to uint, so these two codes can be
        /// matched exactly.
        /// </summary>
        private const uint DXGI_ERROR_WAIT_TIMEOUT    = 0x887A0027;
        private const uint DXGI_ERROR_ACCESS_LOST     = 0x887A0026;
        /// <summary>
        /// Staging pixels are BGRA, which is the same byte order in memory as GDI+ Format32bppArgb,
        /// so rows are copied with no per-pixel conversion.
        /// </summary>
        private const int  DXGI_FORMAT_B8G8R8A8_UNORM = 87;
        private const int  D3D11_SDK_VERSION          = 7;
        private const int  D3D_DRIVER_TYPE_HARDWARE   = 1;
        private const int  D3D11_CREATE_DEVICE_BGRA_SUPPORT = 0x20;
        private const int  D3D11_USAGE_STAGING        = 3;
        private const int  D3D11_CPU_ACCESS_READ      = 0x20000;
        private const int  DXGI_MAP_READ              = 1;

        /// <summary>
        /// Raw COM pointers owned by this instance; each is released at most once, in Dispose,
        /// which then sets it to zero.
        /// </summary>
        private IntPtr      _device, _context, _duplication, _staging;
        /// <summary>
        /// Desktop rectangle of the chosen output in virtual-screen coordinates; CaptureRegion
        /// subtracts _outLeft and _outTop to turn a screen rectangle into texture offsets.
        /// </summary>
        private int         _outWidth, _outHeight, _outLeft, _outTop;
        private bool        _disposed;
        /// <summary>
        /// Set only by CaptureRegion when AcquireNextFrame reports access lost, and never cleared.
        /// </summary>
        private bool        _accessLost;
        private byte[]      _rowBuf;

        [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] private struct DXGI_SAMPLE_DESC { public uint Count, Quality; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DXGI_OUTPUT_DESC
        {
            /// <summary>
            /// DeviceName is marshalled inline as 32 UTF-16 characters so the fields after it sit
            /// at their native offsets.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            public RECT DesktopCoordinates;
            public int AttachedToDesktop, Rotation;
            public IntPtr Monitor;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DXGI_OUTDUPL_FRAME_INFO
        {
            /// <summary>
            /// Field order and sizes must match the native frame-info struct, because
            /// AcquireNextFrame writes it whole through the out parameter.
            /// </summary>
            public long LastPresentTime, LastMouseUpdateTime;
            public uint AccumulatedFrames;
            public int  RectsCoalesced, ProtectedContentMaskedOut;
            public int  PointerPosition_X, PointerPosition_Y, PointerPosition_Visible;
            public uint TotalMetadataBufferSize;
            public uint PointerShapeBufferSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct D3D11_TEXTURE2D_DESC
        {
            public uint Width, Height, MipLevels, ArraySize;
            public int  Format;
            public DXGI_SAMPLE_DESC SampleDesc;
            public int  Usage, BindFlags, CPUAccessFlags, MiscFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct D3D11_MAPPED_SUBRESOURCE { public IntPtr pData; public int RowPitch, DepthPitch; }

        /// <summary>
        /// In these ComImport interfaces each placeholder void method fills one vtable slot, so the
        /// PreserveSig methods land in their native slots; removing or reordering one would call
        /// the wrong native method.
        /// </summary>
        [ComImport, Guid("770aae78-f26f-4dba-a829-253c83d1b387"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDXGIFactory1
        {
            void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData();
            void GetParent(); void EnumAdapters(); void MakeWindowAssociation();
            void GetWindowAssociation(); void CreateSwapChain(); void CreateSoftwareAdapter();
            /// <summary>
            /// Returns a failing HRESULT once the index passes the last adapter, which is how
            /// InitForPoint's open loop ends.
            /// </summary>
            [PreserveSig] int EnumAdapters1(int adapter, out IntPtr ppAdapter);
            [PreserveSig] int IsCurrent();
        }

        [ComImport, Guid("29038f61-3839-4626-91fd-086879011a05"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDXGIAdapter1
        {
            void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData();
            void GetParent();
            [PreserveSig] int EnumOutputs(int output, out IntPtr ppOutput);
            void GetDesc(); void CheckInterfaceSupport(); void GetDesc1();
        }

        [ComImport, Guid("ae02eedb-c735-4690-8d52-5a8dc20213aa"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDXGIOutput
        {
            void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData();
            void GetParent();
            [PreserveSig] int GetDesc(out DXGI_OUTPUT_DESC pDesc);
        }

        [ComImport, Guid("00cddea8-939b-4b83-a340-a685226666cc"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDXGIOutput1
        {
            void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData();
            void GetParent(); void GetDesc(); void GetDisplayModeList(); void FindClosestMatchingMode();
            void WaitForVBlank(); void TakeOwnership(); void ReleaseOwnership();
            void GetGammaControlCapabilities(); void SetGammaControl(); void GetGammaControl();
            void SetDisplaySurface(); void GetDisplaySurfaceData(); void GetFrameStatistics();
            void GetDisplayModeList1(); void FindClosestMatchingMode1(); void GetDisplaySurfaceData1();
            [PreserveSig] int DuplicateOutput([In] IntPtr pDevice, out IntPtr ppOutputDuplication);
        }

        /// <summary>
        /// Called only through the CreateDXGIFactory1 wrapper, which supplies the Guid by ref.
        /// </summary>
        [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1")]
        private static extern int CreateDXGIFactory1_Native(ref Guid riid, out IntPtr ppFactory);
        [DllImport("d3d11.dll")]
        private static extern int D3D11CreateDevice(IntPtr pAdapter, int DriverType, IntPtr Software,
            int Flags, int[] pFeatureLevels, int FeatureLevels, int SDKVersion,
            out IntPtr ppDevice, out int pFeatureLevel, out IntPtr ppImmediateContext);
        /// <summary>
        /// Copies count bytes from src to dest; CaptureRegion uses it for one bitmap row at a time.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        private static extern void CopyMemory(IntPtr dest, IntPtr src, uint count);

        public int    OutputWidth  { get { return _outWidth;   } }
        public int    OutputHeight { get { return _outHeight;  } }
        public bool   AccessLost   { get { return _accessLost; } }
        public Rectangle OutputBounds { get { return new Rectangle(_outLeft, _outTop, _outWidth, _outHeight); } }

        /// <summary>
        /// Returns a ready duplicator or null and never throws: any exception is logged and turned
        /// into null. For example region (100,200) of size 400x300 is placed by its centre
        /// (300,350).
        /// </summary>
        public static DxgiDesktopDuplicator TryCreateForRegion(Rectangle region)
        {
            try
            {
                var d = new DxgiDesktopDuplicator();
                // Integer division rounds the centre down; InitForPoint treats the output's Right
                // and Bottom as exclusive.
                if (!d.InitForPoint(region.Left + region.Width / 2, region.Top + region.Height / 2))
                { d.Dispose(); return null; }
                var ob = d.OutputBounds;
                // A region that reaches past any side of the chosen output is rejected here, so a
                // region spanning two monitors gets null.
                if (!ob.Contains(Rectangle.Inflate(region, -1, -1)) && !ob.Contains(region))
                    if (region.Left < ob.Left || region.Top < ob.Top || region.Right > ob.Right || region.Bottom > ob.Bottom)
                    { d.Dispose(); return null; }
                return d;
            }
            catch (Exception ex) { Program.Log("DXGI init: " + ex.Message); return null; }
        }

        /// <summary>
        /// Walks adapters, then each adapter's outputs, and keeps the first output that holds the
        /// point, is not rotated and can be duplicated; returns false if none qualifies.
        /// </summary>
        private bool InitForPoint(int vx, int vy)
        {
            IntPtr pf;
            int hr = CreateDXGIFactory1(typeof(IDXGIFactory1).GUID, out pf);
            if (hr < 0 || pf == IntPtr.Zero) return false;
            try
            {
                var factory = (IDXGIFactory1)Marshal.GetObjectForIUnknown(pf);
                for (int ai = 0;; ai++)
                {
                    IntPtr pa;
                    hr = factory.EnumAdapters1(ai, out pa);
                    if (hr < 0 || pa == IntPtr.Zero) break;
                    try
                    {
                        var adapter = (IDXGIAdapter1)Marshal.GetObjectForIUnknown(pa);
                        for (int oi = 0;; oi++)
                        {
                            IntPtr po;
                            hr = adapter.EnumOutputs(oi, out po);
                            if (hr < 0 || po == IntPtr.Zero) break;
                            try
                            {
                                var output = (IDXGIOutput)Marshal.GetObjectForIUnknown(po);
                                DXGI_OUTPUT_DESC desc;
                                output.GetDesc(out desc);
                                var c = desc.DesktopCoordinates;
                                // Half-open test: a point on the output's Right or Bottom edge
                                // belongs to the neighbouring output.
                                if (vx < c.Left || vx >= c.Right || vy < c.Top || vy >= c.Bottom) continue;
                                // A rotated output duplicates in its unrotated size: leave it to the GDI path.
                                if (desc.Rotation > 1) continue;

                                IntPtr dev, ctx; int fl;
                                // Driver type 0 is used because an explicit adapter is passed, as
                                // D3D11CreateDevice requires; a null feature-level array asks for
                                // the default list.
                                hr = D3D11CreateDevice(pa, 0, IntPtr.Zero,
                                    D3D11_CREATE_DEVICE_BGRA_SUPPORT,
                                    null, 0, D3D11_SDK_VERSION,
                                    out dev, out fl, out ctx);
                                // A failure here skips only this output, so the search continues
                                // with the next one.
                                if (hr < 0 || dev == IntPtr.Zero) { Program.Log("D3D11CreateDevice hr=0x" + hr.ToString("X8")); continue; }

                                // The runtime-callable wrapper may not answer the cast, so
                                // IDXGIOutput1 is then obtained by an explicit QueryInterface on
                                // the raw pointer.
                                var output1 = output as IDXGIOutput1;
                                if (output1 == null)
                                {
                                    var g1 = typeof(IDXGIOutput1).GUID; IntPtr oq;
                                    hr = Marshal.QueryInterface(po, ref g1, out oq);
                                    // The device and context made for this output are released
                                    // before moving on, so a failed output leaks nothing.
                                    if (hr < 0 || oq == IntPtr.Zero) { Marshal.Release(dev); if (ctx != IntPtr.Zero) Marshal.Release(ctx); continue; }
                                    output1 = (IDXGIOutput1)Marshal.GetObjectForIUnknown(oq);
                                    // The wrapper holds its own reference, so the one added by
                                    // QueryInterface is dropped right away.
                                    Marshal.Release(oq);
                                }

                                IntPtr dup;
                                hr = output1.DuplicateOutput(dev, out dup);
                                if (hr < 0 || dup == IntPtr.Zero) { Program.Log("DuplicateOutput hr=0x" + hr.ToString("X8"));
                                    Marshal.Release(dev); if (ctx != IntPtr.Zero) Marshal.Release(ctx); continue;
                                }

                                // From here the fields own dev, ctx and dup, and Dispose releases
                                // them.
                                _device = dev; _context = ctx; _duplication = dup;
                                _outLeft = c.Left; _outTop = c.Top;
                                _outWidth = c.Right - c.Left; _outHeight = c.Bottom - c.Top;
                                // If staging creation fails, Dispose frees what was just stored
                                // and the exception reaches TryCreateForRegion, which logs it and
                                // returns null.
                                try { CreateStaging(); } catch { Dispose(); throw; }
                                return true;
                            }
                            finally { Marshal.Release(po); }
                        }
                    }
                    finally { Marshal.Release(pa); }
                }
            }
            finally { Marshal.Release(pf); }
            // Reached when every adapter and output has been tried without success.
            return false;
        }

        /// <summary>
        /// CopyResource needs a destination with the source's size and format, so the texture
        /// covers the whole output in BGRA with one mip and no multisampling; staging usage with
        /// CPU read access is what lets Map read it.
        /// </summary>
        private void CreateStaging()
        {
            var d = new D3D11_TEXTURE2D_DESC {
                Width = (uint)_outWidth, Height = (uint)_outHeight,
                MipLevels = 1, ArraySize = 1,
                Format = DXGI_FORMAT_B8G8R8A8_UNORM,
                SampleDesc = new DXGI_SAMPLE_DESC { Count = 1, Quality = 0 },
                Usage = D3D11_USAGE_STAGING, BindFlags = 0,
                CPUAccessFlags = D3D11_CPU_ACCESS_READ, MiscFlags = 0
            };
            IntPtr tex;
            int hr = ID3D11Device_CreateTexture2D(_device, ref d, IntPtr.Zero, out tex);
            if (hr < 0 || tex == IntPtr.Zero) throw new COMException("CreateTexture2D staging", hr);
            _staging = tex;
            _rowBuf  = new byte[_outWidth * 4];
        }

        // ---- Capture one frame, crop to virtualRegion, copy rows directly ---------
        public System.Drawing.Bitmap  CaptureRegion(System.Drawing.Rectangle virtualRegion, int timeoutMs)
        {
            // After Dispose, or without a duplication, capture quietly yields null instead of
            // throwing.
            if (_disposed || _duplication == IntPtr.Zero) return null;
            IntPtr pRes = IntPtr.Zero;
            try
            {
                DXGI_OUTDUPL_FRAME_INFO info;
                // A negative timeout is clamped to 0, which makes the call a poll with no wait.
                int hr = IDXGIOutputDuplication_AcquireNextFrame(_duplication, (uint)Math.Max(0, timeoutMs), out info, out pRes);
                // No new frame arrived within the timeout; the caller gets null and can try again.
                if ((uint)hr == DXGI_ERROR_WAIT_TIMEOUT) return null;
                // After access is lost this instance yields no more frames; AccessLost stays true.
                if ((uint)hr == DXGI_ERROR_ACCESS_LOST) { _accessLost = true; Program.Log("DXGI access lost — mark for GDI fallback"); return null; }
                if (hr < 0 || pRes == IntPtr.Zero) return null;

                // The acquired desktop resource is queried for the interface this GUID names, and
                // that pointer is the source that CopyResource takes.
                var g2d = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
                IntPtr tex;
                hr = Marshal.QueryInterface(pRes, ref g2d, out tex);
                if (hr < 0 || tex == IntPtr.Zero) return null;
                // Copies the whole frame into staging; the queried reference is released whether
                // or not the copy throws.
                try { ID3D11DeviceContext_CopyResource(_context, _staging, tex); }
                finally { Marshal.Release(tex); }

                D3D11_MAPPED_SUBRESOURCE mapped;
                // Maps subresource 0 for reading; with no flags the call waits until the GPU copy
                // has finished.
                hr = ID3D11DeviceContext_Map(_context, _staging, 0, DXGI_MAP_READ, 0, out mapped);
                if (hr < 0) return null;
                try
                {
                    // Example: output left 1920 and region left 2000 give srcX 80.
                    int srcX = virtualRegion.Left - _outLeft, srcY = virtualRegion.Top - _outTop;
                    // Width and height are rounded down to even numbers, so 301 becomes 300.
                    int w = virtualRegion.Width & ~1, h = virtualRegion.Height & ~1;
                    // A region starting before the output is trimmed: srcX -10 with width 300
                    // becomes srcX 0 with width 290.
                    if (srcX < 0) { w += srcX; srcX = 0; } if (srcY < 0) { h += srcY; srcY = 0; }
                    // The right and bottom edges are trimmed as well: output width 1920, srcX 1800
                    // and w 300 leave w 120.
                    if (srcX + w > _outWidth)  w = _outWidth  - srcX;
                    if (srcY + h > _outHeight) h = _outHeight - srcY;
                    // Fewer than two pixels left on either axis yields null instead of an empty
                    // bitmap.
                    if (w < 2 || h < 2) return null;

                    var bmp = new System.Drawing.Bitmap(w, h, PixelFormat.Format32bppArgb);
                    var bd  = bmp.LockBits(new System.Drawing.Rectangle(0,0,w,h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        // RowPitch can be larger than width*4 because of driver padding, so each
                        // source row is found by its pitch and not by the width.
                        int srcStride = mapped.RowPitch;
                        for (int row = 0; row < h; row++)
                        {
                            // Byte offset of the row's first cropped pixel: row index times pitch,
                            // plus four bytes per skipped column.
                            var src  = new IntPtr(mapped.pData.ToInt64() + (srcY + row) * srcStride + srcX * 4);
                            var dst  = new IntPtr(bd.Scan0.ToInt64() + row * bd.Stride);
                            // Copies exactly w*4 bytes, so padding at the end of either row is
                            // never touched.
                            CopyMemory(dst, src, (uint)(w * 4));
                        }
                    }
                    finally { bmp.UnlockBits(bd); }
                    // The caller owns and must dispose the bitmap; the finally blocks still unmap
                    // the texture and release the frame.
                    return bmp;
                }
                finally { ID3D11DeviceContext_Unmap(_context, _staging, 0); }
            }
            finally
            {
                // Releasing the resource and then the frame on every path lets the next
                // AcquireNextFrame succeed.
                if (pRes != IntPtr.Zero) Marshal.Release(pRes);
                if (_duplication != IntPtr.Zero) IDXGIOutputDuplication_ReleaseFrame(_duplication);
            }
        }

        /// <summary>
        /// Safe to call twice; pointers are released in reverse order of dependency, from staging
        /// texture to device.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return; _disposed = true;
            if (_staging != IntPtr.Zero) { Marshal.Release(_staging); _staging = IntPtr.Zero; }
            if (_duplication != IntPtr.Zero) { Marshal.Release(_duplication); _duplication = IntPtr.Zero; }
            if (_context != IntPtr.Zero) { Marshal.Release(_context); _context = IntPtr.Zero; }
            if (_device != IntPtr.Zero) { Marshal.Release(_device); _device = IntPtr.Zero; }
        }

        /// <summary>
        /// Copies riid into a local so it can be passed by ref to the native entry point.
        /// </summary>
        private static int CreateDXGIFactory1(Guid riid, out IntPtr ppFactory)
        {
            var g = riid; return CreateDXGIFactory1_Native(ref g, out ppFactory);
        }

        // ---- COM thiscall helpers via vtable -------------------------------
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateTexture2DDelegate(IntPtr thisPtr, ref D3D11_TEXTURE2D_DESC desc, IntPtr initial, out IntPtr texture);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void CopyResourceDelegate(IntPtr thisPtr, IntPtr dst, IntPtr src);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int MapDelegate(IntPtr thisPtr, IntPtr res, int sub, int mapType, int mapFlags, out D3D11_MAPPED_SUBRESOURCE mapped);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void UnmapDelegate(IntPtr thisPtr, IntPtr res, int sub);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int AcquireNextFrameDelegate(IntPtr thisPtr, uint timeout, out DXGI_OUTDUPL_FRAME_INFO frameInfo, out IntPtr desktopResource);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ReleaseFrameDelegate(IntPtr thisPtr);

        /// <summary>
        /// Each vtable helper reads the vtable address from the object's first pointer, takes slot
        /// n at n*IntPtr.Size and wraps it in a StdCall delegate for one call; slot numbers count
        /// IUnknown's three methods first.
        /// </summary>
        private static int ID3D11Device_CreateTexture2D(IntPtr device, ref D3D11_TEXTURE2D_DESC desc, IntPtr initial, out IntPtr texture)
        {
            IntPtr vt = Marshal.ReadIntPtr(device);
            IntPtr m  = Marshal.ReadIntPtr(vt, 5 * IntPtr.Size); // index 5 = CreateTexture2D
            var d = (CreateTexture2DDelegate)Marshal.GetDelegateForFunctionPointer(m, typeof(CreateTexture2DDelegate));
            return d(device, ref desc, initial, out texture);
        }

        /// <summary>
        /// The destination comes before the source, matching the native parameter order.
        /// </summary>
        private static void ID3D11DeviceContext_CopyResource(IntPtr ctx, IntPtr dst, IntPtr src)
        {
            IntPtr vt = Marshal.ReadIntPtr(ctx);
            IntPtr m  = Marshal.ReadIntPtr(vt, 47 * IntPtr.Size); // index 47 = CopyResource
            ((CopyResourceDelegate)Marshal.GetDelegateForFunctionPointer(m, typeof(CopyResourceDelegate)))(ctx, dst, src);
        }

        /// <summary>
        /// Returns the HRESULT; mapped.pData stays valid only until the matching Unmap.
        /// </summary>
        private static int ID3D11DeviceContext_Map(IntPtr ctx, IntPtr res, int sub, int mapType, int mapFlags, out D3D11_MAPPED_SUBRESOURCE mapped)
        {
            IntPtr vt = Marshal.ReadIntPtr(ctx);
            IntPtr m  = Marshal.ReadIntPtr(vt, 14 * IntPtr.Size); // index 14 = Map
            var d = (MapDelegate)Marshal.GetDelegateForFunctionPointer(m, typeof(MapDelegate));
            return d(ctx, res, sub, mapType, mapFlags, out mapped);
        }

        /// <summary>
        /// Must follow every successful Map on the same subresource before the next CopyResource
        /// into that texture.
        /// </summary>
        private static void ID3D11DeviceContext_Unmap(IntPtr ctx, IntPtr res, int sub)
        {
            IntPtr vt = Marshal.ReadIntPtr(ctx);
            IntPtr m  = Marshal.ReadIntPtr(vt, 15 * IntPtr.Size); // index 15 = Unmap
            ((UnmapDelegate)Marshal.GetDelegateForFunctionPointer(m, typeof(UnmapDelegate)))(ctx, res, sub);
        }

        /// <summary>
        /// The timeout is in milliseconds; on success the caller must release both the desktop
        /// resource and the frame.
        /// </summary>
        private static int IDXGIOutputDuplication_AcquireNextFrame(IntPtr dup, uint timeout, out DXGI_OUTDUPL_FRAME_INFO frameInfo, out IntPtr desktopResource)
        {
            IntPtr vt = Marshal.ReadIntPtr(dup);
            IntPtr m  = Marshal.ReadIntPtr(vt, 8 * IntPtr.Size); // index 8 = AcquireNextFrame
            return ((AcquireNextFrameDelegate)Marshal.GetDelegateForFunctionPointer(m, typeof(AcquireNextFrameDelegate)))(dup, timeout, out frameInfo, out desktopResource);
        }

        /// <summary>
        /// Gives the current frame back to DXGI; CaptureRegion calls it on every path, even after a
        /// failed acquire.
        /// </summary>
        private static int IDXGIOutputDuplication_ReleaseFrame(IntPtr dup)
        {
            IntPtr vt = Marshal.ReadIntPtr(dup);
            IntPtr m  = Marshal.ReadIntPtr(vt, 14 * IntPtr.Size); // index 14 = ReleaseFrame
            return ((ReleaseFrameDelegate)Marshal.GetDelegateForFunctionPointer(m, typeof(ReleaseFrameDelegate)))(dup);
        }
    }
}
