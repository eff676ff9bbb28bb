/*
 * Writes an animated PNG file one frame at a time: each Bitmap is encoded to an ordinary PNG in
 * memory, its chunks are parsed, and the image data is re-emitted into a single growing file. The
 * first AddFrame call also writes the header and a placeholder animation-control chunk whose file
 * offset is remembered. Frame-control and frame-data chunks share one sequence counter. Dispose
 * must run last: it patches the placeholder with the final frame count and appends the end chunk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace CaptureToText
{
    // APNG writer. Each frame is PNG-encoded; the first frame's data goes out as IDAT,
    // later frames reuse their IDAT bytes as fdAT.
    // IHDR 13 bytes: Width u32 / Height u32 / BitDepth u8 / ColorType u8 /
    //                Compression u8 / Filter u8 / Interlace u8.
    internal sealed class ApngWriter : IDisposable
    {
        /// <summary>
        /// Opened in the constructor and written sequentially, except that Dispose seeks back once
        /// to patch the animation-control chunk.
        /// </summary>
        private readonly FileStream _fs;
        private readonly int _delayNum;
        private readonly int _delayDen;
        /// <summary>
        /// Sequence counter shared by fcTL and fdAT chunks: with two frames of one data chunk each,
        /// frame 0 gets fcTL 0 plus IDAT, and frame 1 gets fcTL 1 and fdAT 2.
        /// </summary>
        private int _seq;
        private int _frames;
        private bool _header;
        private bool _closed;
        private static uint[] _crcTable;
        /// <summary>
        /// File offset of the acTL chunk written with a zero frame count; it stays -1 until the
        /// first frame is added.
        /// </summary>
        private long _actlPos = -1;

        public ApngWriter(string path, int delayMs)
        {
            // Delays under 10 ms are raised to 10 and stored as a fraction of a second, so 40 ms
            // becomes 40/1000.
            if (delayMs < 10) delayMs = 10;
            _delayNum = delayMs;
            _delayDen = 1000;
            _fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Only the 8-byte signature is written here; header chunks wait for the first frame
            // because its size comes from the encoded PNG.
            _fs.Write(sig, 0, 8);
        }

        public int FrameCount { get { return _frames; } }

        public void AddFrame(Bitmap source)
        {
            if (_closed) throw new ObjectDisposedException("ApngWriter");
            if (source == null) throw new ArgumentNullException("source");

            byte[] png;
            using (MemoryStream ms = new MemoryStream(256 * 1024))
            {
                source.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }
            // 33 bytes is the least a PNG can hold: the 8-byte signature plus a 12-byte chunk
            // frame around the 13-byte IHDR.
            if (png.Length < 33 || png[0] != 137)
                throw new InvalidOperationException("PNG encode failed");

            int pos = 8;
            byte[] ihdr = null;
            List<byte[]> idats = new List<byte[]>();
            // Walks length/type/data/CRC chunks and keeps only IHDR and every IDAT; stored CRCs
            // are not checked because WriteChunk recomputes them.
            while (pos + 8 <= png.Length)
            {
                int len = ReadBe32(png, pos);
                string type = Encoding.ASCII.GetString(png, pos + 4, 4);
                int dataOff = pos + 8;
                // A truncated chunk ends the scan instead of reading past the buffer.
                if (dataOff + len + 4 > png.Length) break;
                byte[] data = new byte[len];
                Buffer.BlockCopy(png, dataOff, data, 0, len);
                if (type == "IHDR") ihdr = data;
                else if (type == "IDAT") idats.Add(data);
                else if (type == "IEND") break;
                pos = dataOff + len + 4;
            }
            if (ihdr == null || ihdr.Length < 13 || idats.Count == 0)
                throw new InvalidOperationException("PNG chunks missing");

            int w = ReadBe32(ihdr, 0);
            int h = ReadBe32(ihdr, 4);

            // IHDR is taken from the first frame only; later frames contribute their size solely
            // through their fcTL.
            if (!_header)
            {
                WriteChunk("IHDR", ihdr);
                byte[] ac = new byte[8];
                WriteBe32(ac, 0, 0u);
                WriteBe32(ac, 4, 0u);
                // Position is captured before the write so that Dispose can overwrite this chunk
                // in place; the rewrite keeps the same 8-byte length, so nothing after it moves.
                _actlPos = _fs.Position;
                WriteChunk("acTL", ac);
                _header = true;
            }

            // fcTL layout: sequence, width, height, x and y offsets (always 0), delay numerator
            // and denominator, dispose op, blend op.
            byte[] f = new byte[26];
            WriteBe32(f, 0, (uint)_seq++);
            WriteBe32(f, 4, (uint)w);
            WriteBe32(f, 8, (uint)h);
            WriteBe32(f, 12, 0u);
            WriteBe32(f, 16, 0u);
            WriteBe16(f, 20, (ushort)_delayNum);
            WriteBe16(f, 22, (ushort)_delayDen);
            f[24] = 1; // dispose: BACKGROUND
            f[25] = 0; // blend: SOURCE
            WriteChunk("fcTL", f);

            // The first frame keeps its data as plain IDAT, so viewers without animation support
            // still show it.
            if (_frames == 0)
            {
                foreach (byte[] d in idats) WriteChunk("IDAT", d);
            }
            else
            {
                foreach (byte[] d in idats)
                {
                    // Each fdAT is the IDAT payload prefixed with its own 4-byte sequence number.
                    byte[] fdat = new byte[4 + d.Length];
                    WriteBe32(fdat, 0, (uint)_seq++);
                    Buffer.BlockCopy(d, 0, fdat, 4, d.Length);
                    WriteChunk("fdAT", fdat);
                }
            }
            _frames++;
        }

        public void Dispose()
        {
            if (_closed) return;
            _closed = true;
            try
            {
                // Without any frame no acTL was written, so only the end chunk is appended after
                // the signature.
                if (_header && _frames > 0 && _actlPos >= 0)
                {
                    _fs.Position = _actlPos;
                    byte[] ac = new byte[8];
                    WriteBe32(ac, 0, (uint)_frames);
                    WriteBe32(ac, 4, 0u);
                    WriteChunk("acTL", ac);
                    // Return to the end so the end chunk follows the last frame instead of
                    // overwriting it.
                    _fs.Seek(0, SeekOrigin.End);
                }
                WriteChunk("IEND", new byte[0]);
            }
            catch (Exception ex) { Program.Log("ApngWriter close: " + ex.Message); }
            try { _fs.Flush(); } catch { }
            try { _fs.Dispose(); } catch { }
        }

        private void WriteChunk(string type, byte[] data)
        {
            if (data == null) data = new byte[0];
            byte[] lenB = new byte[4];
            WriteBe32(lenB, 0, (uint)data.Length);
            _fs.Write(lenB, 0, 4);
            byte[] tb = Encoding.ASCII.GetBytes(type);
            _fs.Write(tb, 0, 4);
            if (data.Length > 0) _fs.Write(data, 0, data.Length);
            // The CRC covers the type bytes and the data but not the length field.
            byte[] crcInput = new byte[4 + data.Length];
            Buffer.BlockCopy(tb, 0, crcInput, 0, 4);
            if (data.Length > 0) Buffer.BlockCopy(data, 0, crcInput, 4, data.Length);
            byte[] crcB = new byte[4];
            WriteBe32(crcB, 0, Crc32(crcInput, 0, crcInput.Length));
            _fs.Write(crcB, 0, 4);
        }

        private static int ReadBe32(byte[] b, int o) { return (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3]; }
        private static void WriteBe32(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        private static void WriteBe16(byte[] b, int o, ushort v) { b[o] = (byte)(v >> 8); b[o + 1] = (byte)v; }

        /// <summary>
        /// Table-driven CRC-32 as the PNG chunk format uses; the 256-entry table is built on the
        /// first call and kept in the static field.
        /// </summary>
        private static uint Crc32(byte[] buf, int off, int len)
        {
            if (_crcTable == null)
            {
                _crcTable = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    _crcTable[i] = c;
                }
            }
            uint crc = 0xFFFFFFFFu;
            int end = off + len;
            for (int i = off; i < end; i++) crc = _crcTable[(crc ^ buf[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }
    }
}
