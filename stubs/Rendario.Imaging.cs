// Stand-in for Rendario.Imaging (Rendario's imaging library): grey images, their normalisation and bit-depth recoding (RIPL), and TIFF reading.
// TiffFileReader hands on to LibTiff.NET. It reads 8- and 16-bit unsigned grey (min-is-black) TIFF images in strips, and the
// microscope's private INI text from the private TIFF tag 65100 (ASCII; from the range 65000-65535 that TIFF keeps for private use).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;

namespace Rendario.Imaging
{
    /// <summary>
    /// A grey image: one unsigned value of <see cref="DescriptorData.Bits"/> bits a pixel, row by row from the top left.
    /// Dispose frees the pixels; the descriptor stays readable.
    /// </summary>
    public class RawImage : IDisposable
    {
        private ushort[] pixels;

        internal RawImage(DescriptorData descriptor, ushort[] pixels)
        {
            if (pixels.Length != descriptor.Width * descriptor.Height)
                throw new ArgumentException("The pixels do not fill the image.", nameof(pixels));
            Descriptor = descriptor;
            this.pixels = pixels;
        }

        /// <summary>The size of the bitmap as an 8-bit grey image; its pixels are not read (the caller reads the size only).</summary>
        public RawImage(Bitmap bitmap)
        {
            Descriptor = new DescriptorData(bitmap.Width, bitmap.Height, 8, Encoding.Unsigned);
        }

        public enum Encoding
        {
            Unsigned
        }

        public DescriptorData Descriptor { get; }

        internal ushort[] Pixels
        {
            get
            {
                if (pixels == null)
                    throw new ObjectDisposedException(nameof(RawImage));
                return pixels;
            }
        }

        /// <summary>The image as an opaque bitmap with R = G = B = the grey value scaled to 8 bits (rounded).</summary>
        public Bitmap ToBitmap(PixelFormat format)
        {
            if (format != PixelFormat.Format32bppArgb)
                throw new NotSupportedException("A raw image converts to a Format32bppArgb bitmap only.");
            int width = Descriptor.Width, height = Descriptor.Height, top = Descriptor.MaxValue;
            var source = Pixels;
            var argb = new int[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                int grey = (source[i] * 255 + top / 2) / top;
                argb[i] = unchecked((int)0xFF000000) | (grey << 16) | (grey << 8) | grey;
            }
            var bitmap = new Bitmap(width, height, format);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, format);
            try
            {
                for (int y = 0; y < height; y++)
                    Marshal.Copy(argb, y * width, IntPtr.Add(data.Scan0, y * data.Stride), width);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }

        public void Dispose()
        {
            pixels = null;
        }

        /// <summary>The size of an image and how its pixel values are coded: Bits (1 to 16) a value.</summary>
        public class DescriptorData
        {
            public DescriptorData(int width, int height, int bits, Encoding encoding)
            {
                if (width < 0 || height < 0)
                    throw new ArgumentOutOfRangeException(width < 0 ? nameof(width) : nameof(height));
                if (bits < 1 || bits > 16)
                    throw new ArgumentOutOfRangeException(nameof(bits), bits, "A raw image has 1 to 16 bits a pixel.");
                Width = width;
                Height = height;
                Bits = bits;
                Encoding = encoding;
            }

            public int Width { get; }

            public int Height { get; }

            public int Bits { get; }

            public Encoding Encoding { get; }

            /// <summary>The highest value a pixel can have.</summary>
            internal int MaxValue => (1 << Bits) - 1;
        }
    }

    /// <summary>Rendario's image processing library; each operation returns a new image and leaves its input as it was.</summary>
    public class RIPL
    {
        public BasicOperations Basic { get; } = new BasicOperations();

        public ConversionOperations Conversions { get; } = new ConversionOperations();

        public class BasicOperations
        {
            /// <summary>
            /// The image with its values stretched linearly so that its lowest value becomes 0 and its highest the top of
            /// its bit depth (rounded); an image of one value only is copied as it is.
            /// </summary>
            public RawImage Normalize(RawImage image)
            {
                var source = image.Pixels;
                int min = ushort.MaxValue, max = 0;
                foreach (var value in source)
                {
                    min = Math.Min(min, value);
                    max = Math.Max(max, value);
                }
                var result = new ushort[source.Length];
                if (max > min)
                {
                    long top = image.Descriptor.MaxValue, range = max - min;
                    for (int i = 0; i < source.Length; i++)
                        result[i] = (ushort)(((source[i] - min) * top + range / 2) / range);
                }
                else
                {
                    Array.Copy(source, result, source.Length);
                }
                return new RawImage(image.Descriptor, result);
            }
        }

