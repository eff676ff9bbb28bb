/*
 * Writes a single-stream MJPEG video into an AVI container. The constructor writes the RIFF, hdrl
 * and movi headers with zero placeholders and records the file positions of the size and count
 * fields. AddFrame scales each bitmap onto an even-sized 24-bit canvas, JPEG-encodes it, appends
 * it as an 00dc chunk and records its size. Dispose writes the idx1 index from those recorded
 * sizes, then goes back to fill in the frame counts and the chunk lengths. Until Dispose runs, the
 * headers still hold the zero placeholders.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace CaptureToText
{
    /// <summary>Minimal MJPEG AVI 1.0 (RIFF) writer. Frames are JPEG-encoded. AVI 1.0 ceiling is ~2 GB (32-bit offsets / idx1); writing stops at MaxSafeBytes with an IOException, which leaves the file decodable by standard readers.</summary>
    internal sealed class AviMjpegWriter : IScreenVideoWriter, IDisposable
    {
        public const long MaxSafeBytes = 1800L * 1024 * 1024; // 1.8 GB hard cap (under AVI 1.0 32-bit ceiling)

        private readonly FileStream _fs;
        private readonly BinaryWriter _bw;
        private readonly int _width;
        private readonly int _height;
        private readonly int _fps;
        /// <summary>
        /// Each *Pos field is the file offset of a placeholder that Dispose overwrites once the
        /// final sizes and counts are known.
        /// </summary>
        private long _riffSizePos;
        private long _hdrlListSizePos;
        private long _avihFramesPos;
        private long _strhLengthPos;
        private long _strhRatePos;
        private long _strfPos;
        private long _moviListSizePos;
        private long _moviDataStart;
        private int _frames;
        private bool _closed;
        private bool _limitReached;
        /// <summary>
        /// One entry per written frame, holding the JPEG length with bit 31 set when a pad byte
        /// followed. Dispose reads these to build idx1.
        /// </summary>
        private readonly List<int> _chunkSizes = new List<int>(512);

        public AviMjpegWriter(string path, int width, int height, int fps)
        {
            // Checked before rounding, so a width of 3 is accepted and becomes 2.
            if (width < 2 || height < 2) throw new ArgumentException("size");
            // A non-positive fps becomes 10. The result is then clamped to 1..60.
            if (fps < 1) fps = 10;
            // Frame size is rounded down to even dimensions
            _width = width & ~1;
            _height = height & ~1;
            if (_width < 2) _width = 2;
            if (_height < 2) _height = 2;
            _fps = Math.Max(1, Math.Min(60, fps));
            // ReadWrite access is needed because Dispose seeks back to patch the headers.
            // FileShare.Read lets other processes open the file while it is being written.
            _fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            _bw = new BinaryWriter(_fs, Encoding.ASCII);
            WriteHeaders();
        }

        public int FrameCount { get { return _frames; } }
        public int Width { get { return _width; } }
        public int Height { get { return _height; } }
        /// <summary>
        /// Reports 0 rather than throwing when the stream length cannot be read, for example after
        /// Dispose.
        /// </summary>
        public long BytesWritten { get { try { return _fs != null ? _fs.Length : 0L; } catch { return 0L; } } }
        public bool LimitReached { get { return _limitReached; } }

        private void WriteFourCC(string s)
        {
            byte[] b = Encoding.ASCII.GetBytes(s);
            if (b.Length != 4) throw new ArgumentException(s);
            _bw.Write(b);
        }

        private void WriteHeaders()
        {
            // RIFF('AVI ') - LIST(hdrl) - 'avih' + LIST(strl) ('strh' + 'strf') - LIST(movi).
            WriteFourCC("RIFF"); _riffSizePos = _fs.Position; _bw.Write(0);
            WriteFourCC("AVI "); // ASCII with trailing space
            WriteFourCC("LIST"); _hdrlListSizePos = _fs.Position; _bw.Write(0);
            long hdrlStart = _fs.Position;
            WriteFourCC("hdrl");
            // ===== 'avih' main =====
            WriteFourCC("avih"); _bw.Write(56);
            // Integer microseconds per frame. For example, 30 fps gives 33333.
            int usPerFrame = 1000000 / _fps;
            _bw.Write(usPerFrame);       // dwMicroSecPerFrame
            _bw.Write(0);                // dwMaxBytesPerSec
            _bw.Write(0);                // dwPaddingGranularity
            _bw.Write(0x10);             // dwFlags = AVIF_HASINDEX
            // The total frame count is written as 0 for now and patched in Dispose.
            _avihFramesPos = _fs.Position; _bw.Write(0); // dwTotalFrames
            _bw.Write(0);                // dwInitialFrames
            _bw.Write(1);                // dwStreams
            _bw.Write(0);                // dwSuggestedBufferSize
            _bw.Write(_width);           // dwWidth
            _bw.Write(_height);          // dwHeight
            _bw.Write(0); _bw.Write(0); _bw.Write(0); _bw.Write(0); // Reserved[16]
            // ===== LIST(strl) for the single video stream =====
            WriteFourCC("LIST"); long strlListSizePos = _fs.Position; _bw.Write(0);
            long strlStart = _fs.Position;
            WriteFourCC("strl");
            // strh — 'vids' with 'MJPG' fccHandler
            WriteFourCC("strh"); _bw.Write(56);
            WriteFourCC("vids"); WriteFourCC("MJPG");
            _bw.Write(0);                // dwFlags
            _bw.Write((short)0); _bw.Write((short)0); _bw.Write(0); // wPriority + wLanguage + dwInitialFrames
            _bw.Write(1);                // dwScale (1)
            _strhRatePos = _fs.Position; _bw.Write(_fps); // dwRate (fps)
            _bw.Write(0);                // dwStart
            _strhLengthPos = _fs.Position; _bw.Write(0); // dwLength
            _bw.Write(0);                // dwSuggestedBufferSize
            _bw.Write(-1);               // dwQuality (-1 = default)
            _bw.Write(0);                // dwSampleSize
            _bw.Write((short)0); _bw.Write((short)0); _bw.Write((short)_width); _bw.Write((short)_height); // rcFrame
            // strf — BITMAPINFOHEADER for MJPEG (compression = 'MJPG')
            WriteFourCC("strf"); _bw.Write(40);
            _strfPos = _fs.Position;
            _bw.Write(40);             // biSize  (real header)
            _bw.Write(_width);         // biWidth
            _bw.Write(_height);        // biHeight
            _bw.Write((short)1);       // biPlanes
            _bw.Write((short)24);      // biBitCount (for RGB24)
            WriteFourCC("MJPG");       // biCompression = MJPG
            _bw.Write(_width * _height * 3); // biSizeImage (RGB24, not codec)
            _bw.Write(0);              // biXPelsPerMeter
            _bw.Write(0);              // biYPelsPerMeter
            _bw.Write(0);              // biClrUsed
            _bw.Write(0);              // biClrImportant
            // Back-patch the LIST(strl) size.
            long strlEnd = _fs.Position;
            // The strl size is measured from the position just after its size field, so it
            // includes the 'strl' FourCC and both sub-chunks.
            _fs.Position = strlListSizePos; _bw.Write((int)(strlEnd - strlStart)); _fs.Position = strlEnd;
            // Close LIST(hdrl): currently pointer is right after strl. Back-patch the LIST(hdrl) size at _hdrlListSizePos:
            long hdrlEnd = _fs.Position;
            // The hdrl size likewise counts from the 'hdrl' FourCC to the end of strl.
            _fs.Position = _hdrlListSizePos; _bw.Write((int)(hdrlEnd - hdrlStart)); _fs.Position = hdrlEnd;
            // LIST(movi)
            WriteFourCC("LIST"); _moviListSizePos = _fs.Position; _bw.Write(0);
            // Recorded before 'movi' is written, so idx1 offsets and the movi size both count from
            // that FourCC.
            _moviDataStart = _fs.Position;
            WriteFourCC("movi");
        }

        /// <summary>Encode and append one JPEG frame.</summary>
        public void AddFrame(Bitmap source)
        {
            if (_closed) throw new ObjectDisposedException("AviMjpegWriter");
            if (source == null) throw new ArgumentNullException("source");
            try
            {
                // Fast reject before any encoding work once the file has already reached the cap.
                // It also sets LimitReached so callers can tell why recording stopped.
                if (_fs.Length >= MaxSafeBytes) { _limitReached = true; throw new IOException("AVI size limit (" + (MaxSafeBytes / (1024 * 1024)) + " MB) — stop to avoid corrupt file"); }
            }
            catch (IOException) { throw; }
            catch { }
            // The source is stretched onto a black 24-bit canvas of the writer's size, so every
            // frame matches the header dimensions whatever the source size.
            using (Bitmap flat = new Bitmap(_width, _height, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(flat))
                {
                    g.Clear(Color.Black);
                    g.DrawImage(source, 0, 0, _width, _height);
                }
                byte[] jpeg;
                using (MemoryStream ms = new MemoryStream(64 * 1024))
                {
                    ImageCodecInfo jpegCodec = GetJpegEncoder();
                    if (jpegCodec != null)
                    {
                        using EncoderParameters ep = new EncoderParameters(1);
                        // JPEG quality is fixed at 88. If no JPEG encoder is registered, the
                        // default JPEG save without parameters is used instead.
                        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 88L);
                        flat.Save(ms, jpegCodec, ep);
                    }
                    else flat.Save(ms, ImageFormat.Jpeg);
                    jpeg = ms.ToArray();
                }
                // Word-align chunk payload per AVI.
                int pad;
                // Odd-length payloads get one zero pad byte so the next chunk starts on an even
                // offset.
                if ((jpeg.Length & 1) == 0) pad = 0;
                else pad = 1;
                int padLocal = pad;
                // Space the frame will need: the 8-byte chunk header, the payload, any pad byte,
                // and the 16-byte idx1 entry Dispose will add. For example, a 50001-byte JPEG
                // needs 50026 bytes.
                long fsBefore = 8L + jpeg.Length + padLocal + 16L;
                {
                    // Refusing the frame before writing anything keeps the file within
                    // MaxSafeBytes, and the frames already written stay valid once Dispose
                    // finalises it.
                    if (_fs.Length + fsBefore >= MaxSafeBytes) { _limitReached = true; throw new IOException("AVI size limit (" + (MaxSafeBytes / (1024 * 1024)) + " MB) — stop to avoid corrupt file"); }
                WriteFourCC("00dc"); // stream 0, compressed video
                _bw.Write(jpeg.Length);
                _bw.Write(jpeg);
                if (padLocal != 0) _bw.Write((byte)0);
                // The pad flag goes into bit 31. For example, a 50001-byte frame is stored as
                // 50001 with bit 31 set.
                _chunkSizes.Add(jpeg.Length | (padLocal << 31));
                _frames++;
                }
            }
        }

        private static ImageCodecInfo GetJpegEncoder()
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
            foreach (ImageCodecInfo c in codecs)
                if (c.FormatID == ImageFormat.Jpeg.Guid) return c;
            return null;
        }

        /// <summary>
        /// Safe to call more than once. Later AddFrame calls throw ObjectDisposedException because
        /// _closed is set first.
        /// </summary>
        public void Dispose()
        {
            if (_closed) return;
            _closed = true;
            try
            {
                long afterMovi = _fs.Position;
                _fs.Position = _moviListSizePos;
                // The movi LIST size covers the 'movi' FourCC and every frame chunk written since.
                _bw.Write((int)(afterMovi - _moviDataStart));
                _fs.Position = afterMovi;
                WriteFourCC("idx1");
                _bw.Write(_frames * 16);
                // Index offsets are relative to the 'movi' FourCC, so the first chunk sits at 4. A
                // first frame of 50001 bytes with one pad byte puts the second chunk at 4 + 8 +
                // 50001 + 1 = 50014.
                int atOffset = 4; // offset to first frame chunk (after the 4-byte 'movi' fourcc)
                for (int i = 0; i < _frames; i++)
                {
                    int size = _chunkSizes[i];
                    int payload = size & 0x7FFFFFFF;
                    int pad = (size & unchecked((int)0x80000000)) != 0 ? 1 : 0;
                    WriteFourCC("00dc");
                    // 0x10 is the AVI keyframe flag. Every MJPEG frame is marked as one, since
                    // each is a complete JPEG.
                    _bw.Write(0x10);
                    _bw.Write(atOffset);
                    _bw.Write(payload);
                    atOffset += 8 + payload + pad; // 8-byte chunk header + payload + pad
                }
                long endPos = _fs.Position;
                _fs.Position = _avihFramesPos; _bw.Write(_frames);
                _fs.Position = _strhLengthPos; _bw.Write(_frames);
                _fs.Position = _strhRatePos;   _bw.Write(_fps);
                // The RIFF size excludes the 8 bytes of the 'RIFF' FourCC and the size field
                // itself.
                _fs.Position = _riffSizePos;   _bw.Write((int)(endPos - 8));
                _fs.Position = endPos;
            }
            catch (Exception ex) { Program.Log("AviMjpegWriter close: " + ex.Message); }
            // The streams are flushed and closed even if patching the headers failed, so the file
            // handle is released.
            try { _bw.Flush(); } catch { }
            try { _bw.Dispose(); } catch { }
            try { _fs.Dispose(); } catch { }
        }
    }
}
