// Stand-in for Maps.Common.Services.Metadata: the service that reads the metadata an image file carries.
// The plain implementation reads a TIFF (through LibTiff.NET) whose ImageDescription tag holds the DataContract XML of the metadata object.
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using BitMiracle.LibTiff.Classic;
using Maps.Common.Services.Metadata.Interfaces;

namespace Maps.Common.Services.Metadata.Interfaces
{
    public interface IMetadataService
    {
        /// <summary>The metadata of type <typeparamref name="T"/> that the image in <paramref name="stream"/> carries, or null when it carries none.</summary>
        T GetImageMetadata<T>(Stream stream) where T : class;
    }
}

namespace Maps.Common.Services.Metadata
{
    /// <summary>
    /// Reads the metadata from the ImageDescription tag of the TIFF's first image; null when the stream is no TIFF, the tag is
    /// missing, or its text is not the DataContract XML of <c>T</c>. The stream is left open.
    /// </summary>
    public class TiffMetadataService : IMetadataService
    {
        public T GetImageMetadata<T>(Stream stream) where T : class
        {
            string description;
            using (var tiff = Tiff.ClientOpen("metadata", "r", stream, new LeaveOpenTiffStream()))
            {
                description = tiff?.GetField(TiffTag.IMAGEDESCRIPTION)?[0].ToString();
            }
            if (string.IsNullOrEmpty(description))
                return null;
            try
            {
                using (var reader = XmlReader.Create(new StringReader(description)))
                {
                    return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
                }
            }
            catch (XmlException)
            {
                return null;
            }
            catch (SerializationException)
            {
                return null;
            }
        }

        /// <summary>Reads the caller's stream and does not close it when the TIFF is closed.</summary>
        private class LeaveOpenTiffStream : TiffStream
        {
            public override void Close(object clientData)
            {
            }
        }
    }
}
