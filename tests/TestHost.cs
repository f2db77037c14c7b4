using System;
using System.IO;
using System.Text;
using BitMiracle.LibTiff.Classic;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Xunit;
using DataContractSerializer = Maps.Common.Utils.DataContractSerializer;

// The services live in one static registry, as in the host program: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rendario.Applications.Perseus.Project.Tests
{
    /// <summary>Does the host program's part for the tests: registers the services, makes temp folders, saves and loads, writes TIFFs.</summary>
    internal static class TestHost
    {
        /// <summary>
        /// Every logging service these tests register writes here, so one writer holds the log of
        /// the whole run.
        /// </summary>
        public static readonly StringWriter Log = new StringWriter();

        /// <summary>The private tag in which the microscope writes its INI text.</summary>
        private const TiffTag IniTag = (TiffTag)65100;

        /// <summary>
        /// Adds the INI tag to every TIFF that is opened, then calls the extender it replaced so
        /// the tags that one adds are kept. Without it, SetField on IniTag would be refused as an
        /// unknown tag.
        /// </summary>
        private static readonly Tiff.TiffExtendProc parentExtender = Tiff.SetTagExtender(tiff =>
        {
            // The extender runs for each file opened; the tag is merged only where it is not known
            // yet.
            if (tiff.FindFieldInfo(IniTag, TiffType.ASCII) == null)
            {
                // Counts of -1 let the ASCII value be of any length; with passCount false it is
                // set without a count.
                var fields = new[] { new TiffFieldInfo(IniTag, -1, -1, TiffType.ASCII, FieldBit.Custom, true, false, "Ini") };
                tiff.MergeFieldInfo(fields, fields.Length);
            }
            parentExtender?.Invoke(tiff);
        });

        public static void RegisterServices()
        {
            MapsServices.RegisterService<ILoggingService>(new LineLoggingService(Log));
        }

        public static string NewFolder()
        {
            // A new GUID per call gives each test its own folder, so files left by another test
            // are never seen. The folders are not removed.
            var folder = Path.Combine(Path.GetTempPath(), "perseus-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Saves as DataContract XML and loads it back, with the XML edited in between if asked.</summary>
        public static T SaveAndLoad<T>(T value, Func<string, string> edit = null)
        {
            string xml;
            using (var stream = new MemoryStream())
            {
                DataContractSerializer.Serialize(stream, value);
                // The edit works on the XML as text, and its result is encoded back as UTF-8
                // before loading.
                xml = Encoding.UTF8.GetString(stream.ToArray());
            }
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(edit == null ? xml : edit(xml))))
            {
                return DataContractSerializer.Deserialize<T>(stream);
            }
        }

        /// <summary>A grey TIFF of 8 or 16 bits a pixel, with an image description and the INI tag if given.</summary>
        public static void WriteTiff(string path, int width, int bits, int[] pixels, string ini = null, string description = null)
        {
            // Pixels of an unfinished last row are dropped by the division. bits is 8 or 16, so
            // bytes is 1 or 2.
            int height = pixels.Length / width, bytes = bits / 8;
            using (var tiff = Tiff.Open(path, "w"))
            {
                tiff.SetField(TiffTag.IMAGEWIDTH, width);
                tiff.SetField(TiffTag.IMAGELENGTH, height);
                tiff.SetField(TiffTag.BITSPERSAMPLE, bits);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                // The whole image goes in one strip.
                tiff.SetField(TiffTag.ROWSPERSTRIP, height);
                if (description != null)
                    tiff.SetField(TiffTag.IMAGEDESCRIPTION, description);
                if (ini != null)
                    tiff.SetField(IniTag, ini);
                var row = new byte[width * bytes];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        var value = pixels[y * width + x];
                        // Low byte first, so 300 is written as 44 then 1. With 8 bits only the low
                        // byte is kept, so values above 255 wrap.
                        row[x * bytes] = (byte)value;
                        if (bytes == 2)
                            row[x * 2 + 1] = (byte)(value >> 8);
                    }
                    tiff.WriteScanline(row, y);
                }
            }
        }
    }
}
