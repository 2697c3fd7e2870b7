// Stand-in for UnityEngine's Texture2D and ScreenCapture: pixels in memory, real PNG files (blank for screenshots).
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        private static Texture2D _white;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4);
                    Array.Fill(_white._pixels, Color.white);
                }
                return _white;
            }
        }

        /// <summary>
        /// Indexes the array directly. A coordinate outside the texture therefore throws here, or
        /// lands on another row. Unity clamps or wraps it by the texture's wrap mode instead.
        /// </summary>
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>
        /// Does nothing here, since SetPixel already writes the stored pixels. In Unity this call
        /// uploads the pending changes to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>RGBA PNG of the pixels (the bottom row is the last one in the file, as in Unity).</summary>
        public byte[] EncodeToPNG()
        {
            var rgba = new byte[_pixels.Length * 4];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Color c = _pixels[(height - 1 - y) * width + x];
                    int i = (y * width + x) * 4;
                    rgba[i] = Byte(c.r);
                    rgba[i + 1] = Byte(c.g);
                    rgba[i + 2] = Byte(c.b);
                    rgba[i + 3] = Byte(c.a);
                }
            }
            return Png.Encode(width, height, rgba);
        }

        private static byte Byte(float f) => (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255f);
    }

    public static class ScreenCapture
    {
        /// <summary>Writes a blank (black) PNG of the screen's size times superSize; nothing is rendered here. A missing folder is logged, not thrown.</summary>
        public static void CaptureScreenshot(string filename, int superSize = 1)
        {
            if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(filename))))
            {
                Debug.LogError("Failed to store screenshot " + filename + ": the folder does not exist.");
                return;
            }
            int s = Math.Max(1, superSize);
            var rgba = new byte[Screen.width * s * Screen.height * s * 4];
            for (int i = 3; i < rgba.Length; i += 4)
            {
                rgba[i] = 255;
            }
            // The file is written at once, before the call returns. Unity takes the capture at the
            // end of the frame, so its file appears later.
            File.WriteAllBytes(filename, Png.Encode(Screen.width * s, Screen.height * s, rgba));
        }
    }

    internal static class Png
    {
        private static readonly uint[] CrcTable = MakeTable();

        internal static byte[] Encode(int width, int height, byte[] rgba)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < height; y++)
            {
                raw.WriteByte(0);
                raw.Write(rgba, y * width * 4, width * 4);
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true))
            {
                raw.Position = 0;
                raw.CopyTo(zs);
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            Put(header, 0, (uint)width);
            Put(header, 4, (uint)height);
            header[8] = 8;
            header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var b = new byte[12 + data.Length];
            Put(b, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, b, 4);
            Array.Copy(data, 0, b, 8, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc = CrcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            }
            Put(b, 8 + data.Length, crc ^ 0xFFFFFFFF);
            s.Write(b);
        }

        private static void Put(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        private static uint[] MakeTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                t[n] = c;
            }
            return t;
        }
    }
}
