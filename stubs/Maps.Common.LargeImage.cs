// Stand-in for Maps.Common.LargeImage (images larger than a bitmap may hold): the size of an image held in memory or in a raw file.
// A .raw file starts with a 12-byte header of three little-endian 32-bit integers: width, height and bits a pixel (8 or 16);
// then come the pixels row by row from the top left, one byte each for 8 bits, two bytes (little-endian) each for 16 bits.
using System.IO;
using Rendario.Imaging;

namespace Maps.Common.LargeImage
{
    public interface ILargeImage
    {
        int Width { get; }

        int Height { get; }
    }

    /// <summary>A large image whose pixels are held in memory.</summary>
    public class LargeRawImage : ILargeImage
    {
        private readonly RawImage image;

        public LargeRawImage(RawImage image)
        {
            this.image = image;
        }

        public int Width => image.Descriptor.Width;

        public int Height => image.Descriptor.Height;
    }

    /// <summary>A large image whose pixels stay in their raw file (see the file comment).</summary>
    public class LargeStreamImage : ILargeImage
    {
        private const int HeaderSize = 12;

        private LargeStreamImage(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }

        /// <summary>Reads the header of a raw file and checks that the file holds exactly the pixels the header names.</summary>
        public static LargeStreamImage CreateFrom(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                long length = reader.BaseStream.Length;
                if (length >= HeaderSize)
                {
                    int width = reader.ReadInt32();
                    int height = reader.ReadInt32();
                    int bits = reader.ReadInt32();
                    if (width > 0 && height > 0 && (bits == 8 || bits == 16) && length == HeaderSize + (long)width * height * (bits / 8))
                        return new LargeStreamImage(width, height);
                }
                throw new InvalidDataException("Not a raw image file (12-byte header of width, height and 8 or 16 bits, then the pixels): " + path);
            }
        }
    }
}
