/*
 * Groups the image layers attached to a holder's fiducials under a hidden layer that grants no
 * permissions and is stored in the holder's data directory, and lists the target images of those
 * fiducials.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

using Maps.Plugins.DataTypes;

namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    public class HolderFiducialLayer : LayerGroup
    {
        public HolderFiducialLayer(HolderLayer holder)
        {
            this.ProjectFileSystemPath = holder.HolderDataDirectory;
            this.DisplayName = "Fiducials";
            this.Permissions = LayerPermission.None;
            this.Holder = holder;
            this.Visible = false;
        }

        [DataMember]
        public HolderLayer Holder { get; private set; }

        /// <summary>
        /// Reads the holder's fiducial list anew on each enumeration and skips fiducials whose
        /// target image is null.
        /// </summary>
        public IEnumerable<ImageLayer> TargetImages()
        {
            foreach (var fiducial in Holder.Fiducials)
            {
                if (fiducial.TargetImage != null)
                    yield return fiducial.TargetImage;
            }

            yield break;
        }
    }
}
