/*
 * A pyramid update job carrying new extents for four sides, the physical and pixel sizes, and the
 * pyramid's location relative to the project.
 */
using Rendario.Types;
using System.IO;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    public class PyramidResizeJob : PyramidUpdateJob
    {
        [DataMember]
        public int LeftExtent { get; set; }

        [DataMember]
        public int TopExtent { get; set; }

        [DataMember]
        public int RightExtent { get; set; }

        [DataMember]
        public int BottomExtent { get; set; }

        [DataMember]
        public SizeLength PhysicalSize { get; set; }

        [DataMember]
        public SizeLength PixelSize { get; set; }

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
    }
}
