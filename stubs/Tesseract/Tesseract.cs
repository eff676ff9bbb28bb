// Stand-in for the NuGet package "Tesseract" (not served here). Only the members CaptureToText uses,
// doing the real work through the C API of Debian's libtesseract5 (capi.h) and liblept5.
using System;
using System.Runtime.InteropServices;

namespace Tesseract
{
    public enum EngineMode { TesseractOnly = 0, LstmOnly = 1, TesseractAndLstm = 2, Default = 3 }

    public enum PageIteratorLevel { Block = 0, Para = 1, TextLine = 2, Word = 3, Symbol = 4 }

    public struct Rect
    {
        public int X1, Y1, X2, Y2;
    }

    internal static class Native
    {
        const string Tess = "libtesseract.so.5";
        const string Lept = "liblept.so.5";

        [DllImport(Tess)] public static extern IntPtr TessBaseAPICreate();
        [DllImport(Tess)] public static extern int TessBaseAPIInit2(IntPtr api, string datapath, string language, int oem);
        [DllImport(Tess)] public static extern int TessBaseAPISetVariable(IntPtr api, string name, string value);
        [DllImport(Tess)] public static extern void TessBaseAPISetImage2(IntPtr api, IntPtr pix);
        [DllImport(Tess)] public static extern int TessBaseAPIRecognize(IntPtr api, IntPtr monitor);
        [DllImport(Tess)] public static extern IntPtr TessBaseAPIGetUTF8Text(IntPtr api);
        [DllImport(Tess)] public static extern IntPtr TessBaseAPIGetIterator(IntPtr api);
        [DllImport(Tess)] public static extern void TessBaseAPIClear(IntPtr api);
        [DllImport(Tess)] public static extern void TessBaseAPIEnd(IntPtr api);
        [DllImport(Tess)] public static extern void TessBaseAPIDelete(IntPtr api);
        [DllImport(Tess)] public static extern void TessDeleteText(IntPtr text);
        [DllImport(Tess)] public static extern IntPtr TessResultIteratorGetPageIterator(IntPtr it);
        [DllImport(Tess)] public static extern IntPtr TessResultIteratorGetUTF8Text(IntPtr it, int level);
        [DllImport(Tess)] public static extern void TessResultIteratorDelete(IntPtr it);
        [DllImport(Tess)] public static extern void TessPageIteratorBegin(IntPtr it);
        [DllImport(Tess)] public static extern int TessPageIteratorNext(IntPtr it, int level);
        [DllImport(Tess)] public static extern int TessPageIteratorIsAtFinalElement(IntPtr it, int level, int element);
        [DllImport(Tess)] public static extern int TessPageIteratorBoundingBox(IntPtr it, int level, out int left, out int top, out int right, out int bottom);
        [DllImport(Lept)] public static extern IntPtr pixRead(string filename);
        [DllImport(Lept)] public static extern IntPtr pixClone(IntPtr pix);
        [DllImport(Lept)] public static extern void pixDestroy(ref IntPtr pix);

        /// <summary>Copies a UTF-8 string that Tesseract allocated and frees it.</summary>
        public static string TakeText(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            try
            {
                int n = 0;
                while (Marshal.ReadByte(p, n) != 0) n++;
                byte[] bytes = new byte[n];
                Marshal.Copy(p, bytes, 0, n);
                return System.Text.Encoding.UTF8.GetString(bytes);
            }
            finally { TessDeleteText(p); }
        }
    }

    public sealed class Pix : IDisposable
    {
        internal IntPtr Handle;

        private Pix(IntPtr handle) { Handle = handle; }

        public static Pix LoadFromFile(string filename)
        {
            IntPtr p = Native.pixRead(filename);
            if (p == IntPtr.Zero) throw new System.IO.IOException("Failed to load image: " + filename);
            return new Pix(p);
        }

        public Pix Clone() { return new Pix(Native.pixClone(Handle)); }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero) Native.pixDestroy(ref Handle);
        }
    }

    public sealed class TesseractEngine : IDisposable
    {
        private IntPtr _api;

        public TesseractEngine(string datapath, string language, EngineMode engineMode)
        {
            _api = Native.TessBaseAPICreate();
            if (Native.TessBaseAPIInit2(_api, datapath, language, (int)engineMode) != 0)
            {
                Dispose();
                // A failed Init2 raises InvalidOperationException in this stub, whereas the real
                // library throws its own TesseractException.
                throw new InvalidOperationException("Failed to initialise tesseract engine (" + language + ")");
            }
        }

        public bool SetVariable(string name, string value)
        {
            return Native.TessBaseAPISetVariable(_api, name, value) != 0;
        }

        public Page Process(Pix image)
        {
            // This stub recognises the image at once and does not check for an open page. In the
            // real library, recognition runs lazily when results are first read, and Process
            // throws while an earlier page from the same engine is still undisposed.
            Native.TessBaseAPISetImage2(_api, image.Handle);
            if (Native.TessBaseAPIRecognize(_api, IntPtr.Zero) != 0)
                throw new InvalidOperationException("Failed to recognise image");
            return new Page(_api);
        }

        public void Dispose()
        {
            if (_api == IntPtr.Zero) return;
            Native.TessBaseAPIEnd(_api);
            Native.TessBaseAPIDelete(_api);
            _api = IntPtr.Zero;
        }
    }

    public sealed class Page : IDisposable
    {
        private readonly IntPtr _api;

        internal Page(IntPtr api) { _api = api; }

        public string GetText() { return Native.TakeText(Native.TessBaseAPIGetUTF8Text(_api)) ?? ""; }

        public ResultIterator GetIterator()
        {
            IntPtr it = Native.TessBaseAPIGetIterator(_api);
            return it == IntPtr.Zero ? null : new ResultIterator(it);
        }

        public void Dispose() { Native.TessBaseAPIClear(_api); }
    }

    public sealed class ResultIterator : IDisposable
    {
        private IntPtr _it;

        internal ResultIterator(IntPtr it) { _it = it; }

        private IntPtr PageIt { get { return Native.TessResultIteratorGetPageIterator(_it); } }

        public void Begin() { Native.TessPageIteratorBegin(PageIt); }

        public string GetText(PageIteratorLevel level)
        {
            return Native.TakeText(Native.TessResultIteratorGetUTF8Text(_it, (int)level));
        }

        public bool TryGetBoundingBox(PageIteratorLevel level, out Rect bounds)
        {
            int l, t, r, b;
            bool ok = Native.TessPageIteratorBoundingBox(PageIt, (int)level, out l, out t, out r, out b) != 0;
            bounds = new Rect { X1 = l, Y1 = t, X2 = r, Y2 = b };
            return ok;
        }

        public bool IsAtFinalOf(PageIteratorLevel level, PageIteratorLevel element)
        {
            return Native.TessPageIteratorIsAtFinalElement(PageIt, (int)level, (int)element) != 0;
        }

        public bool Next(PageIteratorLevel level) { return Native.TessPageIteratorNext(PageIt, (int)level) != 0; }

        public void Dispose()
        {
            if (_it != IntPtr.Zero) Native.TessResultIteratorDelete(_it);
            _it = IntPtr.Zero;
        }
    }
}
