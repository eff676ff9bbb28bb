/*
 * Builds an AVI file whose single video stream holds one PNG image per frame. The constructor
 * writes the RIFF, hdrl and strl headers with zero placeholders and records the stream position of
 * each size and count field to be patched. AddFrame appends one padded '00dc' chunk per frame and
 * records its length. Dispose appends the idx1 index and seeks back to fill in the placeholders,
 * so the file is complete only after Dispose has run. Writing stops short of MaxSafeBytes so every
 * size and offset still fits the 32-bit int fields.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace CaptureToText
{
    /// <summary>Writes PNG-compressed frames into an AVI container, capped at ~1.8 GB.</summary>
    internal sealed class AviPngWriter : IScreenVideoWriter, IDisposable
    {
        /// <summary>
        /// 1800 MiB is 1,887,436,800 bytes, which is below int.MaxValue, so the (int) casts of
        /// stream positions in the header patches cannot overflow.
        /// </summary>
        public const long MaxSafeBytes = 1800L * 1024L * 1024L;

        private readonly FileStream _fs;
        private readonly BinaryWriter _bw;
        private readonly int _width;
        private readonly int _height;
        private readonly int _fps;
        /// <summary>
        /// Positions of placeholder fields that WriteHeaders writes as 0 and Dispose later
        /// overwrites with real values.
        /// </summary>
        private long _riffSizePos;
        private long _hdrlListSizePos;
        private long _avihFramesPos;
        private long _strhLengthPos;
        private long _strhRatePos;
        private long _moviListSizePos;
        private long _moviDataStart;
        /// <summary>
        /// Counts written frames and is also the number of valid entries in _chunkSizes that
        /// Dispose reads.
        /// </summary>
        private int _frames;
        private bool _closed;
        private bool _limitReached;

        public AviPngWriter(string path, int width, int height, int fps)
        {
            if (width < 2 || height < 2) throw new ArgumentException("size");
            _width = width;
            _height = height;
            // Zero or negative fps becomes 60, and other values are clamped to 1..60, so 120 gives
            // 60 and 24 stays 24.
            _fps = Math.Max(1, Math.Min(60, fps <= 0 ? 60 : fps));
            // ReadWrite access is needed because header fields are patched by seeking back;
            // FileShare.Read lets other processes read the file while it is being written.
            _fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            _bw = new BinaryWriter(_fs, Encoding.ASCII);
            WriteHeaders();
        }

        public int FrameCount { get { return _frames; } }
        public bool LimitReached { get { return _limitReached; } }

        private void WriteFourCC(string s)
        {
            byte[] b = Encoding.ASCII.GetBytes(s);
            // Chunk IDs must be exactly four ASCII bytes, which is why 'AVI ' and 'PNG ' end with
            // a space.
            if (b.Length != 4) throw new ArgumentException(s);
            _bw.Write(b);
        }

        private void WriteHeaders()
        {
            WriteFourCC("RIFF");
            _riffSizePos = _fs.Position;
            // RIFF size placeholder, later set to the file length minus the 8-byte RIFF header.
            _bw.Write(0);
            WriteFourCC("AVI ");

            WriteFourCC("LIST");
            _hdrlListSizePos = _fs.Position;
            _bw.Write(0);
            long hdrStart = _fs.Position;
            WriteFourCC("hdrl");

            WriteFourCC("avih");
            // The avih body is 56 bytes, written as fourteen ints: frame time, max rate, padding,
            // flags, total frames, initial frames, streams, buffer size, width, height and four
            // reserved.
            _bw.Write(56);
            // Microseconds per frame, so 30 fps gives 33333.
            int us = 1000000 / _fps;
            _bw.Write(us);
            _bw.Write(0);
            _bw.Write(0);
            // 0x10 is the AVIF_HASINDEX flag, which matches the idx1 chunk that Dispose appends.
            _bw.Write(0x10);
            _avihFramesPos = _fs.Position;
            _bw.Write(0);
            _bw.Write(0);
            _bw.Write(1);
            _bw.Write(0);
            _bw.Write(_width);
            _bw.Write(_height);
            _bw.Write(0);
            _bw.Write(0);
            _bw.Write(0);
            _bw.Write(0);

            WriteFourCC("LIST");
            long strlListSizePos = _fs.Position;
            _bw.Write(0);
            long strlStart = _fs.Position;
            WriteFourCC("strl");

            WriteFourCC("strh");
            // The strh body is also 56 bytes: type and handler FourCCs, flags, two shorts, initial
            // frames, scale, rate, start, length, buffer, quality, sample size and four shorts for
            // the frame rectangle.
            _bw.Write(56);
            WriteFourCC("vids");
            WriteFourCC("PNG ");
            _bw.Write(0);
            _bw.Write((short)0);
            _bw.Write((short)0);
            _bw.Write(0);
            // Scale 1 and rate fps give fps frames per second; the length field that follows is
            // patched with the frame count.
            _bw.Write(1);
            _strhRatePos = _fs.Position;
            _bw.Write(_fps);
            _bw.Write(0);
            _strhLengthPos = _fs.Position;
            _bw.Write(0);
            _bw.Write(0);
            // A quality of -1 asks for the default.
            _bw.Write(-1);
            _bw.Write(0);
            _bw.Write((short)0);
            _bw.Write((short)0);
            _bw.Write((short)_width);
            _bw.Write((short)_height);

            WriteFourCC("strf");
            // strf holds a 40-byte BITMAPINFOHEADER. Its compression field carries 'PNG ', and its
            // image size is the uncompressed 24-bit size, so 1920x1080 gives 6,220,800.
            _bw.Write(40);
            _bw.Write(40); // biSize
            _bw.Write(_width);
            _bw.Write(_height);
            _bw.Write((short)1);
            _bw.Write((short)24);
            WriteFourCC("PNG ");
            _bw.Write(_width * _height * 3);
            _bw.Write(0);
            _bw.Write(0);
            _bw.Write(0);
            _bw.Write(0);

            // The strl and hdrl sizes are known at this point and are patched immediately. Each
            // size counts from just after its own size field, starting with the list-type FourCC.
            long eos = _fs.Position;
            _fs.Position = strlListSizePos;
            _bw.Write((int)(eos - strlStart));
            _fs.Position = eos;

            long eoh = _fs.Position;
            _fs.Position = _hdrlListSizePos;
            _bw.Write((int)(eoh - hdrStart));
            _fs.Position = eoh;

            WriteFourCC("LIST");
            _moviListSizePos = _fs.Position;
            _bw.Write(0);
            // _moviDataStart marks the 'movi' FourCC; both the movi list size and the idx1 offsets
            // are measured from it.
            _moviDataStart = _fs.Position;
            WriteFourCC("movi");
        }

        public void AddFrame(Bitmap source)
        {
            if (_closed) throw new ObjectDisposedException("AviPngWriter");
            if (source == null) throw new ArgumentNullException("source");

            try
            {
                // This first check uses only the current length. The size-limit IOException is
                // rethrown, and any other exception raised while reading the length is ignored.
                if (_fs.Length >= MaxSafeBytes)
                {
                    _limitReached = true;
                    throw new IOException("AVI size limit (" + (MaxSafeBytes >> 20) + " MB) — stop to avoid corrupt file");
                }
            }
            catch (IOException) { throw; }
            catch { }

            byte[] png;
            using (MemoryStream ms = new MemoryStream(256 * 1024))
            {
                // A frame of the configured size is encoded directly. Any other size is stretched
                // to exactly _width x _height, so its aspect ratio is not kept.
                if (source.Width == _width && source.Height == _height)
                    source.Save(ms, ImageFormat.Png);
                else
                {
                    using (Bitmap fitted = new Bitmap(_width, _height, PixelFormat.Format32bppArgb))
                    using (Graphics g = Graphics.FromImage(fitted))
                    {
                        // Nearest-neighbour sampling with a half-pixel offset copies source pixels
                        // without blending them.
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                        g.DrawImage(source, 0, 0, _width, _height);
                        fitted.Save(ms, ImageFormat.Png);
                    }
                }
                png = ms.ToArray();
            }

            // RIFF chunks are word-aligned, so an odd-length PNG gets one zero pad byte that is
            // not counted in the chunk's size field.
            int pad = (png.Length % 2 != 0) ? 1 : 0;
            // A 1001-byte PNG projects 8 + 1001 + 1 + 16 = 1026 bytes: the chunk header, the data,
            // the pad byte and its later idx1 entry.
            long projected = 8L + png.Length + pad + 16L; // 00dc header through idx1
            if (_fs.Length + projected >= MaxSafeBytes)
            {
                _limitReached = true;
                throw new IOException("AVI size limit (" + (MaxSafeBytes >> 20) + " MB) — stop to avoid corrupt file");
            }

            WriteFourCC("00dc");
            _bw.Write(png.Length);
            _bw.Write(png);
            if (pad != 0) _bw.Write((byte)0);

            // Packs the pad flag into bit 31 so one int holds both values. A padded length becomes
            // negative, and Dispose decodes it with sz < 0 and a 0x7FFFFFFF mask.
            _chunkSizes.Add(png.Length | (pad << 31));
            _frames++;
        }

        private readonly System.Collections.Generic.List<int> _chunkSizes = new System.Collections.Generic.List<int>(512);

        public void Dispose()
        {
            // _closed is set before patching, so repeated calls return early and AddFrame refuses
            // new frames even if patching throws.
            if (_closed) return;
            _closed = true;
            try
            {
                long eom = _fs.Position;
                _fs.Position = _moviListSizePos;
                _bw.Write((int)(eom - _moviDataStart));
                _fs.Position = eom;

                WriteFourCC("idx1");
                _bw.Write(_frames * 16);
                // Offsets start at 4 to skip the 'movi' FourCC, and each entry advances by its
                // 8-byte header, its data and its pad. Lengths 1001 and then 500 give offsets 4
                // and 1014.
                int off = 4;
                for (int i = 0; i < _frames; i++)
                {
                    int sz = _chunkSizes[i];
                    int len = sz & 0x7FFFFFFF;
                    int pad = (sz < 0) ? 1 : 0;
                    WriteFourCC("00dc");
                    // 0x10 here is the AVIIF_KEYFRAME flag; each PNG frame decodes on its own.
                    _bw.Write(0x10);
                    _bw.Write(off);
                    _bw.Write(len);
                    off += 8 + len + pad;
                }

                long end = _fs.Position;
                _fs.Position = _avihFramesPos;
                // The final frame count goes into both the avih total-frames field and the strh
                // length field.
                _bw.Write(_frames);
                _fs.Position = _strhLengthPos;
                _bw.Write(_frames);
                _fs.Position = _strhRatePos;
                _bw.Write(_fps);
                _fs.Position = _riffSizePos;
                _bw.Write((int)(end - 8));
                _fs.Position = end;
            }
            catch (Exception ex)
            {
                // Patching errors are logged instead of thrown, and the writer and the file are
                // still flushed and closed below.
                Program.Log("AviPngWriter close: " + ex.Message);
            }
            try { _bw.Flush(); } catch { }
            try { _bw.Dispose(); } catch { }
            try { _fs.Dispose(); } catch { }
        }
    }
}
