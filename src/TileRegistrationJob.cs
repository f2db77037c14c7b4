/*
 * Serializable job that registers one tile against chosen neighbours, using a project location, an
 * optional stitching profile and a channel index. Instead of the tile it serializes the owning
 * layer and a row/column key. After deserialization it looks the tile up again in the layer's
 * grid. A stored channel index of -1 is replaced by the layer's reference channel.
 */
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.ProjectLayout;
using Rendario.Stitching.Types;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Project
{
    [System.Runtime.Serialization.DataContract(IsReference = true)]
    public class TileRegistrationJob : JobBase
    {
        private TileData tileData;

        [System.Runtime.Serialization.DataMember]
        public TileLayer TileLayer { get; private set; }

        [System.Runtime.Serialization.DataMember]
        public TileKey TileKey { get; private set; }

        [System.Runtime.Serialization.DataMember]
        public string ProjectLocation { get; set; }

        [System.Runtime.Serialization.DataMember]
        public List<AdjacentPosition> NeighborsToRegisterTo { get; private set; }

        [System.Runtime.Serialization.DataMember]
        public StitchingProfile? RegistrationProfileIndex { get; private set; }

        [System.Runtime.Serialization.DataMember]
        public int RegistrationChannelIndex { get; private set; } = -1;

        public TileData TileData
        {
            get { return tileData; }
            // Setting the tile also sets TileLayer and TileKey from it, and those two are what get
            // serialized. The tile must not be null.
            private set
            {
                tileData = value;
                TileLayer = tileData.TileLayer;
                TileKey = new TileKey(tileData.Row, tileData.Column);
            }
        }

        public TileRegistrationJob(TileData tileData, string projectLocation, List<AdjacentPosition> neighborsToRegisterTo, StitchingProfile stitchingProfile, int channelIndex)
        {
            TileData = tileData;
            this.ProjectLocation = projectLocation;
            this.NeighborsToRegisterTo = neighborsToRegisterTo;
            this.RegistrationProfileIndex = stitchingProfile;
            this.RegistrationChannelIndex = channelIndex;
        }

        /// <summary>
        /// Runs before members are read, so a stream without a channel index leaves -1 here rather
        /// than 0.
        /// </summary>
        [System.Runtime.Serialization.OnDeserializing]
        private void OnDeserializing(System.Runtime.Serialization.StreamingContext context)
        {
            RegistrationChannelIndex = -1;
        }

        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            // The grid is indexed [column, row], hence Column before Row even though the key was
            // built as (row, column).
            TileData = TileLayer.Tiles[TileKey.Column, TileKey.Row];
            RegistrationChannelIndex = RegistrationChannelIndex == -1 ? TileLayer.ReferenceChannelIndex : RegistrationChannelIndex;
        }
    }
}
