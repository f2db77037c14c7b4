/*
 * Holds a group of preview layers, always created for the electron beam. Clear empties the group,
 * disposes each removed layer that implements IDisposable, and deletes the on-disk folder of each
 * removed image layer under the given project location.
 */
using Rendario.Common.Metadata;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true), KnownType(typeof(ImageLayer)), KnownType(typeof(LargeImageLayer))]
    public class PreviewLayer : LayerGroup
    {
        public PreviewLayer(string displayName)
            : this(displayName, System.Guid.NewGuid())
        {
        }

        public PreviewLayer(string displayName, System.Guid guid) : base(guid)
        {
            this.DisplayName = displayName;
            this.BeamType = BeamType.ELECTRON_BEAM;
        }

        [DataMember]
        public BeamType BeamType
        {
            get; private set;
        }

        public void Clear(string projectLocation)
        {
            // Takes a snapshot of the children before the group is emptied, because iterating
            // this.Layers after Clear would visit nothing.
            List<ILayer> layers = new List<ILayer>(this.Layers);
            this.Layers.Clear();
            foreach (ILayer layer in layers)
            {
                if (layer is System.IDisposable)
                {
                    ((System.IDisposable)layer).Dispose();
                }
                if (layer is ImageLayerBase)
                {
                    ImageLayerBase previewImageLayer = (ImageLayerBase)layer;
                    // ProjectFileSystemPath is taken relative to the project location; a missing
                    // folder is skipped, and an existing one is deleted with all its contents.
                    string tempPath = Path.Combine(projectLocation, previewImageLayer.ProjectFileSystemPath);
                    if (Directory.Exists(tempPath))
                    {
                        Directory.Delete(tempPath, true);
                    }
                }
            }
        }
    }
}
