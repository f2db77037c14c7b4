/*
 * A pyramid update job that describes one image file to draw: its destination rectangle, a
 * sub-rectangle, its row, column and plane, and whether to delete the file afterwards.
 */
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    public class PyramidDrawImageJob : PyramidUpdateJob
    {
        [DataMember]
        public string ImageFile { get; set; }

        [DataMember]
        public string BaseImagePath { get; set; }

        public string FullImagePath
        {
            get
            {
                // When BaseImagePath is null, ImageFile is used as it is; for example, base "C:\p"
                // with "t.png" gives "C:\p\t.png".
                return BaseImagePath != null ? Path.Combine(BaseImagePath, ImageFile) : ImageFile;
            }
        }

        [DataMember]
        public Rectangle DestRect { get; set; }

        [DataMember]
        public bool DeleteImageAfter { get; set; }

        [DataMember]
        public int Row { get; set; }

        [DataMember]
        public int Column { get; set; }

        [DataMember]
        public int Plane { get; set; }

        /// <summary>
        /// Order = 2 places SubRect after the members that have no order in the serialized data.
        /// </summary>
        [DataMember(Order = 2)]
        public Rectangle SubRect { get; set; }
    }
}
