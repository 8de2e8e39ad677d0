// Part of the nanoCAD stand-in (plain replacement of the CAD host for this project's bridge).
// The host owns the raster: the few System.Drawing members the bridge uses, with a real PNG codec.
using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace System.Drawing
{
    public enum RotateFlipType
    {
        RotateNoneFlipNone = 0, Rotate90FlipNone = 1, Rotate180FlipNone = 2, Rotate270FlipNone = 3,
        RotateNoneFlipX = 4, Rotate90FlipX = 5, Rotate180FlipX = 6, Rotate270FlipX = 7,
        RotateNoneFlipY = 6, Rotate90FlipY = 7, Rotate180FlipY = 4, Rotate270FlipY = 5,
        RotateNoneFlipXY = 2, Rotate90FlipXY = 3, Rotate180FlipXY = 0, Rotate270FlipXY = 1,
    }

    public abstract class Image : IDisposable
    {
        public abstract int Width { get; }
        public abstract int Height { get; }
        public abstract PixelFormat PixelFormat { get; }
        public ImageFormat RawFormat { get; protected set; } = ImageFormat.MemoryBmp;
        /// <summary>
        /// PropertyIdList is always empty here, whereas System.Drawing lists the ids of the
        /// metadata items stored with a loaded image.
        /// </summary>
        public int[] PropertyIdList { get; } = Array.Empty<int>();
        public Size Size => new(Width, Height);
        public abstract void Save(Stream stream, ImageFormat format);
        public void Save(string filename, ImageFormat format) { using var file = File.Create(filename); Save(file, format); }
        public abstract void RotateFlip(RotateFlipType rotateFlipType);
        public virtual void Dispose() { }

        /// <summary>
        /// Every FromStream overload here decodes PNG only and ignores the color-management and
        /// validation flags. Other data fails the signature check and throws ArgumentException,
        /// while System.Drawing also reads BMP, GIF, JPEG, TIFF and other formats.
        /// </summary>
        public static Image FromStream(Stream stream) => FromStream(stream, false, true);
        public static Image FromStream(Stream stream, bool useEmbeddedColorManagement) => FromStream(stream, useEmbeddedColorManagement, true);
        /// <summary>Decodes a PNG (the only format the stand-in reads).</summary>
        public static Image FromStream(Stream stream, bool useEmbeddedColorManagement, bool validateImageData) => Png.Decode(stream);
        /// <summary>
        /// Like FromStream, FromFile reads PNG only. The file is closed as soon as it is decoded,
        /// whereas System.Drawing keeps the file locked until the image is disposed.
        /// </summary>
        public static Image FromFile(string filename) { using var file = File.OpenRead(filename); return Png.Decode(file); }
    }

    /// <summary>Pixels in memory as GDI+ lays them out: rows of B,G,R(,A) bytes, stride a multiple of 4.</summary>
    public sealed class Bitmap : Image
    {
        byte[] _pixels;
        int _width, _height, _stride;
        readonly PixelFormat _format;
        GCHandle _pin;

        public Bitmap(int width, int height) : this(width, height, PixelFormat.Format32bppArgb) { }

        public Bitmap(int width, int height, PixelFormat format)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Parameter is not valid.");
            // Only these three formats are accepted. Any other throws NotSupportedException, while
            // System.Drawing's Bitmap also takes indexed, 16-bit, 48-bit and 64-bit formats.
            if (format != PixelFormat.Format24bppRgb && format != PixelFormat.Format32bppArgb && format != PixelFormat.Format32bppRgb)
                throw new NotSupportedException("Pixel format " + format + " is not supported by the stand-in.");
            _format = format;
            Resize(width, height);
        }

        internal int BytesPerPixel => _format == PixelFormat.Format24bppRgb ? 3 : 4;
        internal int Stride => _stride;
        internal byte[] Pixels => _pixels;
        public override int Width => _width;
        public override int Height => _height;
        public override PixelFormat PixelFormat => _format;
        internal void MarkPng() => RawFormat = ImageFormat.Png;

        void Resize(int width, int height)
        {
            _width = width; _height = height;
            _stride = (width * BytesPerPixel + 3) & ~3;
            _pixels = new byte[_stride * height];
        }

        /// <summary>
        /// GetPixel and SetPixel do no range check, unlike System.Drawing, which throws
        /// ArgumentOutOfRangeException outside the bitmap. Here an x past the width lands in the
        /// row's padding or the next row, and only an offset beyond the buffer throws.
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            int o = y * _stride + x * BytesPerPixel;
            return Color.FromArgb(BytesPerPixel == 4 && _format == PixelFormat.Format32bppArgb ? _pixels[o + 3] : 255, _pixels[o + 2], _pixels[o + 1], _pixels[o]);
        }

        public void SetPixel(int x, int y, Color color)
        {
            int o = y * _stride + x * BytesPerPixel;
            _pixels[o] = color.B; _pixels[o + 1] = color.G; _pixels[o + 2] = color.R;
            if (BytesPerPixel == 4) _pixels[o + 3] = color.A;
        }

        /// <summary>Pins the pixel buffer; the whole bitmap is exposed whatever the rectangle's format.</summary>
        public BitmapData LockBits(Rectangle rect, ImageLockMode flags, PixelFormat format)
        {
            // System.Drawing converts to the requested pixel format while locked; here a format
            // other than the bitmap's own throws NotSupportedException.
            if (format != _format) throw new NotSupportedException("LockBits cannot convert pixel formats in the stand-in.");
            if (rect.X < 0 || rect.Y < 0 || rect.Right > _width || rect.Bottom > _height) throw new ArgumentException("Parameter is not valid.");
            if (_pin.IsAllocated) throw new InvalidOperationException("Bitmap region is already locked.");
            _pin = GCHandle.Alloc(_pixels, GCHandleType.Pinned);
            return new BitmapData
            {
                Width = rect.Width, Height = rect.Height, Stride = _stride, PixelFormat = format,
                Scan0 = _pin.AddrOfPinnedObject() + rect.Y * _stride + rect.X * BytesPerPixel,
            };
        }

        public void UnlockBits(BitmapData data) { if (_pin.IsAllocated) _pin.Free(); }

        public override void Save(Stream stream, ImageFormat format)
        {
            // Only PNG is written; System.Drawing also encodes BMP, JPEG, GIF and TIFF.
            if (format.Guid != ImageFormat.Png.Guid) throw new NotSupportedException("The stand-in encodes PNG only.");
            Png.Encode(this, stream);
        }

        public override void RotateFlip(RotateFlipType rotateFlipType)
        {
            int code = (int)rotateFlipType, turns = code & 3;
            bool flipX = code >= 4;
            if (code == 0) return;
            int bpp = BytesPerPixel, w = _width, h = _height, stride = _stride;
            var source = _pixels;
            int nw = turns % 2 == 1 ? h : w, nh = turns % 2 == 1 ? w : h;
            Resize(nw, nh);
            for (int y = 0; y < nh; y++)
            for (int x = 0; x < nw; x++)
            {
                // Destination (x, y) after a clockwise turn then a horizontal flip comes from (sx, sy).
                int dx = flipX ? nw - 1 - x : x;
                (int sx, int sy) = turns switch
                {
                    0 => (dx, y),
                    1 => (y, h - 1 - dx),
                    2 => (w - 1 - dx, h - 1 - y),
                    _ => (w - 1 - y, dx),
                };
                Buffer.BlockCopy(source, sy * stride + sx * bpp, _pixels, y * _stride + x * bpp, bpp);
            }
        }

        /// <summary>
        /// Dispose only releases a pin left by LockBits, so the pixels stay usable afterwards,
        /// whereas System.Drawing throws ArgumentException on use of a disposed image.
        /// </summary>
        public override void Dispose() { if (_pin.IsAllocated) _pin.Free(); }
    }

    /// <summary>PNG reading and writing (8-bit channels, no interlace) with zlib from System.IO.Compression.</summary>
    static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        static uint Crc(byte[] type, byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (var b in type) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            foreach (var b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        internal static void Encode(Bitmap bitmap, Stream output)
        {
            int w = bitmap.Width, h = bitmap.Height, bpp = bitmap.BytesPerPixel;
            bool alpha = bitmap.PixelFormat == PixelFormat.Format32bppArgb;
            int channels = alpha ? 4 : 3;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                var row = new byte[1 + w * channels];
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        int s = y * bitmap.Stride + x * bpp, d = 1 + x * channels;
                        row[d] = bitmap.Pixels[s + 2]; row[d + 1] = bitmap.Pixels[s + 1]; row[d + 2] = bitmap.Pixels[s];
                        if (alpha) row[d + 3] = bitmap.Pixels[s + 3];
                    }
                    z.Write(row);
                }
            }
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, w);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), h);
            header[8] = 8; header[9] = (byte)(alpha ? 6 : 2);
            output.Write(Signature);
            Chunk(output, "IHDR", header);
            Chunk(output, "IDAT", raw.ToArray());
            Chunk(output, "IEND", Array.Empty<byte>());
        }

        static void Chunk(Stream output, string name, byte[] data)
        {
            var type = System.Text.Encoding.ASCII.GetBytes(name);
            Span<byte> number = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
            output.Write(number); output.Write(type); output.Write(data);
            BinaryPrimitives.WriteUInt32BigEndian(number, Crc(type, data));
            output.Write(number);
        }

        /// <summary>
        /// Only 8-bit, non-interlaced PNGs decode, and chunks other than IHDR, PLTE, IDAT and IEND
        /// are skipped, so a palette image's tRNS transparency is dropped. GDI+ decodes every PNG
        /// bit depth, interlacing and tRNS.
        /// </summary>
        internal static Bitmap Decode(Stream input)
        {
            static Exception Invalid() => new ArgumentException("Parameter is not valid.");
            var all = new MemoryStream();
            input.CopyTo(all);
            var bytes = all.ToArray();
            if (bytes.Length < 8 || !bytes.AsSpan(0, 8).SequenceEqual(Signature)) throw Invalid();
            int pos = 8, w = 0, h = 0, depth = 0, color = -1;
            byte[] palette = null;
            var idat = new MemoryStream();
            while (pos + 8 <= bytes.Length)
            {
                int length = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(pos));
                string type = System.Text.Encoding.ASCII.GetString(bytes, pos + 4, 4);
                if (length < 0 || pos + 12 + length > bytes.Length) throw Invalid();
                var data = bytes.AsSpan(pos + 8, length);
                if (type == "IHDR")
                {
                    w = BinaryPrimitives.ReadInt32BigEndian(data); h = BinaryPrimitives.ReadInt32BigEndian(data[4..]);
                    depth = data[8]; color = data[9];
                    if (data[12] != 0) throw new NotSupportedException("Interlaced PNG is not supported by the stand-in.");
                }
                else if (type == "PLTE") palette = data.ToArray();
                else if (type == "IDAT") idat.Write(data);
                else if (type == "IEND") break;
                pos += 12 + length;
            }
            if (w <= 0 || h <= 0 || depth != 8 || color is not (0 or 2 or 3 or 4 or 6) || (color == 3 && palette == null))
                throw new NotSupportedException("Only 8-bit non-interlaced PNG is supported by the stand-in.");
            int channels = color switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 };
            bool alpha = color is 4 or 6;
            var raw = new MemoryStream();
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            var src = raw.ToArray();
            int rowLength = w * channels;
            if (src.Length < (rowLength + 1) * h) throw Invalid();
            var bitmap = new Bitmap(w, h, alpha ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb);
            var prior = new byte[rowLength];
            var line = new byte[rowLength];
            for (int y = 0; y < h; y++)
            {
                int o = y * (rowLength + 1), filter = src[o];
                for (int i = 0; i < rowLength; i++)
                {
                    int a = i >= channels ? line[i - channels] : 0, b = prior[i], c = i >= channels ? prior[i - channels] : 0;
                    int x = src[o + 1 + i];
                    line[i] = (byte)(filter switch
                    {
                        0 => x,
                        1 => x + a,
                        2 => x + b,
                        3 => x + ((a + b) >> 1),
                        4 => x + Paeth(a, b, c),
                        _ => throw Invalid(),
                    });
                }
                for (int x = 0; x < w; x++)
                {
                    int d = y * bitmap.Stride + x * bitmap.BytesPerPixel, s = x * channels;
                    byte r, g, bl, al = 255;
                    switch (color)
                    {
                        case 0: r = g = bl = line[s]; break;
                        case 4: r = g = bl = line[s]; al = line[s + 1]; break;
                        case 3: r = palette[line[s] * 3]; g = palette[line[s] * 3 + 1]; bl = palette[line[s] * 3 + 2]; break;
                        default: r = line[s]; g = line[s + 1]; bl = line[s + 2]; if (alpha) al = line[s + 3]; break;
                    }
                    bitmap.Pixels[d] = bl; bitmap.Pixels[d + 1] = g; bitmap.Pixels[d + 2] = r;
                    if (alpha) bitmap.Pixels[d + 3] = al;
                }
                (prior, line) = (line, prior);
            }
            bitmap.MarkPng();
            return bitmap;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}

namespace System.Drawing.Imaging
{
    public enum ImageLockMode { ReadOnly = 1, WriteOnly = 2, ReadWrite = 3, UserInputBuffer = 4 }

    public enum PixelFormat
    {
        Undefined = 0, Format24bppRgb = 137224, Format32bppRgb = 139273, Format32bppArgb = 2498570,
    }

    public sealed class BitmapData
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Stride { get; set; }
        public PixelFormat PixelFormat { get; set; }
        public IntPtr Scan0 { get; set; }
    }

    public sealed class ImageFormat
    {
        public ImageFormat(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public static ImageFormat Png { get; } = new(new Guid("b96b3caf-0728-11d3-9d7b-0000f81ef32e"));
        public static ImageFormat MemoryBmp { get; } = new(new Guid("b96b3caa-0728-11d3-9d7b-0000f81ef32e"));
        public override bool Equals(object obj) => obj is ImageFormat other && other.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
        public override string ToString() => this == Png ? "Png" : Guid.ToString();
    }
}