        public class ConversionOperations
        {
            /// <summary>
            /// The image coded as <paramref name="descriptor"/> says: each value scaled from the range of the image's bit
            /// depth to the range of the descriptor's (rounded), so that 0 stays 0 and the top of one becomes the top of the other.
            /// </summary>
            public RawImage Recode(RawImage image, RawImage.DescriptorData descriptor)
            {
                if (descriptor.Width != image.Descriptor.Width || descriptor.Height != image.Descriptor.Height)
                    throw new ArgumentException("Recoding cannot change the size of an image.", nameof(descriptor));
                var source = image.Pixels;
                long from = image.Descriptor.MaxValue, to = descriptor.MaxValue;
                var result = new ushort[source.Length];
                for (int i = 0; i < source.Length; i++)
                    result[i] = (ushort)((source[i] * to + from / 2) / from);
                return new RawImage(descriptor, result);
            }
        }
    }
}

namespace Rendario.Imaging.IO
{
    /// <summary>An open TIFF file (its first image); see the file comment for what it reads.</summary>
    public class TiffFileReader : IDisposable
    {
        /// <summary>The private tag that holds the microscope's INI text.</summary>
        private const TiffTag RendarioXtTag = (TiffTag)65100;

        private static readonly Tiff.TiffExtendProc parentExtender;

        private readonly Tiff tiff;

        /// <summary>An explicit static constructor, so that the tag is known before the first file is opened.</summary>
        static TiffFileReader()
        {
            parentExtender = Tiff.SetTagExtender(ExtendTags);
        }

        public TiffFileReader(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("The TIFF file cannot be found.", path);
            tiff = Tiff.Open(path, "r");
            if (tiff == null)
                throw new IOException("Not a TIFF file that can be read: " + path);
        }

        public bool HasRendarioXtPrivateData => tiff.GetField(RendarioXtTag) != null;

        /// <summary>The text of the private INI tag, or an empty string when the file has none.</summary>
        public string RendarioXtPrivateData
        {
            get
            {
                var text = tiff.GetField(RendarioXtTag);
                return text == null ? string.Empty : text[0].ToString().TrimEnd('\0');
            }
        }

        public RawImage Read()
        {
            int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
            int height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
            int bits = tiff.GetFieldDefaulted(TiffTag.BITSPERSAMPLE)[0].ToInt();
            int samples = tiff.GetFieldDefaulted(TiffTag.SAMPLESPERPIXEL)[0].ToInt();
            var sampleFormat = (SampleFormat)tiff.GetFieldDefaulted(TiffTag.SAMPLEFORMAT)[0].ToInt();
            var photometric = tiff.GetField(TiffTag.PHOTOMETRIC);
            if ((bits != 8 && bits != 16) || samples != 1 || sampleFormat != SampleFormat.UINT || tiff.IsTiled()
                || (photometric != null && (Photometric)photometric[0].ToInt() != Photometric.MINISBLACK))
                throw new NotSupportedException("Only 8- and 16-bit unsigned grey (min-is-black) TIFF images in strips can be read.");

            var pixels = new ushort[width * height];
            var row = new byte[tiff.ScanlineSize()];
            for (int y = 0; y < height; y++)
            {
                if (!tiff.ReadScanline(row, y))
                    throw new IOException("Cannot read row " + y + " of the TIFF image.");
                // LibTiff.NET hands 16-bit samples over in little-endian order, whatever the file's byte order.
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = bits == 8 ? row[x] : (ushort)(row[2 * x] | (row[2 * x + 1] << 8));
            }
            return new RawImage(new RawImage.DescriptorData(width, height, bits, RawImage.Encoding.Unsigned), pixels);
        }

        public void Dispose()
        {
            tiff.Dispose();
        }

        /// <summary>Makes LibTiff.NET know the private INI tag, so that it reads it as text.</summary>
        private static void ExtendTags(Tiff tiff)
        {
            var fields = new[] { new TiffFieldInfo(RendarioXtTag, -1, -1, TiffType.ASCII, FieldBit.Custom, true, false, "RendarioXtPrivateData") };
            tiff.MergeFieldInfo(fields, fields.Length);
            parentExtender?.Invoke(tiff);
        }
    }
}
