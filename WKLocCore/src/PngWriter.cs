/*
 * Encodes an RGBA8 pixel buffer as a PNG image. Rows are put in top-to-bottom order and each gets
 * a leading filter byte, the result is zlib-wrapped, and the signature plus IHDR, IDAT and IEND
 * chunks are written in that order. Each chunk carries a big-endian length and a CRC-32 over its
 * type and data, taken from a table built once. The zlib stream ends with an Adler-32 of the
 * uncompressed bytes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace WKLoc.Core
{
    /// <summary>Минимальный PNG-энкодер (RGBA8, без интерлейса/фильтров) — для дампа текстур спрайтов.
    /// Pure (без UnityEngine).</summary>
    public static class PngWriter
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static readonly uint[] CrcTable = BuildCrcTable();

        /// <summary>Кодирует буфер RGBA8 размером width×height в PNG.
        /// bottomUp=true — вход с нижнего ряда (OpenGL readback); false — сверху (Texture2D.GetPixels).</summary>
        public static byte[] EncodeRgba32(byte[] rgba, int width, int height, bool bottomUp)
        {
            if (rgba == null) throw new ArgumentNullException("rgba");
            if (width <= 0 || height <= 0) throw new ArgumentException("invalid dimensions");
            // The buffer needs exactly four bytes per pixel with no row padding; a 2x3 image needs
            // 24 bytes.
            if (rgba.Length != width * height * 4)
                throw new ArgumentException($"pixel buffer {rgba.Length} != {width}x{height}x4");

            int stride = width * 4;
            // Each scanline is one filter byte plus the row, so 2 pixels wide and 3 rows tall
            // gives 3 * (1 + 8) = 27 bytes.
            byte[] raw = new byte[height * (1 + stride)];
            for (int y = 0; y < height; y++)
            {
                // With bottomUp, the first PNG row is copied from the last input row, because PNG
                // stores rows from the top down.
                int src = bottomUp ? (height - 1 - y) : y;
                int dst = y * (1 + stride);
                raw[dst] = 0; // filter: None
                Buffer.BlockCopy(rgba, src * stride, raw, dst + 1, stride);
            }

            using (var ms = new MemoryStream())
            {
                ms.Write(Signature, 0, Signature.Length);
                var ihdr = new byte[13];
                WriteBE32(ihdr, 0, width);
                WriteBE32(ihdr, 4, height);
                // Bit depth 8 and color type 6 (truecolor with alpha), then compression, filter
                // and interlace methods all 0.
                ihdr[8] = 8; ihdr[9] = 6; ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0;
                WriteChunk(ms, "IHDR", ihdr);
                WriteChunk(ms, "IDAT", ZlibDeflate(raw));
                WriteChunk(ms, "IEND", Array.Empty<byte>());
                return ms.ToArray();
            }
        }

        private static byte[] ZlibDeflate(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                // DeflateStream writes raw deflate data, so the two-byte zlib header goes first
                // and the Adler-32 trailer goes after it.
                ms.WriteByte(0x78);
                ms.WriteByte(0x01);
                // leaveOpen keeps ms usable after disposal, and disposing here flushes the last
                // deflate block before the checksum is appended.
                using (var ds = new DeflateStream(ms, CompressionLevel.Fastest, true))
                {
                    ds.Write(data, 0, data.Length);
                }
                uint a = Adler32(data);
                ms.WriteByte((byte)((a >> 24) & 0xff));
                ms.WriteByte((byte)((a >> 16) & 0xff));
                ms.WriteByte((byte)((a >> 8) & 0xff));
                ms.WriteByte((byte)(a & 0xff));
                return ms.ToArray();
            }
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            WriteBE32(len, 0, data.Length);
            s.Write(len, 0, 4);
            var typeBytes = Encoding.ASCII.GetBytes(type);
            s.Write(typeBytes, 0, 4);
            if (data.Length > 0) s.Write(data, 0, data.Length);
            // The CRC covers the type and data but not the length field.
            uint crc = Crc32(typeBytes, data);
            var crcBytes = new byte[4];
            // The cast only reuses WriteBE32; the same 32 bits are written.
            WriteBE32(crcBytes, 0, (int)crc);
            s.Write(crcBytes, 0, 4);
        }

        private static void WriteBE32(byte[] buf, int offset, int value)
        {
            buf[offset] = (byte)((value >> 24) & 0xff);
            buf[offset + 1] = (byte)((value >> 16) & 0xff);
            buf[offset + 2] = (byte)((value >> 8) & 0xff);
            buf[offset + 3] = (byte)(value & 0xff);
        }

        private static uint Adler32(byte[] data)
        {
            const uint MOD = 65521;
            uint a = 1, b = 0;
            foreach (byte x in data)
            {
                a = (a + x) % MOD;
                b = (b + a) % MOD;
            }
            return (b << 16) | a;
        }

        private static uint[] BuildCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xedb88320u ^ (c >> 1) : (c >> 1);
                t[n] = c;
            }
            return t;
        }

        private static uint Crc32(byte[] type, byte[] data)
        {
            uint c = 0xffffffffu;
            foreach (byte x in type) c = CrcTable[(c ^ x) & 0xff] ^ (c >> 8);
            foreach (byte x in data) c = CrcTable[(c ^ x) & 0xff] ^ (c >> 8);
            return c ^ 0xffffffffu;
        }
    }
}
