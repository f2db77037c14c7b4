/*
 * An acquisition job for a tile layer that also carries a list of tile data, stored as the same
 * list reference it was given and serialized with the job.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// This job is used for previews.
    /// </summary>
    [DataContract(IsReference = true)]
    public class PreviewTileJob : AcquisitionJob
    {
        public PreviewTileJob(TileLayer layer, List<TileData> tiles) : base(layer)
        {
            this.Tiles = tiles;
        }

        [DataMember]
        public List<TileData> Tiles { get; private set; }
    }
}
