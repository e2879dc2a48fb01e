// Stand-in for Unity's UnityEngine (not the real engine): encodes a texture's held pixels as a real PNG file.
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>8-bit RGBA PNG, rows from the top (Unity holds them from the bottom).</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            // Reads the held pixels directly and ignores both isReadable and the texture's format,
            // so every texture encodes here as 8-bit RGBA; Unity requires a readable texture for
            // encoding.
            int w = tex.width, h = tex.height;
            var raw = new byte[(w * 4 + 1) * h];
            for (var row = 0; row < h; row++)
            {
                var at = row * (w * 4 + 1) + 1;   // the leading byte is filter type 0
                for (var x = 0; x < w; x++)
                {
                    var c = tex.pixels[(h - 1 - row) * w + x];
                    raw[at++] = Byte(c.r); raw[at++] = Byte(c.g); raw[at++] = Byte(c.b); raw[at++] = Byte(c.a);
                }
            }
            var zlib = new MemoryStream();
            zlib.WriteByte(0x78); zlib.WriteByte(0x01);
            using (var deflate = new DeflateStream(zlib, CompressionLevel.Optimal, true)) deflate.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            foreach (var v in raw) { a = (a + v) % 65521; b = (b + a) % 65521; }
            WriteInt(zlib, (b << 16) | a);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new MemoryStream();
            WriteInt(header, (uint)w); WriteInt(header, (uint)h);
            header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", zlib.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static byte Byte(float v) => (byte)Mathf.Round(Mathf.Clamp01(v) * 255f);

        static void WriteInt(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        static void Chunk(Stream png, string type, byte[] data)
        {
            var body = new byte[4 + data.Length];
            for (var i = 0; i < 4; i++) body[i] = (byte)type[i];
            data.CopyTo(body, 4);
            WriteInt(png, (uint)data.Length);
            png.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFF;
            foreach (var v in body)
            {
                crc ^= v;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            WriteInt(png, ~crc);
        }
    }
}
