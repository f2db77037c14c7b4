using System;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Names the layer and the one plane index that was reset. TileLayerResetEventArgs carries no
    /// plane.
    /// </summary>
    public class TileLayerPlaneResetEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TileLayerPlaneResetEventArgs"/> class.
        /// </summary>
        /// <param name="tileLayer">Tile layer.</param>
        /// <param name="plane">Plane.</param>
        public TileLayerPlaneResetEventArgs(TileLayer tileLayer, int plane)
        {
            TileLayer = tileLayer;
            Plane = plane;
        }

        /// <summary>
        /// Gets the tile layer.
        /// </summary>
        public TileLayer TileLayer { get; private set; }

        public int Plane { get; private set; }
    }
}
