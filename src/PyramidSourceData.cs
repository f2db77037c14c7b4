/*
 * A serializable description of a pyramid's source: its identity, scan resolution, tile and total
 * field widths, view rectangle, scaling matrix and location. The pixel format is held as a WPF
 * PixelFormat but is also written under the member name "PixelFormat" as a System.Drawing value.
 * On load, a defined System.Drawing value is converted back and takes precedence.
 */
using SAL = Rendario.Applications.SAL;
using Rendario.Types;
using Maps.Common.Utils;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    public class PyramidSourceData
    {
        /// <summary>
        /// Refreshed from pixelFormat before every serialization, and read back only to convert it
        /// on load.
        /// </summary>
        [DataMember(Name = "PixelFormat")]
        System.Drawing.Imaging.PixelFormat oldPixelFormat;

        /// <summary>
        /// Starts as undefined; Order = 2 places it after the members that have no order.
        /// </summary>
        [DataMember(Order = 2)]
        System.Windows.Media.PixelFormat pixelFormat = ImageUtilities.UndefinedPixelFormat;

        public PyramidSourceData(System.Guid guid)
        {
            this.Guid = guid;
            // MultiChannelGuid starts as Guid.Empty until a caller sets it.
            this.MultiChannelGuid = System.Guid.Empty;
        }

        [OnSerializing]
        void OnSerializing(StreamingContext context)
        {
            oldPixelFormat = ImageUtilities.ConvertPixelFormat(pixelFormat);
        }

        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            // A defined System.Drawing value overwrites whatever WPF format was read, and is then
            // reset to Undefined so the next load does not apply it again.
            if(oldPixelFormat != System.Drawing.Imaging.PixelFormat.Undefined)
            {
                pixelFormat = ImageUtilities.ConvertPixelFormat(oldPixelFormat);
                oldPixelFormat = System.Drawing.Imaging.PixelFormat.Undefined;
            }
        }

        [DataMember]
        public System.Guid Guid { get; private set; }

        [DataMember]
        public System.Guid MultiChannelGuid { get; set; }

        [DataMember]
        public SAL.ScanResolution ScanResolution { get; set; }

        [DataMember]
        public Length TileHfw { get; set; }

        [DataMember]
        public Length TileVfw { get; set; }

        [DataMember]
        public Length TotalHfw { get; set; }

        [DataMember]
        public Length TotalVfw { get; set; }

        [DataMember]
        public Rectangle TileLayerViewRect { get; set; }

        [DataMember]
        public Matrix Scaling { get; set; }

        [DataMember]
        public string ProjectLocation { get; set; }

        [DataMember]
        public string PyramidRelativeLocation { get; set; }

        public string PyramidLocation
        {
            get
            {
                // Path.Combine throws if either part is null, and a rooted relative location
                // replaces the project location.
                return Path.Combine(ProjectLocation, PyramidRelativeLocation);
            }
        }

        public System.Windows.Media.PixelFormat PixelFormat
        {
            get { return pixelFormat; }
            set
            {
                pixelFormat = value;
            }
        }
    }
}
